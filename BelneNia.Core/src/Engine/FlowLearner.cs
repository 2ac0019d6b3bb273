using System.Net;
using System.Net.Sockets;
using BelneNia.Core.Api;
using BelneNia.Core.Net;
using BelneNia.Core.Protocol;

namespace BelneNia.Core.Engine;

/// <summary>
/// Aprende os servidores de um jogo pelos fluxos dos seus processos: um destino que as rotas do
/// jogo não cobrem vira uma rede nova (/24) a rotear, até 512 por conexão. Os destinos vistos ficam
/// na fila para o relatório ao servidor (<see cref="Drain"/>).
/// </summary>
public sealed class FlowLearner
{
    public const int MaxLearned = 512;
    private const byte LearnedPrefix = 24;

    /// <summary>Never learned: private, loopback, link-local, multicast and the tunnels' own 100.64.0.0/10.</summary>
    private static readonly Ipv4Cidr[] NotServers =
        new[] { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/3" }
        .Select(Ipv4Cidr.Parse).ToArray();

    private readonly HashSet<string> _processes;
    private readonly Func<int, string?> _processName;
    /// <summary>The game's live route list; the engine adds what OnFlow returns.</summary>
    private readonly List<Ipv4Cidr> _routes;
    private readonly List<uint> _relayIps;
    private readonly Dictionary<(string Ip, int Port, string Protocol), int> _observed = new();
    private bool _limitReached, _limitNoticed;

    public FlowLearner(IReadOnlyList<string> processes, Func<int, string?> processName, List<Ipv4Cidr> routes, List<uint> relayIps)
    {
        _processes = new HashSet<string>(processes, StringComparer.OrdinalIgnoreCase);
        _processName = processName;
        _routes = routes;
        _relayIps = relayIps;
    }

    /// <summary>Navegadores/aplicativos: as portas web (80, 443) também são aprendidas.</summary>
    public bool AllowWeb { get; init; }

    /// <summary>Redes aprendidas nesta conexão.</summary>
    public int LearnedRoutes { get; private set; }

    /// <summary>A rede a rotear para este fluxo, ou null quando não é do jogo ou já está coberta.</summary>
    public Ipv4Cidr? OnFlow(FlowEvent e)
    {
        if (e.Address.AddressFamily != AddressFamily.InterNetwork) return null;
        var ip = RelayProtocol.ToUInt32(e.Address);
        if (_relayIps.Contains(ip) || NotServers.Any(n => n.Contains(ip))) return null;
        if (!AllowWeb && e.Port is 80 or 443) return null;
        if (_processName(e.ProcessId) is not { } name || !_processes.Contains(name)) return null;

        lock (_observed)
        {
            var key = (e.Address.ToString(), e.Port, e.Protocol);
            _observed[key] = _observed.GetValueOrDefault(key) + 1;
        }

        if (_routes.Any(r => r.Contains(ip))) return null;
        var network = new Ipv4Cidr(ip & new Ipv4Cidr(0, LearnedPrefix).Mask, LearnedPrefix);
        // A network holding a relay stays out, so the relay is still reached directly.
        if (_relayIps.Any(network.Contains)) return null;
        if (LearnedRoutes >= MaxLearned)
        {
            _limitReached = true;
            return null;
        }
        LearnedRoutes++;
        return network;
    }

    /// <summary>True uma vez, depois que o limite de redes foi atingido.</summary>
    public bool TakeLimitNotice()
    {
        if (!_limitReached || _limitNoticed) return false;
        _limitNoticed = true;
        return true;
    }

    /// <summary>IP de um relay aberto depois: nunca vira rota aprendida.</summary>
    public void AddRelayIp(uint ip)
    {
        if (!_relayIps.Contains(ip)) _relayIps.Add(ip);
    }

    /// <summary>Destinos do jogo vistos desde a última chamada.</summary>
    public List<ObservedEndpoint> Drain()
    {
        lock (_observed)
        {
            var list = _observed.Select(o => new ObservedEndpoint(o.Key.Ip, o.Key.Port, o.Key.Protocol, o.Value)).ToList();
            _observed.Clear();
            return list;
        }
    }
}
