using System.Net;
using BelneNia.Core.Protocol;

namespace BelneNia.Core.Net;

/// <summary>An IPv4 CIDR network: a masked base address plus a prefix length 0..32.</summary>
public readonly record struct Ipv4Cidr(uint Network, byte PrefixLength)
{
    /// <summary>
    /// C# masks shift counts to 5 bits, so MaxValue &lt;&lt; 32 would stay MaxValue, not 0. Prefix
    /// 0 needs its own case.
    /// </summary>
    public uint Mask => PrefixLength == 0 ? 0u : uint.MaxValue << (32 - PrefixLength);

    public bool Contains(uint ip) => (ip & Mask) == Network;

    /// <summary>Parses "a.b.c.d/n"; a bare address is taken as a /32 host route. Throws FormatException.</summary>
    public static Ipv4Cidr Parse(string s)
    {
        s = s.Trim();
        int slash = s.IndexOf('/');
        var addrStr = slash < 0 ? s : s[..slash];
        // Values 33..255 reach the check below. Text outside byte range or non-numeric throws from
        // byte.Parse itself.
        byte prefix = slash < 0 ? (byte)32 : byte.Parse(s[(slash + 1)..]);
        if (prefix > 32) throw new FormatException($"Prefixo inválido: {s}");
        var cidr = new Ipv4Cidr(0, prefix);
        return cidr with { Network = IPAddress.Parse(addrStr).ToUInt32() & cidr.Mask };
    }

    public override string ToString() => $"{Network.ToIPAddress()}/{PrefixLength}";
}

/// <summary>
/// IPv4 CIDR longest-prefix-match table, one exact-match dictionary per prefix length.
/// A lookup tries each occupied prefix length, longest first, so a broad network and a
/// narrower hole inside it coexist regardless of the order they were added in.
/// </summary>
public sealed class Ipv4RouteTable<T>
{
    // Indexed 0..32 by prefix length; a row is allocated only when the first rule with that
    // exact prefix length is added. TryMatch only visits the lengths listed in _prefixes.
    private readonly Dictionary<uint, T>?[] _byPrefix = new Dictionary<uint, T>?[33];
    private byte[] _prefixes = Array.Empty<byte>();   // prefix lengths actually present, longest first

    public int Count { get; private set; }

    /// <returns>false if an identical network is already present (first one wins)</returns>
    public bool Add(Ipv4Cidr net, T value)
    {
        // A per-prefix row is created even when the add below fails as a duplicate. TryMatch never
        // visits such a row.
        var tier = _byPrefix[net.PrefixLength] ??= new Dictionary<uint, T>();
        if (!tier.TryAdd(net.Network, value)) return false;
        Count++;
        // Only a row's first entry adds its length, so _prefixes holds each length once and never
        // more than 33.
        if (tier.Count == 1)
            _prefixes = _prefixes.Append(net.PrefixLength).OrderByDescending(p => p).ToArray();
        return true;
    }

    /// <returns>the value of the longest matching prefix, if any</returns>
    public bool TryMatch(uint ip, out T? value)
    {
        foreach (var prefix in _prefixes)
        {
            // This needs the same /0 special case as Ipv4Cidr.Mask, for the same shift-count
            // reason.
            uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            // Every length in _prefixes has a row, so the null-forgiving access holds.
            if (_byPrefix[prefix]!.TryGetValue(ip & mask, out value)) return true;
        }
        value = default;
        return false;
    }

    public bool Contains(uint ip) => TryMatch(ip, out _);
}
