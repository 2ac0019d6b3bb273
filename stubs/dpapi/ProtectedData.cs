// Stand-in (off Windows) for DPAPI's ProtectedData (System.Security.Cryptography.ProtectedData, which
// works only on Windows), not the Windows implementation: the desktop builds against it instead of the
// package off Windows. Only the calls SessionStore makes. The data is sealed with AES-GCM under a
// random key kept in a file under the user's profile that only that user can read and write, so
// what one account protects cannot be read back by another.
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "dpapi-stand-in.key");

    /// <summary>nonce + tag + ciphertext; the entropy, when given, is bound as associated data.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    /// <summary>Throws CryptographicException for data sealed under another key, or changed.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("Dados protegidos inválidos.");
        var userData = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
        return userData;
    }

    /// <summary>The user's key, made on first use with read and write for its owner only.</summary>
    private static byte[] UserKey()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var file = new FileStream(KeyPath, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
            file.Write(key);
        return key;
    }
}
