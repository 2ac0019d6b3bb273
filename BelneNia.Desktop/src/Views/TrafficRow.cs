using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneNia.Core.Engine;
using BelneNia.Desktop.Infrastructure;

namespace BelneNia.Desktop.Views;

/// <summary>Uma linha do Relatório de tráfego — dados crus + cor do Ping.
/// `Flag` é a bandeira opcional da linha; `HasFlag` indica se há bitmap pra mostrar.</summary>
public sealed record TrafficRow(GameItem Game, string Name, string Note, string Relay, string Server, string Protocol,
                                string Sent, string SentRate, string Received, string ReceivedRate, string Ping, IBrush PingBrush,
                                Bitmap? Flag = null)
{
    /// <summary>
    /// Flag defaults to null, so rows built without one report no flag.
    /// </summary>
    public bool HasFlag => Flag is not null;
}
