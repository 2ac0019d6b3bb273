/*
 * Immutable record for one game server; its probe port is nullable.
 */
namespace BelneNia.Core.Api;

public sealed record GameServerDto(
    int Id,
    string Name,
    string ProbeHost,
    int? ProbePort);
