using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BelneNia.Core.Config;

namespace BelneNia.Desktop.Infrastructure;

public static class AppInfo
{
    /// <summary>
    /// Only three parts are shown. An undefined build number (-1) is clamped to 0, so 2.3 becomes
    /// "2.3.0".
    /// </summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}"
        : "1.0.0";
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BelneNia");
    /// Caminho real do executável (não assume o nome do projeto).
    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "BelneNia.exe");
}

public sealed class AppPrefs
{
    public bool StartWithWindows { get; set; }
    public bool TrayHintShown { get; set; }
    public bool Multipath { get; set; }
    /// <summary>Painel flutuante in-game ligado nas configurações.</summary>
    public bool OverlayEnabled { get; set; }
    public bool OnboardingDone { get; set; }
    public string? WhatsNewSeen { get; set; }
    public long LastSeenAnnouncementId { get; set; }
    /// <summary>Servidor personalizado selecionado para o próximo
    /// conectar. Null = auto.</summary>
    public string? ActiveCustomServerId { get; set; }
    public bool BoostOnConnect { get; set; }
    /// <summary>
    /// Defaults to true, so a fresh or unreadable prefs file keeps the app in the tray.
    /// </summary>
    public bool MinimizeToTray { get; set; } = true;
    public string Language { get; set; } = "pt-BR";

    /// <summary>Modo do multi-internet (failover/balance/aggregate/advanced).</summary>
    public string MultiNetMode { get; set; } = "failover";
    /// <summary>IPs-fonte das interfaces usadas pelo multi-internet.</summary>
    public List<string> MultiNetIps { get; set; } = new();
    /// <summary>Teto (kbps) do limitador de tráfego.</summary>
    public int QosThrottleKbps { get; set; } = 1000;

    /// <summary>Servidor de jogo escolhido por jogo:
    /// gameId → id do MatchServer. Ausente = auto.</summary>
    public Dictionary<int, int> GameServers { get; set; } = new();

    /// <summary>Conexão por app: cada app tem seu estado de conexão e região.</summary>
    public List<ConnAppPref> ConnectionApps { get; set; } = new();

    /// <summary>Ids de jogos usados recentemente.</summary>
    public List<int> RecentGames { get; set; } = new();

    private static string FilePath => Path.Combine(AppInfo.DataDir, "prefs.json");

    /// Disparado quando uma preferência sincronizável muda (via SaveSynced).
    /// Flags locais (TrayHintShown, Onboarding) usam Save() puro.
    public event Action? SyncedChanged;

    /// <summary>
    /// The dirty flag is set before Save so it is persisted with the file, and listeners are
    /// notified only afterwards.
    /// </summary>
    public void SaveSynced()
    {
        CloudDirty = true;
        Save();
        SyncedChanged?.Invoke();
    }

    public static AppPrefs Load()
    {
        // Any exception while loading yields default preferences instead of an error.
        try { return ConfigLoader.Load<AppPrefs>(FilePath); }
        catch { return new AppPrefs(); }
    }

    public void Save()
    {
        try { ConfigLoader.Save(FilePath, this); }
        catch { /* preferência que não salvou não derruba o app; reabre do default */ }
    }

    /// <summary>Há mudanças sincronizáveis ainda não enviadas.</summary>
    public bool CloudDirty { get; set; }
    /// <summary>Versão das prefs conhecida do servidor.</summary>
    public DateTimeOffset? CloudUpdatedAt { get; set; }
}

/// <summary>Estado de conexão de um app.</summary>
public sealed class ConnAppPref
{
    public int GameId { get; set; }
    public bool Enabled { get; set; }
    public bool Auto { get; set; }
    public int? RegionId { get; set; }
}

public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// Iniciar com o Windows sobe em Systray (--tray). Aspas no caminho: Program
    /// Files tem espaço.
    public static void Apply(bool enabled)
    {
        try
        {
            // Opens the per-user Run key for writing and creates it if absent. Adding and removing
            // both use the value name "BelneNia".
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                          ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) k.SetValue("BelneNia", "\"" + AppInfo.ExePath + "\" --tray");
            else k.DeleteValue("BelneNia", throwOnMissingValue: false);
        }
        catch { /* sem registro não inicializa sozinho; o resto do app segue */ }
    }
}
