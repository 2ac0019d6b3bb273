/*
 * Immutable record describing one game and its optional servers.
 */
using System.Collections.Generic;

namespace BelneNia.Core.Api;

/// <summary>
/// Trailing arguments may be omitted: AutoLearn then defaults to true and Sort to 0.
/// </summary>
public sealed record GameDto(
    int Id,
    string Slug,
    string Name,
    string AccentColor,
    IReadOnlyList<string> Processes,
    IReadOnlyList<string> IpRanges,
    IReadOnlyList<GameServerDto>? Servers = null,
    bool AutoLearn = true,
    string? CoverUrl = null,
    string? Category = null,
    IReadOnlyList<string>? SearchAliases = null,
    string? HeroUrl = null,
    int Sort = 0);
