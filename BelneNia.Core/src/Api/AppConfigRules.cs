namespace BelneNia.Core.Api;

/// <summary>
/// Policy clamping for an incoming <see cref="AppConfigDto"/>. Keeps bad input from corrupting
/// the persisted config: every number is clamped to a sane range and unknown mode values fall
/// back to a default.
/// </summary>
public static class AppConfigRules
{
    // Throttle range in kbps. Anything outside the range collapses to the nearest bound.
    public const int MinKbps = 100;
    public const int MaxKbps = 100_000;

    // Cap on the GameServers map size.
    public const int MaxGameServers = 300;

    public static readonly IReadOnlyList<string> MultiNetModes = new[] { "failover", "mirror" };

    /// <summary>
    /// Returns a sanitised copy of <paramref name="c"/> suitable for persistence. Always
    /// non-null — null input maps to a default config.
    /// </summary>
    public static AppConfigDto Sanitize(AppConfigDto? c)
    {
        c ??= new AppConfigDto(false, "failover", 1000, false, null, null);

        // The match is exact and case-sensitive, so "Mirror" falls back to "failover".
        var multiNet = MultiNetModes.Contains(c.MultiNetMode) ? c.MultiNetMode : "failover";
        // For example, 50 becomes 100 and 250000 becomes 100000.
        var kbps = Math.Clamp(c.QosThrottleKbps, MinKbps, MaxKbps);

        var servers = new Dictionary<int, int>();
        foreach (var kv in c.GameServers ?? new Dictionary<int, int>())
        {
            if (kv.Key <= 0) continue;
            if (kv.Value <= 0) continue;
            // Stops at 300 accepted entries, so later valid pairs are dropped and which ones
            // survive depends on the source map's enumeration order.
            if (servers.Count >= MaxGameServers) break;
            servers[kv.Key] = kv.Value;
        }

        return c with { MultiNetMode = multiNet, QosThrottleKbps = kbps, GameServers = servers };
    }
}
