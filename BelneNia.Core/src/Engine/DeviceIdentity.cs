using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelneNia.Core.Engine;

/// <summary>
/// Identidade anônima e ESTÁVEL da máquina.
///
/// É o <c>MachineGuid</c> do Windows (imutável por instalação) passado por SHA-256 e
/// reduzido a hex, de modo que o identificador bruto não é exposto.
///
/// O resultado é cacheado: o <c>MachineGuid</c> não muda em tempo de execução e a consulta
/// ao registro é desnecessária a cada chamada.
/// </summary>
public static class DeviceIdentity
{
    private static string? _cached;

    /// <summary>Identificador estável desta máquina (hex, 40 chars).</summary>
    public static string Get()
    {
        // The cache is not locked. Concurrent first calls each compute the same value, so the race
        // only repeats work.
        if (_cached is not null) return _cached;

        string? guid = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = key?.GetValue("MachineGuid") as string;
            }
            catch
            {
                // Registro inacessível — cai no fallback abaixo.
            }
        }

        // Sem MachineGuid (fora do Windows ou registro inacessível): usa o nome da máquina
        // como semente.
        guid ??= Environment.MachineName;

        // The prefix keeps this hash distinct from other hashes of the same GUID. SHA-256 gives 64
        // hex chars, and only the first 40 are kept, lowercased.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("belnenia-pc:" + guid));
        return _cached = Convert.ToHexString(digest)[..40].ToLowerInvariant();
    }
}
