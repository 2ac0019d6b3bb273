using System.Net;

namespace BelneNia.Core.Engine;

/// <summary>Um fluxo de saída visto pelo monitor: processo, destino e "tcp"/"udp".</summary>
public sealed record FlowEvent(int ProcessId, IPAddress Address, int Port, string Protocol);
