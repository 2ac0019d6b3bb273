namespace BelneNia.Core.Config;

/// <summary>Jogo/app que o túnel roteia: processos, faixas de IP e o link extra, se houver.</summary>
public sealed class GameProfile
{
    /// <summary>Slug do catálogo.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int GameId { get; set; }
    public List<string> Processes { get; set; } = new();
    public List<string> IpRanges { get; set; } = new();
    /// <summary>Navegadores/aplicativos: o tráfego web também passa pelo túnel.</summary>
    public bool RouteWeb { get; set; }
    /// <summary>Link de relay extra ("r{regionId}"); null = túnel principal.</summary>
    public string? LinkId { get; set; }
}
