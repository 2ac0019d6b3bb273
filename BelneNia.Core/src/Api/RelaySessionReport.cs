using System;

namespace BelneNia.Core.Api;

/// <summary>Jedna aktivní session v heartbeatu.</summary>
public sealed record RelaySessionReport(
    Guid SessionId,
    Guid UserId,
    string VirtualIp,
    string ClientEndpoint,
    DateTimeOffset ConnectedAt,
    DateTimeOffset LastSeenAt,
    long PacketsUp,
    long PacketsDown,
    long BytesUp,
    long BytesDown);
