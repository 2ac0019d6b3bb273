/*
 * Immutable request and response records for the authentication API, covering password login,
 * registration, token issue, an OAuth start/complete exchange and TOTP setup and verification.
 */
namespace BelneNia.Core.Api;

public sealed record LoginRequest(string Email, string Password, string? TotpCode = null, string? RecaptchaToken = null);
public sealed record RegisterRequest(string Email, string Password, string DisplayName, string? RecaptchaToken = null);
/// <summary>
/// Requires2Fa defaults to false, so a plain successful login can omit it.
/// </summary>
public sealed record AuthResponse(string AccessToken, DateTimeOffset ExpiresAt, AccountDto Account, bool Requires2Fa = false);
public sealed record OAuthStartResponse(string Url, string State);
/// <summary>
/// Carries a State string, like the one OAuthStartResponse returns.
/// </summary>
public sealed record OAuthCompleteRequest(string Provider, string Code, string State, string? RedirectUri = null);
public sealed record TotpSetupResponse(string Secret, string OtpAuthUrl);
public sealed record TotpVerifyRequest(string Code);
