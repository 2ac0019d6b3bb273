namespace BelneNia.Core.Relaying;

/// <summary>Dispositivo sem rede: não entrega pacotes e descarta o que recebe (RelayHost só de salas).</summary>
public sealed class NullPacketDevice : IPacketDevice
{
    public event DevicePacketHandler? PacketReceived { add { } remove { } }
    public void Start() { }
    public void Write(ReadOnlySpan<byte> ipPacket) { }
    public void Dispose() { }
}
