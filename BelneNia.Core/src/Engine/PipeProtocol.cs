using System.Text.Json;
using System.Text.Json.Serialization;
using BelneNia.Core.Api;
using BelneNia.Core.Rooms;

namespace BelneNia.Core.Engine;

/// <summary>One request frame the coordinator sends down the pipe. No embedded newline (NDJSON).</summary>
public sealed record PipeRequest(
    [property: JsonPropertyName("cmd")] string Cmd,
    [property: JsonPropertyName("connect"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ConnectCommand? Connect = null,
    [property: JsonPropertyName("exe"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Exe = null,
    [property: JsonPropertyName("script"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Script = null,
    [property: JsonPropertyName("json"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Json = null,
    [property: JsonPropertyName("action"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Action = null,
    [property: JsonPropertyName("appIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int>? AppIds = null,
    [property: JsonPropertyName("room"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RoomConnectCommand? Room = null,
    [property: JsonPropertyName("appRegions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<int, int>? AppRegions = null);

/// <summary>One event line the engine emits. Unused members are omitted per type.</summary>
public sealed record PipeEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EngineStatus? Status = null,
    [property: JsonPropertyName("serviceVersion"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ServiceVersion = null,
    [property: JsonPropertyName("endpoints"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] List<ObservedEndpoint>? Endpoints = null,
    [property: JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error = null,
    [property: JsonPropertyName("result"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Result = null,
    [property: JsonPropertyName("fps"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Fps = null,
    [property: JsonPropertyName("room"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RoomStatus? Room = null);
