using System.Net;
using System.Net.Sockets;

namespace BelneNia.Core.Latency;

/// <summary>Endereço dos relays e entradas.</summary>
public static class RelayProber
{
    /// <summary>Um IPv4 literal, ou o primeiro IPv4 que o DNS der; sem nenhum, lança.</summary>
    public static async Task<IPEndPoint> ResolveAsync(string host, int port, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal) && literal.AddressFamily == AddressFamily.InterNetwork)
            return new IPEndPoint(literal, port);
        var address = (await Dns.GetHostAddressesAsync(host, ct))
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
            ?? throw new SocketException((int)SocketError.HostNotFound);
        return new IPEndPoint(address, port);
    }
}
