using System.Text.Json.Serialization;

namespace BelneNia.Core.Api;

/// <summary>Ответ сервера на запрос подключения</summary>
public sealed record ConnectResponse(
    string Status,
    Guid? SessionId = null,
    string? Ticket = null,
    DateTimeOffset? ExpiresAt = null,
    string? RelayHost = null,
    int? RelayPort = null,
    string? RelayName = null,
    int? EtaSeconds = null,
    string? Message = null,
    string? SessionKey = null,
    IReadOnlyList<RelayPathDto>? Paths = null,
    string? PathMode = null,
    bool UseDirect = true)
{
    /// <summary>Туннель готов: статус «ready» и выдан билет</summary>
    [JsonIgnore]
    public bool IsReady => Status == "ready" && Ticket is not null;
}

/// <summary>Запрос на завершение туннеля</summary>
public sealed record DisconnectRequest(Guid SessionId);

/// <summary>Итоговые метрики сессии</summary>
public sealed record SessionReportRequest(
    Guid SessionId,
    double? AvgRttMs,
    double? MinRttMs,
    double? MaxRttMs,
    double JitterMs,
    double LossPercent,
    int Samples);

/// <summary>Точка доступа, замеченная во время игры</summary>
public sealed record ObservedEndpoint(string Ip, int Port, string Protocol, int Packets);

/// <summary>Отчёт с обнаруженными точками доступа игры</summary>
public sealed record EndpointReportRequest(int GameId, IReadOnlyList<ObservedEndpoint> Endpoints);
