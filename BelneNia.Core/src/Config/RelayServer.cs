using System.Net;
using System.Net.Sockets;
using BelneNia.Core.Api;

namespace BelneNia.Core.Config;

/// <summary>Tudo que o túnel do cliente precisa para chegar a um relay.</summary>
public sealed class RelayServer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Código da região.</summary>
    public string Region { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>Ticket do relay.</summary>
    public string Token { get; set; } = "";
    /// <summary>Base64 dos 32 bytes da chave da sessão.</summary>
    public string SessionKey { get; set; } = "";
    public List<RelayPathDto> Paths { get; set; } = new();
    public bool UseDirect { get; set; }
    /// <summary>"direto", "2 saltos" ou "multipath".</summary>
    public string PathMode { get; set; } = "direto";
    /// <summary>IPs locais (uma placa de rede cada) por onde sair.</summary>
    public List<string> BindLocalIps { get; set; } = new();
    public string? MultiNetMode { get; set; }
    /// <summary>Endereço já conhecido (conexão direta com o host da sala).</summary>
    public IPEndPoint? FixedEndPoint { get; set; }
    /// <summary>Socket já furado pelo hole punching, herdado pelo túnel.</summary>
    public Socket? PreboundSocket { get; set; }
}
