namespace BelneNia.Core.Windows;

/// <summary>Políticas de QoS do Windows (NetQos) que limitam programas em segundo plano.</summary>
public static class QosShaper
{
    /// <summary>Prefixo das políticas criadas pelo BelneNia; só elas são removidas.</summary>
    public const string PolicyPrefix = "BelneNia-";

    public static string BuildClearScript() =>
        $"Get-NetQosPolicy -PolicyStore ActiveStore | Where-Object {{ $_.Name -like '{PolicyPrefix}*' }} | Remove-NetQosPolicy -PolicyStore ActiveStore -Confirm:$false";
}
