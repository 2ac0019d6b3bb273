using BelneNia.Core.Config;

namespace BelneNia.Desktop.Infrastructure;

public sealed class AppSettings
{
    /// <summary>The API origin, resolved by the core client config.</summary>
    public string ServerUrl { get; set; } = ClientConfig.ResolveServerUrl();

    /// <summary>
    /// Load resolves the URL again; nothing is read from disk.
    /// </summary>
    public static AppSettings Load() => new() { ServerUrl = ClientConfig.ResolveServerUrl() };
}
