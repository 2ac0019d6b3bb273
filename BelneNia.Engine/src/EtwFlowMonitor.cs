using System.Diagnostics;
using System.Net;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using BelneNia.Core.Engine;

namespace BelneNia.Engine;

/// <summary>
/// Emite um evento de rede tcp/udp por envio ou conexão, com o processo e o destino (kernel
/// network provider do ETW). A sessão é nomeada, então dá para pará-la com
/// <c>logman stop BelneNia-Network -ets</c>.
/// </summary>
public sealed class EtwFlowMonitor : IFlowMonitor
{
    private const string SessionName = "BelneNia-Network";
    private readonly Action<string> _log;
    private TraceEventSession? _session;
    private Thread? _thread;

    public EtwFlowMonitor(Action<string>? log = null) => _log = log ?? (_ => { });

    public event Action<FlowEvent>? Flow;

    public void Start()
    {
        // sessão nomeada, pra poder matar com logman depois; se falhar, cai na sessão do
        // kernel padrão.
        try
        {
            // StopOnDispose ends the ETW session when this object is disposed, so it does not keep
            // running after the monitor is gone.
            _session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
            };
            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        }
        catch (Exception nameErr)
        {
            _log("ETW: " + nameErr.Message + "; tentando a sessão do kernel padrão.");
            // The half-created named session is disposed before the fallback. If the fallback also
            // throws, Start throws.
            _session?.Dispose();
            _session = new TraceEventSession(KernelTraceEventParser.KernelSessionName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
            };
            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        }

        // Handlers must be attached before Process starts, because Process blocks its thread
        // delivering events until the session stops.
        var k = _session.Source.Kernel;
        k.UdpIpSend += d => Raise(d.ProcessID, d.daddr, d.dport, "udp");
        k.TcpIpSend += d => Raise(d.ProcessID, d.daddr, d.dport, "tcp");
        k.TcpIpConnect += d => Raise(d.ProcessID, d.daddr, d.dport, "tcp");

        _thread = new Thread(() =>
        {
            try { _session.Source.Process(); }
            catch (Exception ex) { _log("ETW parou: " + ex.Message); }
        })
        { IsBackground = true, Name = "BelneNia ETW" };
        _thread.Start();
    }

    private void Raise(int pid, IPAddress addr, int port, string proto)
    {
        // An exception from a subscriber is swallowed so it cannot end the ETW processing thread.
        try { Flow?.Invoke(new FlowEvent(pid, addr, port, proto)); }
        catch { }
    }

    /// <summary>Nome do processo (ex. "valorant.exe"), ou null se o processo já morreu.</summary>
    public static string? ProcessName(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName + ".exe"; }
        catch { return null; }
    }

    public void Dispose()
    {
        try { _session?.Dispose(); } catch { }
        // The session is disposed first, because Process only returns once the session stops. The
        // join then waits at most 1 s.
        _thread?.Join(1000);
    }
}
