/*
 * Immutable records holding the request, response and data shapes for account, password-reset,
 * web-link, message and app-version exchanges.
 */
using System;

namespace BelneNia.Core.Api;

/// <summary>
/// Constructing without EmailVerified or MaxApps gives true and 1; PlanExpiresAt may be null.
/// </summary>
public sealed record AccountDto(Guid Id, string Email, string DisplayName, string PlanName, DateTimeOffset? PlanExpiresAt, bool CanConnect, string Reason, bool EmailVerified = true, int MaxApps = 1);
public sealed record ForgotPasswordRequest(string Email);
public sealed record MessageResponse(string Message);
public sealed record WebLinkRequest(string Next);
public sealed record WebLinkResponse(string Url);
public sealed record AppVersionDto(string LatestVersion, bool UpdateAvailable, bool Mandatory, string DownloadUrl, string Sha256, long SizeBytes, string Notes);
