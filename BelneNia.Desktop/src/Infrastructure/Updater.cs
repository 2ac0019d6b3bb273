/*
 * Downloads an installer into a temp folder, reporting progress, then checks it before returning
 * its path. It checks the catalog SHA-256, and when the running executable is signed it also runs
 * WinVerifyTrust and compares certificate subjects. Any failed check deletes the file and throws
 * InvalidOperationException. RunInstaller then launches that path, and Authenticode wraps the
 * native call through hand-laid interop structs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using BelneNia.Core.Api;

namespace BelneNia.Desktop.Infrastructure;

public static class Updater
{
    /// <summary>Baixa o instalador e confere o SHA-256 do catálogo antes de devolver.</summary>
    public static async Task<string> DownloadAsync(AppVersionDto v,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Without a hash there is nothing to check the download against, so it is refused before
        // any network work.
        if (string.IsNullOrWhiteSpace(v.DownloadUrl) || string.IsNullOrWhiteSpace(v.Sha256))
            throw new InvalidOperationException("Atualização sem link.");

        var dir = Path.Combine(Path.GetTempPath(), "BelneNia-update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"BelneNia-Setup-{v.LatestVersion}.exe");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of being buffered whole in memory.
        using var res = await http.GetAsync(v.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // Falls back to the catalog's SizeBytes when the server sends no Content-Length.
        var total = res.Content.Headers.ContentLength ?? v.SizeBytes;

        await using (var src = await res.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(path))
        {
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Clamped to 1.0 in case more bytes arrive than expected. With no known size (0 or
                // less), nothing is reported. For example, 40 MB of 80 MB reports 0.5.
                if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
            }
        }

        // Never trust the binary without the hash.
        string hex;
        // The file is closed before a mismatch deletes it.
        await using (var verify = File.OpenRead(path))
            hex = Convert.ToHexString(await SHA256.HashDataAsync(verify, ct)).ToLowerInvariant();
        if (!string.Equals(hex, v.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException("O arquivo baixado não confere (SHA-256). Tente de novo.");
        }

        // Defesa em profundidade no app elevado: o instalador TEM que estar assinado
        // digitalmente e pelo MESMO certificado do app instalado.
        var mine = Signer(AppInfo.ExePath);
        // A running app with no readable signature (mine is null) skips this block. Otherwise the
        // installer must pass WinVerifyTrust and carry exactly the same certificate Subject
        // string.
        if (mine is not null && (!Authenticode.IsTrusted(path) || Signer(path) != mine))
        {
            File.Delete(path);
            throw new InvalidOperationException("A assinatura digital do instalador não confere. Atualização cancelada.");
        }
        return path;
    }

    /// <summary>
    /// Returns as soon as the process starts, without waiting for the installer. The switches ask
    /// it to run without prompts or a reboot.
    /// </summary>
    public static void RunInstaller(string path) =>
        Process.Start(new System.Diagnostics.ProcessStartInfo(
                path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
            { UseShellExecute = true });

    /// <summary>Sujeito do certificado de código assinado, ou null se não há.</summary>
    private static string? Signer(string file)
    {
        try
        {
            // Any failure to read a signature, including on an unsigned file, becomes null through
            // the catch.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return cert.Subject;
        }
        catch { return null; }
    }
}

/// <summary>Confiança do binário: a cadeia do certificado de código tem que ser válida.
/// Só o Subject não basta.</summary>
internal static class Authenticode
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    public static bool IsTrusted(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // The file-info struct is copied to unmanaged memory because WINTRUST_DATA refers to it by
        // raw pointer. The finally block frees it even if the native call throws.
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,            // WTD_UI_NONE
                fdwRevocationChecks = 0,   // WTD_REVOKE_NONE
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = pFile,
                dwStateAction = 0,         // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x80,        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = GenericVerifyV2;
            // Only a zero result counts as verified; every other return code yields false.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(pFile);
        }
    }

    /// <summary>
    /// Field order and types must match the native layout, since the struct is passed by reference
    /// with its size in cbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
