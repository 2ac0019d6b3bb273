using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace BelneNia.Core.Rooms;

/// <summary>
/// Abre uma porta UDP no roteador por UPnP (IGD): acha o roteador por SSDP, pede o AddPortMapping
/// ao serviço WANIPConnection/WANPPPConnection e pergunta o IP externo. Numa rede sem roteador com
/// UPnP ninguém responde e o resultado é null no prazo.
/// </summary>
public static class Upnp
{
    /// <summary>Uma hora; o RoomHubHost renova o mapeamento a cada 50 minutos.</summary>
    private const int LeaseSeconds = 3600;

    private static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), 1900);

    private static readonly string[] SearchTargets =
    {
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
        "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Uma porta aberta no roteador; guarda o que o DeletePortMapping precisa.</summary>
    public sealed class Mapping
    {
        internal Mapping(Uri controlUrl, string serviceType, int port, IPAddress? externalIp)
        {
            ControlUrl = controlUrl;
            ServiceType = serviceType;
            Port = port;
            ExternalIp = externalIp;
        }

        /// <summary>IP público do roteador (null se ele não informou).</summary>
        public IPAddress? ExternalIp { get; }
        public int Port { get; }
        internal Uri ControlUrl { get; }
        internal string ServiceType { get; }
    }

    /// <summary>Mapeia a mesma porta UDP externa para esta máquina; null se não houver roteador UPnP ou ele recusar.</summary>
    public static async Task<Mapping?> MapAsync(int port, string description, TimeSpan timeout, Action<string> log)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            var (location, router) = await DiscoverAsync(cts.Token);
            if (await FindServiceAsync(location, cts.Token) is not { } svc)
            {
                log("UPnP: o roteador não oferece mapeamento de portas.");
                return null;
            }
            await SoapAsync(svc.Control, svc.Type, "AddPortMapping", new[]
            {
                ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", "UDP"),
                ("NewInternalPort", port.ToString()), ("NewInternalClient", LocalAddressTowards(router)),
                ("NewEnabled", "1"), ("NewPortMappingDescription", description),
                ("NewLeaseDuration", LeaseSeconds.ToString()),
            }, cts.Token);

            // The mapping stands even when the router keeps its external address to itself.
            IPAddress? external = null;
            try
            {
                var res = await SoapAsync(svc.Control, svc.Type, "GetExternalIPAddress", Array.Empty<(string, string)>(), cts.Token);
                if (IPAddress.TryParse(Value(res, "NewExternalIPAddress"), out var ip)) external = ip;
            }
            catch (Exception e) when (e is HttpRequestException or System.Xml.XmlException) { }
            return new Mapping(svc.Control, svc.Type, port, external);
        }
        catch (OperationCanceledException) { return null; }   // nenhum roteador respondeu no prazo
        catch (Exception e)
        {
            log("UPnP: " + e.Message);
            return null;
        }
    }

    /// <summary>Devolve a porta ao roteador; se ele não responder, o lease expira sozinho.</summary>
    public static async Task UnmapAsync(Mapping mapping)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await SoapAsync(mapping.ControlUrl, mapping.ServiceType, "DeletePortMapping", new[]
            {
                ("NewRemoteHost", ""), ("NewExternalPort", mapping.Port.ToString()), ("NewProtocol", "UDP"),
            }, cts.Token);
        }
        catch { /* best-effort */ }
    }

    /// <summary>M-SEARCH no grupo SSDP; a primeira resposta com LOCATION diz onde está a descrição do roteador.</summary>
    private static async Task<(Uri Location, IPAddress Router)> DiscoverAsync(CancellationToken ct)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Any, 0));
        foreach (var st in SearchTargets)
        {
            var search = $"M-SEARCH * HTTP/1.1\r\nHOST: {SsdpGroup}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {st}\r\n\r\n";
            await s.SendToAsync(Encoding.ASCII.GetBytes(search), SocketFlags.None, SsdpGroup, ct);
        }
        var buffer = new byte[4096];
        while (true)
        {
            var r = await s.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
            foreach (var line in Encoding.ASCII.GetString(buffer, 0, r.ReceivedBytes).Split("\r\n"))
                if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(line[9..].Trim(), UriKind.Absolute, out var location))
                    return (location, ((IPEndPoint)r.RemoteEndPoint).Address);
        }
    }

    /// <summary>Procura na descrição o serviço de conexão WAN (IP antes de PPP) e seu controlURL.</summary>
    private static async Task<(Uri Control, string Type)?> FindServiceAsync(Uri location, CancellationToken ct)
    {
        var doc = XDocument.Parse(await Http.GetStringAsync(location, ct));
        var root = Uri.TryCreate(Value(doc, "URLBase"), UriKind.Absolute, out var b) ? b : location;
        var svc = doc.Descendants().Where(e => e.Name.LocalName == "service")
            .Select(e => (Type: Value(e, "serviceType") ?? "", Control: Value(e, "controlURL")))
            .Where(x => x.Control != null && (x.Type.Contains(":WANIPConnection:") || x.Type.Contains(":WANPPPConnection:")))
            .OrderBy(x => x.Type.Contains(":WANPPPConnection:"))
            .FirstOrDefault();
        return svc.Control is null ? null : (new Uri(root, svc.Control), svc.Type);
    }

    private static async Task<XDocument> SoapAsync(Uri control, string service, string action,
        (string Name, string Value)[] args, CancellationToken ct)
    {
        var body = new StringBuilder();
        foreach (var (name, value) in args) body.Append($"<{name}>{SecurityElement.Escape(value)}</{name}>");
        var envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
                       + "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
                       + $"<u:{action} xmlns:u=\"{service}\">{body}</u:{action}></s:Body></s:Envelope>";
        using var req = new HttpRequestMessage(HttpMethod.Post, control)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "text/xml"),
        };
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{service}#{action}\"");
        using var res = await Http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (res.IsSuccessStatusCode) return XDocument.Parse(text);
        // A UPnP error comes back as a SOAP fault whose errorDescription says why.
        string? why = null;
        try { why = Value(XDocument.Parse(text), "errorDescription"); } catch (System.Xml.XmlException) { }
        throw new HttpRequestException($"o roteador recusou {action} ({(int)res.StatusCode}{(why is null ? "" : ": " + why)}).");
    }

    /// <summary>O IPv4 desta máquina na interface que leva ao roteador (connect em UDP não envia nada).</summary>
    private static string LocalAddressTowards(IPAddress router)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Connect(router, SsdpGroup.Port);
        return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
    }

    private static string? Value(XContainer x, string localName) =>
        x.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
}
