/*
 * Holds the interface texts for each supported language in a fixed table and returns them by key.
 * Language picks the table and falls back to pt-BR for unknown codes. T looks a key up in that
 * table, then in pt-BR, then returns the key itself, and it formats placeholders only when
 * arguments are given.
 */
using System.Globalization;

namespace BelneNia.Core.I18n;

/// <summary>Textos da interface por idioma. Chave sem tradução cai no português; chave desconhecida
/// volta como a própria chave.</summary>
public static class Loc
{
    /// <summary>
    /// Must be a key of Texts, because both the setter's fallback and T's second lookup index the
    /// table with it directly.
    /// </summary>
    private const string Default = "pt-BR";

    /// <summary>
    /// Each language maps the same keys; a key missing from "en" would still show in Portuguese
    /// through T's fallback. Language codes and text keys are compared ordinally and
    /// case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["pt-BR"] = new()
        {
            ["nav.games"] = "Jogos",
            ["nav.tools"] = "Ferramentas",
            ["nav.boost"] = "Melhorar conexão",
            ["servers.probe"] = "Medir ping",
            ["games.request"] = "Solicitar jogo",
            ["games.search"] = "Buscar jogo…",
            ["games.custom"] = "Servidor personalizado",
            ["games.custom.add"] = "Adicionar servidor",
            ["account"] = "Minha conta",
            ["logout"] = "Sair",
            ["hello"] = "Olá, {0}!",
            ["inbox"] = "Notificações",
            ["daily.gg"] = "Dica do dia",
            ["settings.autostart"] = "Iniciar com o Windows",
            ["settings.tray"] = "Fechar minimiza para a bandeja",
            ["settings.overlay"] = "Painel no jogo (Ctrl+Shift+I)",
            ["onboarding.1"] = "Escolha seu jogo na biblioteca: o BelneNia mede o ping e escolhe o melhor servidor.",
            ["onboarding.2"] = "Clique em CONECTAR. Só o tráfego do jogo passa pela rota do BelneNia.",
            ["onboarding.3"] = "Em Ferramentas e Melhorar conexão você testa sua rede e ajusta o PC para jogar.",
            ["tools.analyzer"] = "Network Analyzer",
            ["tools.scan"] = "Analisar minha rede",
            ["tools.mtr"] = "MTR: rota até o destino",
            ["tools.speed"] = "Teste de velocidade",
            ["tools.dns"] = "DNS mais rápido",
            ["tools.shaper"] = "Limitador de tráfego",
            ["tools.multinet"] = "Multi-Internet",
            ["boost.title"] = "PC Boost",
            ["boost.apply"] = "Aplicar boost",
            ["boost.ram"] = "Liberar RAM",
            ["boost.undo"] = "Desfazer",
        },
        ["en"] = new()
        {
            ["nav.games"] = "Games",
            ["nav.tools"] = "Tools",
            ["nav.boost"] = "Improve connection",
            ["servers.probe"] = "Measure ping",
            ["games.request"] = "Request a game",
            ["games.search"] = "Search games…",
            ["games.custom"] = "Custom server",
            ["games.custom.add"] = "Add server",
            ["account"] = "My account",
            ["logout"] = "Log out",
            ["hello"] = "Hi, {0}!",
            ["inbox"] = "Notifications",
            ["daily.gg"] = "Tip of the day",
            ["settings.autostart"] = "Start with Windows",
            ["settings.tray"] = "Closing minimizes to the tray",
            ["settings.overlay"] = "In-game panel (Ctrl+Shift+I)",
            ["onboarding.1"] = "Pick your game in the library: BelneNia measures the ping and picks the best server.",
            ["onboarding.2"] = "Click CONNECT. Only the game's traffic goes through the BelneNia route.",
            ["onboarding.3"] = "Tools and Improve connection test your network and tune your PC for gaming.",
            ["tools.analyzer"] = "Network Analyzer",
            ["tools.scan"] = "Analyze my network",
            ["tools.mtr"] = "MTR: route to the target",
            ["tools.speed"] = "Speed test",
            ["tools.dns"] = "Fastest DNS",
            ["tools.shaper"] = "Traffic shaper",
            ["tools.multinet"] = "Multi-Internet",
            ["boost.title"] = "PC Boost",
            ["boost.apply"] = "Apply boost",
            ["boost.ram"] = "Free RAM",
            ["boost.undo"] = "Undo",
        },
    };

    /// <summary>Idiomas oferecidos nas configurações: código e nome.</summary>
    public static IReadOnlyList<(string Code, string Label)> Languages { get; } =
        [("pt-BR", "Português (Brasil)"), ("en", "English")];

    /// <summary>
    /// Always a key of Texts, because it starts at Default and the setter stores only known codes,
    /// so T's direct indexing cannot throw.
    /// </summary>
    private static string _language = Default;

    /// <summary>Idioma atual; um código desconhecido fica no português.</summary>
    public static string Language
    {
        get => _language;
        // Codes are matched exactly: "en" selects English, while "EN", "en-US" or null leave
        // pt-BR. Languages lists the same two codes as Texts, so any choice taken from it sticks.
        set => _language = value is not null && Texts.ContainsKey(value) ? value : Default;
    }

    public static string T(string key, params object[] args)
    {
        // With Language "en", T("nav.games") gives "Games"; T("no.such.key") finds nothing in
        // either table and returns "no.such.key".
        var text = Texts[_language].TryGetValue(key, out var t) ? t
            : Texts[Default].TryGetValue(key, out var d) ? d : key;
        // Without arguments the text is returned as it is, so braces stay literal. With arguments,
        // T("hello", 3) in English gives "Hi, 3!". Numbers are formatted with the thread's current
        // culture, not with Language.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
