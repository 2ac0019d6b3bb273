namespace BelneNia.Core.Windows;

/// <summary>Um programa e o teto de banda (Kbps) que a política de QoS dá a ele.</summary>
public sealed record QosRule(string ExePath, int Kbps);

/// <summary>Políticas de QoS do Windows (NetQos) que limitam programas em segundo plano.</summary>
public static class QosShaper
{
    /// <summary>Prefixo das políticas criadas pelo BelneNia; só elas são removidas.</summary>
    public const string PolicyPrefix = "BelneNia-";

    /// <summary>
    /// Tira as políticas antigas do BelneNia e cria uma por programa. Um programa isento (o jogo,
    /// o próprio BelneNia) fica de fora, comparando pelo caminho ou só pelo nome do executável.
    /// </summary>
    public static string BuildApplyScript(IReadOnlyList<QosRule> rules, IReadOnlyList<string> exempt)
    {
        var skip = new HashSet<string>(exempt.Select(FileName), StringComparer.OrdinalIgnoreCase);
        var lines = new List<string> { BuildClearScript() };
        var n = 0;
        foreach (var r in rules)
        {
            if (skip.Contains(FileName(r.ExePath))) continue;
            lines.Add($"New-NetQosPolicy -Name '{PolicyPrefix}{++n}' -AppPathNameMatchCondition {Quote(r.ExePath)} " +
                      $"-ThrottleRateActionBitsPerSecond {(long)r.Kbps * 1000} -PolicyStore ActiveStore | Out-Null");
        }
        return string.Join(Environment.NewLine, lines);
    }

    public static string BuildClearScript() =>
        $"Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object {{ $_.Name -like '{PolicyPrefix}*' }} | Remove-NetQosPolicy -PolicyStore ActiveStore -Confirm:$false";

    /// <summary>Windows paths use backslashes, which Path.GetFileName off Windows does not split on.</summary>
    private static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
