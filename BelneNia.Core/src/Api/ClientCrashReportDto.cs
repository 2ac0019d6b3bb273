using System;

namespace BelneNia.Core.Api;

/// <param name="Log">Deník běžícího klienta přibalený k pádu.</param>
public sealed record ClientCrashReportDto(
    string AppVersion,
    string OsVersion,
    string? Source,
    string? ExceptionType,
    string? Message,
    string? StackTrace,
    string? Context,
    string? DeviceId,
    string? UserEmail,
    DateTimeOffset Timestamp,
    string? Log = null);
