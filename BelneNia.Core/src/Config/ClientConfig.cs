using System.Text.Json;

namespace BelneNia.Core.Config;

/// <summary>
/// Endereço da API. Vem do arquivo de configurações que acompanha o programa
/// (<c>belnenia.settings.json</c>, campo <c>ServerUrl</c>) ou da variável de ambiente
/// <c>BELNENIA_SERVER_URL</c>, que tem precedência; app e serviço resolvem o mesmo endereço.
/// </summary>
public static class ClientConfig
{
    public const string SettingsFile = "belnenia.settings.json";
    public const string EnvVar = "BELNENIA_SERVER_URL";

    public static string ResolveServerUrl()
    {
        var url = Environment.GetEnvironmentVariable(EnvVar);
        if (string.IsNullOrWhiteSpace(url))
        {
            var path = Path.Combine(AppContext.BaseDirectory, SettingsFile);
            url = File.Exists(path) ? ConfigLoader.Load<Settings>(path).ServerUrl : null;
        }
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException($"Endereço do servidor não configurado ({SettingsFile} ou {EnvVar}).");
        // A stable form, so a session saved for this URL matches it again.
        return url.Trim().TrimEnd('/');
    }

    private sealed class Settings
    {
        public string? ServerUrl { get; set; }
    }
}

/// <summary>Carrega e salva configurações em JSON.</summary>
public static class ConfigLoader
{
    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Throws when the file is missing or malformed; callers fall back to defaults.</summary>
    public static T Load<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json)
        ?? throw new InvalidDataException($"{path} está vazio.");

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
    }
}
