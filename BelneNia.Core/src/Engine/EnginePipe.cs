using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneNia.Core.Engine;

/// <summary>Canal entre a UI e o serviço do motor: named pipe local com JSON por linha.</summary>
public static class EnginePipe
{
    /// <summary>
    /// Both ends must open the pipe under this exact name. A UI and a service built with different
    /// values never meet.
    /// </summary>
    public const string Name = "BelneNia.Engine.v1";
    /// <summary>
    /// 64 * 1024 = 65,536. Each JSON message must fit in a single line within this limit.
    /// </summary>
    public const int MaxLine = 64 * 1024;
    /// <summary>Enums serializados por nome.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Under EnginePipe.Json, null optional fields are left out of the line, State is written by name,
/// and property names are camelCase.
/// </summary>
public sealed record EngineStatus(
    EngineState State,
    string? Message = null,
    bool IsError = false,
    string? ErrorCode = null,
    int? EtaSeconds = null,
    int? GameId = null,
    int? RegionId = null,
    string? RelayName = null,
    DateTimeOffset? ConnectedAt = null,
    EngineStats? Stats = null,
    /// <summary>Captura de endereços: o executável em gravação.</summary>
    string? RecordingExe = null,
    /// <summary>Captura de endereços: quantos destinos foram registrados até agora.</summary>
    int RecordingDestinations = 0,
    /// <summary>appIds sendo repassados.</summary>
    IReadOnlyList<int>? AppIds = null)
{
    /// <summary>true enquanto o motor liga o servidor ou conecta.</summary>
    public bool Busy => State is EngineState.Starting or EngineState.Connecting;

    /// <summary>
    /// This one instance is shared by every caller. Positional record properties are init-only, so
    /// it cannot be changed in place.
    /// </summary>
    public static readonly EngineStatus Idle = new(EngineState.Idle, "Pronto.");
}
