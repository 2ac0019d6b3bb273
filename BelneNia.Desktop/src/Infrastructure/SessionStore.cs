using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneNia.Desktop.Infrastructure;

/// <summary>
/// The login is per device, not per session: on Windows the token sits in
/// %LOCALAPPDATA%, protected with DPAPI (the OS user binds it to this
/// account — nobody else with access to the profile can read it back).
/// </summary>
public static class SessionStore
{
    private sealed record Saved(string Token, DateTimeOffset ExpiresAt, string ServerUrl);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "BelneNia", "session.dat");

    public static void Save(string token, DateTimeOffset expiresAt, string serverUrl)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(new Saved(token, expiresAt, serverUrl));
        // CurrentUser scope with no entropy: only the same Windows user can unprotect the file.
        File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Valid, unexpired token for the current server, or null.</summary>
    public static string? Load(string serverUrl)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var saved = JsonSerializer.Deserialize<Saved>(
                ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
            // A token is treated as expired five minutes before ExpiresAt, and the server URL must
            // match exactly, so a token issued for another server is never sent.
            return saved is { ExpiresAt: var exp, ServerUrl: var url }
                   && exp > DateTimeOffset.UtcNow.AddMinutes(5) && url == serverUrl
                ? saved.Token : null;
        }
        catch { return null; }   // corrupt/foreign file or DPAPI refusal: ask for login
    }

    public static void Clear()
    {
        // Deleting a missing file does not throw; the catch covers a locked or inaccessible file.
        try { File.Delete(FilePath); } catch { }
    }
}
