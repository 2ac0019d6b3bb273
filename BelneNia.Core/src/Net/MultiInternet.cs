/*
 * Enumerates the host's active network adapters that can act as internet uplinks and keeps up to
 * max of them, each described by its first IPv4 address, speed and whether it is Wi-Fi.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelneNia.Core.Net;

/// <summary>Um link de internet (NIC) disponível no host — alvo de agregação (MultiInternet).</summary>
public sealed record UplinkInfo(string Id, string Name, string Ipv4, long SpeedMbps, bool IsWifi);

public static class MultiInternet
{
    public static IReadOnlyList<UplinkInfo> ListUplinks(int max = 4)
    {
        var list = new List<UplinkInfo>();
        // Loopback adapters and Wintun or BelneNia-named adapters never appear.
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up
                                 && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                 && !n.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase)
                                 && !n.Name.Contains("BelneNia", StringComparison.OrdinalIgnoreCase)))
        {
            var ip = n.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                     && !IPAddress.IsLoopback(a.Address))?.Address.ToString();
            // Adapters without a non-loopback IPv4 address are skipped and do not count toward
            // max.
            if (ip == null) continue;
            // Speed is in bits per second, so 100_000_000 becomes 100 Mbps, and anything under 1
            // Mbps or negative is raised to 1.
            list.Add(new UplinkInfo(n.Id, n.Name, ip, Math.Max(1, n.Speed / 1_000_000),
                n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));
            // The count is checked after adding, so a max of zero or less still yields one uplink
            // when any adapter qualifies.
            if (list.Count >= max) break;
        }
        return list;
    }
}
