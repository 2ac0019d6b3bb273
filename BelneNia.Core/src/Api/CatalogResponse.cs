/*
 * Immutable record bundling one account, the game list and the region list.
 */
using System.Collections.Generic;

namespace BelneNia.Core.Api;

public sealed record CatalogResponse(
    AccountDto Account,
    IReadOnlyList<GameDto> Games,
    IReadOnlyList<RegionDto> Regions);
