using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelneNia.Core.Net;

/// <summary>
/// Um destino extra que o usuário adicionou à lista de servidores: um host
/// pelo nome ou endereço direto, com porta opcional.
/// </summary>
public sealed record CustomServer(string Id, string Name, string Host, int? Port);

/// <summary>
/// Destinos extras, persistidos em JSON.
/// </summary>
public static class CustomServerStore
{
    /// <summary>
    /// Reads ignore key case, while writes use the default property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Caminho padrão dentro da pasta de dados do launcher.</summary>
    public static string DefaultPath(string dataDir) => Path.Combine(dataDir, "custom-servers.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or the JSON null, all yield an empty list, so a
    /// later Save replaces the file.
    /// </summary>
    public static List<CustomServer> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<CustomServer>>(File.ReadAllText(path), Json) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    public static void Save(string path, IEnumerable<CustomServer> items)
    {
        // GetFullPath makes a bare file name resolve to the current directory instead of a null
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(items.ToList(), Json));
    }

    /// <summary>
    /// CIDR dos IPs que a conexão deve aceitar do destino: o próprio IP para um
    /// IPv4 literal, toda a lista IPv4 resolvida para um host pelo nome.
    /// </summary>
    public static async Task<List<string>> ToCidrsAsync(string host, CancellationToken ct = default)
    {
        // An IPv6 literal falls through to the lookup and is filtered out, giving an empty list. A
        // failed lookup throws.
        if (IPAddress.TryParse(host, out var literal) && literal.AddressFamily == AddressFamily.InterNetwork)
            return [$"{literal}/32"];
        return (await Dns.GetHostAddressesAsync(host, ct))
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => $"{a}/32").Distinct().ToList();
    }
}
