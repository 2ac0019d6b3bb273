using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneNia.Core.Api;

namespace BelneNia.Desktop.Infrastructure;

/// <summary>
/// Downloads remote game covers from the API's image endpoint and caches them
/// on disk under the app's data folder. URLs embed a version, which names the
/// cached file.
/// </summary>
public sealed partial class CoverCache
{
    /// <summary>
    /// Slug is lowercase letters, digits and hyphens, 1-64 chars; version is 1-16 hex digits. Only
    /// this exact path-and-query form is accepted; anything else yields null without a request. The
    /// captures form the file name, so they can never hold dots or path separators.
    /// </summary>
    [GeneratedRegex(@"^/covers/([a-z0-9][a-z0-9-]{0,63})(/hero)?\?v=([0-9a-f]{1,16})$")]
    private static partial Regex UrlRx();

    /// <summary>
    /// Banner id is 1-9 digits; version is 1-40 of lowercase letters, digits or hyphens.
    /// </summary>
    [GeneratedRegex(@"^/banners/([0-9]{1,9})\?v=([0-9a-z-]{1,40})$")]
    private static partial Regex BannerRx();

    private readonly BelneNiaApiClient _api;
    /// <summary>
    /// At most six downloads run at once, separate from the three-decode limit.
    /// </summary>
    private readonly SemaphoreSlim _downloads = new(6, 6);
    private readonly SemaphoreSlim _decodes = new(3, 3);
    private readonly string _dir = Path.Combine(AppInfo.DataDir, "covers");

    public CoverCache(BelneNiaApiClient api)
    {
        _api = api;
        try { Directory.CreateDirectory(_dir); } catch { }
    }

    /// <summary>Hero banner art — wider decode; background work, null on
    /// failure (the card keeps its initials art).</summary>
    public Task<Bitmap?> GetBannerAsync(string url)
    {
        var m = BannerRx().Match(url);
        // The "banner-" prefix keeps banner files apart from cover files that share the same
        // digits.
        return m.Success ? GetFileAsync(url, "banner-" + m.Groups[1].Value, m.Groups[2].Value, 1600) : Task.FromResult<Bitmap?>(null);
    }

    public async Task<Bitmap?> GetHeroAsync(GameItem g)
    {
        if (g.Hero is { } hero) return hero;
        await LoadHeroAsync(g);
        return g.Hero;
    }

    /// <summary>Fetches the covers for <paramref name="games"/> in the background,
    /// assigning each as it arrives — the UI keeps showing initials art until
    /// then, and permanently when a cover fails to load.</summary>
    public void LoadCovers(IEnumerable<GameItem> games)
    {
        foreach (var g in games.ToList())
        {
            // ToList snapshots the input first; cards that already have a cover or have no URL are
            // skipped.
            if (g.Cover is not null || g.Dto.CoverUrl is not { } url) continue;
            _ = SetAsync(url, 320, img => g.Cover = img);  // card-sized
        }
    }

    /// <summary>Loads the card's hero banner when the API reports a `heroUrl`.</summary>
    public Task LoadHeroAsync(GameItem g)
    {
        if (g.Hero is not null || g.Dto.HeroUrl is not { } url) return Task.CompletedTask;
        return SetAsync(url, 1280, img => g.Hero = img);
    }

    private async Task SetAsync(string url, int width, Action<Bitmap> apply)
    {
        // Only a decoded image is assigned, on the UI thread; a failure leaves the property
        // untouched.
        if (await GetAsync(url, width) is { } img)
            await Dispatcher.UIThread.InvokeAsync(() => apply(img));
    }

    private Task<Bitmap?> GetAsync(string url, int width)
    {
        var m = UrlRx().Match(url);
        return m.Success
            ? GetFileAsync(url, m.Groups[1].Value + (m.Groups[2].Success ? "-hero" : ""), m.Groups[3].Value, width)
            : Task.FromResult<Bitmap?>(null);
    }

    private async Task<Bitmap?> GetFileAsync(string url, string prefix, string version, int width)
    {
        var file = Path.Combine(_dir, prefix + "." + version + ".img");
        try
        {
            // One file per image version: the URL's `?v=` names the cached file.
            if (File.Exists(file))
            {
                var data = await File.ReadAllBytesAsync(file);
                // cached image still needs decode — only the download is saved
                if (await DecodeAsync(data, width) is { } cached) return cached;
                // A truncated or corrupt file is dropped and downloaded again below.
                File.Delete(file);
            }
            // The slot is held only for the network call, not for the decode.
            await _downloads.WaitAsync();
            byte[] bytes;
            try { bytes = await _api.GetBytesAsync(url); }
            finally { _downloads.Release(); }
            // Nothing is written for an empty body, so the next request tries the download again.
            if (bytes is not { Length: > 0 }) return null;
            var img = await DecodeAsync(bytes, width);
            if (img is null) return null;                 // not a decodable image — don't cache it
            // A failed cache write (another card writing the same file) keeps the decoded image.
            try { await File.WriteAllBytesAsync(file, bytes); } catch (IOException) { }
            // Drops older versions of this prefix. The pattern "foo.*.img" does not match
            // "foo-hero.*.img", so heroes survive cover updates.
            foreach (var other in Directory.GetFiles(_dir, prefix + ".*.img"))
                if (!string.Equals(other, file, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(other); } catch { } }
            return img;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Capa " + url + ": " + ex.Message);
            return null;  // expected path: a broken cover must not crash the app
        }
    }

    // Decoding happens off the UI thread, at most three at a time.
    private async Task<Bitmap?> DecodeAsync(byte[] data, int width)
    {
        await _decodes.WaitAsync();
        try { return await Task.Run(() => Decode(data, width)); }
        finally { _decodes.Release(); }
    }

    private static Bitmap? Decode(byte[] data, int width)
    {
        try
        {
            using var ms = new MemoryStream(data);
            return Bitmap.DecodeToWidth(ms, width, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Capa não decodificada: " + ex.Message);
            return null;  // garbage bytes from a bad CDN response, don't crash the app
        }
    }
}
