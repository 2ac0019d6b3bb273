namespace BelneNia.Core.Relaying;

/// <summary>Called for every packet the device delivers: one full IP packet.</summary>
public delegate void DevicePacketHandler(ReadOnlySpan<byte> ipPacket);

/// <summary>
/// Virtual packet device: delivers and accepts whole IP packets.
/// </summary>
public interface IPacketDevice : IDisposable
{
    /// <summary>
    /// The span is a ref struct and cannot outlive the call, so copy it to keep the packet.
    /// </summary>
    event DevicePacketHandler? PacketReceived;
    void Start();
    void Write(ReadOnlySpan<byte> ipPacket);
}
