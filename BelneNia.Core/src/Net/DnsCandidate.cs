namespace BelneNia.Core.Net;

/// <summary>
/// Um perfil de DNS: nome, servidor primário e, opcionalmente, secundário.
/// </summary>
public sealed record DnsCandidate(string Name, string Primary, string? Secondary = null);
