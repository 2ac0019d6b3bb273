/*
 * Immutable records describing API payloads: a game request submission, an error reply, the app
 * inbox of banners and messages, and FAQ entries. Where a JsonPropertyName attribute appears, it
 * fixes that camelCase JSON name whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace BelneNia.Core.Api;

public sealed record GameRequestCreate(
    string Name,
    string ExeName,
    IReadOnlyList<ObservedEndpoint> Endpoints,
    string Note);

public sealed record ErrorResponse(string Error);

// ---------------------------------------------------------------------------
// App inbox (banners + messages)
// ---------------------------------------------------------------------------

/// <summary>
/// A banner. A banner can point into the library via <paramref name="GameId"/>.
/// </summary>
public sealed record AppBannerDto(
    int Id,
    string Title,
    string Body,
    string Url,
    string Kind,
    [property: JsonPropertyName("endsAt")] DateTimeOffset? EndsAt,
    [property: JsonPropertyName("imageUrl")] string? ImageUrl = null,
    [property: JsonPropertyName("gameId")] int? GameId = null,
    [property: JsonPropertyName("buttonText")] string? ButtonText = null);

/// <summary>
/// Message ids are long, while banner ids are int.
/// </summary>
public sealed record AppMessageDto(long Id, string Title, string Body, string Kind,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt, bool Read);

/// <summary>
/// The attribute keeps the JSON key as dailyGg.
/// </summary>
public sealed record AppInboxResponse(
    IReadOnlyList<AppBannerDto> Banners,
    IReadOnlyList<AppMessageDto> Messages,
    [property: JsonPropertyName("dailyGg")] string DailyGg);

/// <summary>
/// SortOrder is only carried as a value, and nothing in these records sorts by it.
/// </summary>
public sealed record FaqEntryDto(int Id, string Question, string Answer, int SortOrder);
