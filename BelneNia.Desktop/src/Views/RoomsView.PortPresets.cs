/*
 * Part of the RoomsView control that holds a fixed table pairing game names with port strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelneNia.Desktop.Views
{
    public partial class RoomsView : UserControl
    {
        /// <summary>
        /// Each entry is (label, port text), and the port text can be a range such as "2456-2458",
        /// so it may not parse as one integer.
        /// </summary>
        private static readonly (string, string)[] PortPresets =
        {
            ("Minecraft", "25565"),
            ("CS 1.6 / Source", "27015"),
            ("Terraria", "7777"),
            ("Valheim", "2456-2458"),
            ("Warcraft III", "6112"),
            ("Factorio", "34197"),
            ("Stardew Valley", "24642"),
        };
    }
}
