/*
 * Holds a newest-first catalog of release notes as immutable records and offers lookups and a
 * plain-text rendering. Latest is simply the first entry. For runs the requested version through
 * Normalize and compares the result for exact string equality with each stored Version. Stored
 * versions are never normalized, so only entries written as major.minor.build can be found. Text
 * flattens one Release into lines, using only the titles and texts of highlights and fixes; icons,
 * pages and plans are left out.
 */
namespace BelneNia.Core.Text;

/// <summary>
/// Catálogo das novidades de cada versão.
///
/// Para registrar uma versão nova, acrescente-a no TOPO de <see cref="All"/> (mais recente primeiro):
/// <see cref="Latest"/> é sempre a primeira da lista.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Position in this list is the only ordering. Several entries share a date, so nothing sorts
    /// them by date; index 0 is what Latest returns. For takes the first match, so if a version
    /// appeared twice, the entry nearer the top would win. Each Version string must already be in
    /// three-part form such as "1.3.2". An entry written as "1.4" would never match, because
    /// Normalize turns a lookup of "1.4" into "1.4.0".
    /// </summary>
    public static readonly IReadOnlyList<Release> All =
    [
        new("1.4.0",
            new DateOnly(2026, 10, 27),
            "Salas pelo seu PC, de graça",
            "Agora dá para criar uma sala com o seu PC como host, estilo Hamachi: grátis em qualquer conta, até 6 pessoas.",
            [
                new Highlight("users", "Sala pelo host",
                    "Em Salas → Criar sala, escolha \"Pelo seu PC\". Os amigos ligam direto no seu PC; o BelneNia abre a porta do roteador sozinho quando dá.",
                    "rooms", "Todos os planos, até 6 pessoas"),
                new Highlight("shield", "Sempre conecta",
                    "Se a internet de alguém não deixar a conexão direta (CGNAT), ele entra pela reserva do BelneNia sem precisar fazer nada.",
                    "rooms")
            ],
            [
                "As salas na rede BelneNia continuam iguais: IP escondido e funcionam sem o dono ligado (Multi App e Squad)."
            ]),
        new("1.3.3",
            new DateOnly(2026, 10, 27),
            "Troque o servidor do jogo sem desconectar",
            "Em Conexões, o jogo principal também muda de servidor na hora, sem derrubar a partida.",
            [
                new Highlight("globe", "Servidor do jogo ao vivo",
                    "Toque no servidor do jogo principal em Conexões e escolha outro: ele passa a sair por lá sem desconectar. O ping do início acompanha o servidor novo.",
                    "apps")
            ],
            [
                "Conexões longas com muitos servidores de jogo ficam mais leves: a busca de rotas não pesa mais com o tempo.",
                "Quando o app ou o serviço falham, o relatório chega até nós mesmo se a internet cair na hora (vai na próxima abertura)."
            ]),
        new("1.3.2",
            new DateOnly(2026, 10, 27),
            "Servidor por app",
            "Em Conexões, cada app pode sair por um servidor diferente: o jogo pelo Brasil e o navegador pelos EUA, por exemplo.",
            [
                new Highlight("globe", "Escolha o servidor de cada app",
                    "No cartão de cada app em Conexões, toque no servidor e escolha outro (com bandeira e ping). Troca na hora, sem desconectar o jogo.",
                    "apps", "Multi App e Squad"),
                new Highlight("pulse", "Ping de cada servidor na tabela",
                    "A tabela de Conexões mostra por qual servidor cada app está saindo e o ping até ele.", "apps")
            ],
            [
                "Se o servidor escolhido para um app não responder, ele continua pelo servidor da conexão e o app avisa."
            ]),
        new("1.3.1",
            new DateOnly(2026, 10, 27),
            "Servidores com bandeira e sempre atualizados",
            "Cada servidor BelneNia aparece com a bandeira do país, e a lista acompanha o painel sem precisar reabrir o app.",
            [
                new Highlight("globe", "Bandeira de cada servidor",
                    "Na escolha do servidor e no card do início, cada região mostra a bandeira do país.", "games"),
                new Highlight("bolt", "Lista em tempo real",
                    "Servidor que cai sai da lista e servidor novo aparece em até 15 segundos, já com o ping medido.", "home")
            ],
            [
                "Servidor que caiu deixa de mostrar o ping antigo e aparece como offline até voltar."
            ]),
        new("1.3.0",
            new DateOnly(2026, 10, 27),
            "Salas: LAN virtual com os amigos",
            "Crie uma sala, mande o código e jogue em LAN com os amigos pela rede do BelneNia, vendo o ping de cada um.",
            [
                new Highlight("users", "Salas (LAN virtual)",
                    "Rede local entre você e seus amigos: modo LAN dos jogos, servidor de Minecraft ou Terraria e IP fixo para cada um na sala.",
                    "rooms", "Entrar: todos os planos · Criar: Multi App e Squad"),
                new Highlight("pulse", "Ping de cada amigo ao vivo",
                    "A lista da sala mostra ping, perda e jitter de cada membro até você, medidos pelo próprio túnel da sala.", "rooms"),
                new Highlight("shield", "Segurança por padrão",
                    "Tudo passa pelo servidor do BelneNia: ninguém vê o seu IP real. O firewall da sala só abre as portas do jogo e nunca as pastas compartilhadas ou a área remota.", "rooms"),
                new Highlight("lock", "Você manda na sala",
                    "Código e senha, aprovar quem entra, trancar, remover, banir e passar a sala para outro amigo.", "rooms"),
                new Highlight("apps", "Junto com a otimização de rota",
                    "A LAN da sala tem adaptador próprio: fica ligada ao mesmo tempo que o jogo otimizado, e uma não derruba a outra.",
                    "apps")
            ],
            [
                "E-mails do site agora saem também pela Gmail API, Resend ou Brevo (funciona em servidores que bloqueiam SMTP).",
                "Painel: novas telas de salas e de uso do plano por pessoa (PCs, apps e salas)."
            ]),
        new("1.2.0",
            new DateOnly(2026, 10, 26),
            "Início, Conexões e Multi App",
            "Tela inicial nova com novidades e atalhos, e o plano Multi App: jogo, Discord e navegador pela rota otimizada ao mesmo tempo.",
            [
                new Highlight("home", "Tela Início",
                    "Carrossel com novidades e jogos, conexão rápida, saúde da rede e seus jogos recentes.", "home"),
                new Highlight("apps", "Multi App e tela Conexões",
                    "Ligue o jogo, o Discord e o navegador juntos, cada um com o tráfego e o servidor que está usando.",
                    "apps", "Multi App e Squad"),
                new Highlight("bolt", "Servidores sempre atualizados",
                    "A lista de servidores se atualiza sozinha quando um servidor cai ou volta, sem reabrir o app.", "games")
            ],
            [
                "Pagamento com cartão pela Stripe, além do Mercado Pago (Pix e cartão)."
            ])
    ];

    /// <summary>A versão com esse número exato, ou null se ela não tem página de novidades.</summary>
    public static Release? For(string? version)
    {
        // Null returns null without calling Normalize. Otherwise the input is normalized inside
        // the lambda, once per entry checked, and compared exactly with the stored string. For
        // example, "1.2" becomes "1.2.0" and matches the 1.2.0 entry. "1.3.3" matches directly.
        // "9.9" becomes "9.9.0" and finds nothing, so it yields null.
        return version == null ? null : All.FirstOrDefault(r => Normalize(version) == r.Version);
    }

    /// <summary>A mais recente do catálogo (topo da lista).</summary>
    public static Release Latest => All[0];

    /// <summary>
    /// Version is the key that For matches, so it has to look like Normalize output. Highlights and
    /// Fixes are read only by Text. Fixes may be empty, in which case Text adds no fix lines.
    /// </summary>
    public sealed record Release(
        string Version,
        DateOnly Date,
        string Title,
        string Summary,
        IReadOnlyList<Highlight> Highlights,
        IReadOnlyList<string> Fixes);

    /// <param name="Page">A tela onde o recurso aparece, ou null quando a novidade não é de um lugar só.</param>
    /// <param name="Plan">O nome do plano que libera o recurso, ou null quando vale para todos.</param>
    public sealed record Highlight(string Icon, string Title, string Text, string? Page = null, string? Plan = null);

    /// <summary>"1.2" e "1.2.0" viram "1.2.0"; o que não é número de versão volta sem espaços nas pontas.</summary>
    public static string Normalize(string version)
    {
        return Version.TryParse(version, out var parsed)
            ? $"{parsed.Major}.{parsed.Minor}.{Math.Max(0, parsed.Build)}"
            : version.Trim();
    }

    /// <summary>
    /// O texto puro da versão: título na primeira linha e cada novidade e correção numa linha com "• ".
    /// </summary>
    public static string Text(Release r)
    {
        // Highlight lines follow the title with no blank line between them, then each fix gets its
        // own bullet line. The "\n" before the fix block is added only when Fixes is non-empty, so
        // a release without fixes ends on its last highlight with no trailing newline. For
        // example, Title "T", one highlight "A"/"x" and one fix "f" give "T\n• A: x\n• f". With no
        // fixes, the same release gives "T\n• A: x".
        return r.Title + "\n"
            + string.Join("\n", r.Highlights.Select(h => "• " + h.Title + ": " + h.Text))
            + (r.Fixes.Count > 0 ? "\n" + string.Join("\n", r.Fixes.Select(f => "• " + f)) : "");
    }
}
