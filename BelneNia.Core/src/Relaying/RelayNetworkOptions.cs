using BelneNia.Core.Protocol;

namespace BelneNia.Core.Relaying;

public sealed class RelayNetworkOptions
{
    /// <summary>CIDR da rede ponto a ponto dos clientes.</summary>
    public string ClientNetwork { get; set; } = "100.64.0.0/16";

    /// <summary>MTU do túnel L3.</summary>
    public ushort Mtu { get; set; } = RelayProtocol.DefaultTunnelMtu;

    /// <summary>
    /// Orçamento de largura de banda por sala, em bytes por segundo.
    /// </summary>
    public long RoomBytesPerSecond { get; set; } = 4 * 1024 * 1024;
}
