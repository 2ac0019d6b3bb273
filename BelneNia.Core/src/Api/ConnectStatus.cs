namespace BelneNia.Core.Api;

/// <summary>Status do engine.</summary>
public static class ConnectStatus
{
    public const string Ready = "ready";
    public const string Starting = "starting";
}

/// <summary>Modo do caminho de dados.</summary>
public static class PathMode
{
    /// <summary>
    /// The values differ from the member names: Direct is "direto" and TwoHop contains a space.
    /// </summary>
    public const string Direct = "direto";
    public const string TwoHop = "2 saltos";

    /// <summary>Caminhos redundantes.</summary>
    public const string Multipath = "multipath";
}
