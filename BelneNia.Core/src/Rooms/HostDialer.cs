using System.Net;
using System.Net.Sockets;
using BelneNia.Core.Api;
using BelneNia.Core.Protocol;
using BelneNia.Core.Tunnel;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Alcança o RoomHubHost do host por qualquer caminho que o UDP permitir.
/// </summary>
public static class HostDialer
{
    /// <summary>
    /// Abre um socket UDP, descobre (se <paramref name="discover"/>) o endereço público por STUN, avisa a sala
    /// dos endereços deste membro (o hub do host fura o NAT na direção dele) e sonda cada endereço do host com
    /// a sonda de NAT e um HELLO até um HELLO_ACK válido voltar. O socket segue com o túnel, que herda a porta
    /// furada; sem resposta em <paramref name="timeout"/>, devolve null.
    /// </summary>
    public static async Task<Result?> DialAsync(BelneNiaApiClient api, int roomId, Guid sessionId, string ticket,
        string sessionKey, IReadOnlyList<string> hostEndpoints, TimeSpan timeout, Action<string> log, bool discover = true)
    {
        var hosts = hostEndpoints
            .Select(e => IPEndPoint.TryParse(e, out var ep) ? ep : null)
            .Where(ep => ep is { AddressFamily: AddressFamily.InterNetwork, Port: > 0 })
            .Select(ep => ep!).Distinct().ToList();
        if (hosts.Count == 0)
        {
            log("Sala: o host não anunciou endereço direto.");
            return null;
        }
        var key = Convert.FromBase64String(sessionKey);

        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        IgnoreConnReset(socket);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            var mine = LocalNet.Addresses().Select(ip => $"{ip}:{port}").ToList();
            // STUN runs before the probes: it reads the same socket and would swallow their answers.
            if (discover && await Stun.DiscoverAsync(socket, TimeSpan.FromSeconds(2), cts.Token) is { } pub)
                mine.Add(pub.ToString());
            // Not awaited: the probes start now, and the host's hub punches back once its poll
            // brings these endpoints.
            _ = api.RoomPunchAsync(roomId, new RoomPunchRequest(sessionId, mine), cts.Token)
                .ContinueWith(t => log("Sala: não foi possível avisar o host (" + t.Exception!.InnerException!.Message + ")."),
                    TaskContinuationOptions.OnlyOnFaulted);

            var salt = TunnelCrypto.RandomSalt();
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var buffer = new byte[2048];
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                foreach (var host in hosts)
                {
                    // One unreachable address (no route) must not stop the others.
                    try
                    {
                        socket.SendTo(RoomHubHost.PunchPayload, host);
                        socket.SendTo(RelayProtocol.BuildHello(ticket, key, salt, ++ts), host);
                    }
                    catch (SocketException) { }
                }
                using var round = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                round.CancelAfter(TimeSpan.FromMilliseconds(400));
                try
                {
                    while (true)
                    {
                        var r = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, round.Token);
                        if (!IsHelloAck(buffer.AsSpan(0, r.ReceivedBytes), key, salt)) continue;
                        var from = (IPEndPoint)r.RemoteEndPoint;
                        log($"Sala: PC do host respondeu em {from}.");
                        return new Result(socket, from);
                    }
                }
                catch (OperationCanceledException) when (!cts.IsCancellationRequested) { /* próxima rodada */ }
                catch (SocketException) { /* ICMP de um endereço morto: próxima rodada */ }
            }
        }
        catch (OperationCanceledException)
        {
            log("Sala: o PC do host não respondeu a tempo.");
            return Dispose(socket);
        }
    }

    /// <summary>Só um HELLO_ACK que abre com a chave derivada deste HELLO prova que é o hub desta sala.</summary>
    private static bool IsHelloAck(ReadOnlySpan<byte> d, byte[] sessionKey, byte[] clientSalt)
    {
        if (d.Length < 52 || d[0] != RelayProtocol.HelloAck) return false;
        using var down = new PacketOpener(TunnelCrypto.DownKey(sessionKey, clientSalt, RelayProtocol.HelloAckSalt(d)), CipherDirection.Down);
        return RelayProtocol.TryReadHelloAck(d, down, out _);
    }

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
