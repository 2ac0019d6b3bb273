using System.Net;
using BelneNia.Core.Net;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Endereços IPv4 desta máquina que um amigo na mesma LAN/VPN alcança: os uplinks de
/// <see cref="MultiInternet.ListUplinks"/> (já sem loopback, Wintun e adaptadores do BelneNia),
/// tirando os link-local (169.254/16), que ninguém de fora usa.
/// </summary>
public static class LocalNet
{
    public static IEnumerable<IPAddress> Addresses() =>
        MultiInternet.ListUplinks(8)
            .Select(u => IPAddress.Parse(u.Ipv4))
            .Where(ip => ip.GetAddressBytes() is not [169, 254, ..]);
}
