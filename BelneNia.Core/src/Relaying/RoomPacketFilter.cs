using System.Net;

namespace BelneNia.Core.Relaying;

/// <summary>Filtro de datagramas de entrada da relay.</summary>
public delegate bool RawPacketFilter(ReadOnlySpan<byte> datagram, IPEndPoint from);

/// <summary>Chamado para cada pacote IP de uma sala.</summary>
public delegate void RoomPacketHandler(Guid roomId, ReadOnlySpan<byte> ipPacket);
