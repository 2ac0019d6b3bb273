using System.Diagnostics;
using System.Threading.Tasks;
using BelneNia.Core.Api;

namespace BelneNia.Desktop.Infrastructure;

public static class Browser
{
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser installed; the app is still usable */ }
    }

    /// Open an account page in the browser, already logged in (ticket handoff).
    public static async Task OpenAccountAsync(BelneNiaApiClient api, string next)
    {
        try
        {
            // Tries the web link first so the page opens logged in. Any failure falls through to
            // the plain URL below.
            Open((await api.GetWebLinkAsync(next)).Url);
            return;
        }
        catch
        {
            // no web link (old backend or no network): bare URL still opens
        }
        // next is expected to start with '/'. Trimming the base's trailing slash avoids a doubled
        // "//".
        Open(api.BaseUrl.TrimEnd('/') + next);
    }
}
