using BelneNia.Core.Api;
using BelneNia.Core.Rooms;

namespace BelneNia.Core.Tunnel;

/// <summary>Chamado para cada pacote que o device entrega: um IP packet completo, sem cópia além da leitura.</summary>
public delegate void PacketHandler(ReadOnlySpan<byte> ipPacket);
