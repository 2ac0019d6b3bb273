/*
 * Loads country flag bitmaps from the embedded Assets/Flags PNGs by country code, and stores each
 * result, misses included, in a dictionary guarded by a lock. ForRegion first maps a region code
 * to a country through RegionCountry.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using BelneNia.Core.Text;

namespace BelneNia.Desktop.Infrastructure;

/// <summary>Country flag badges for the server picker (Assets/Flags).</summary>
public static class Flags
{
    private static readonly Dictionary<string, Bitmap?> Cache = new();

    public static Bitmap? ForRegion(string? regionCode) =>
        For(RegionCountry.Of(regionCode));

    public static Bitmap? For(string? country)
    {
        if (string.IsNullOrEmpty(country)) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(country, out var hit)) return hit;

            Bitmap? bmp = null;
            try
            {
                var uri = new Uri("avares://BelneNia/Assets/Flags/" + country + ".png");
                if (Avalonia.Platform.AssetLoader.Exists(uri, null))
                {
                    using var s = Avalonia.Platform.AssetLoader.Open(uri, null);
                    bmp = new Bitmap(s);
                }
            }
            catch { bmp = null; }

            // A null result is stored too, so a missing or unreadable flag is not looked up again.
            Cache[country] = bmp;
            return bmp;
        }
    }
}
