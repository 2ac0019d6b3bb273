/*
 * Immutable record pairing a GameServerId with an RttMs value stored as a double.
 */
namespace BelneNia.Core.Api;

public sealed record RegionGameRtt(
    int GameServerId,
    double RttMs);
