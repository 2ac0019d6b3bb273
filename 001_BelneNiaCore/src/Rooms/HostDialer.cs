using System.Net;
using System.Net.Sockets;
using BelneNia.Core.Api;
using BelneNia.Core.Tunnel;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Alcança o RoomHubHost do host por qualquer caminho que o UDP permitir.
/// </summary>
public static class HostDialer
{
    /// <summary>
    /// Disposes and returns null in one expression, for failure paths that return Result?.
    /// </summary>
    private static Result? Dispose(Socket s)
    {
        s.Dispose();
        return null;
    }

    /// <summary>Socket UDP no Windows transforma ICMPs do roteador em WSAECONNRESET no recvfrom: vira silêncio.</summary>
    private static void IgnoreConnReset(Socket socket)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            const uint SIO_UDP_CONNRESET = 0x9800000C;
            // A zero input value turns connection-reset reporting off for this socket.
            socket.IOControl(unchecked((int)SIO_UDP_CONNRESET), new byte[] { 0 }, null);
        }
        catch { /* best-effort */ }
    }

    public sealed record Result(Socket Socket, IPEndPoint Host);
}
