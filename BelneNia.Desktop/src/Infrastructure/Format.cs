/*
 * Turns numbers and account data into short display text: bytes scaled to B/KB/MB/GB, elapsed time
 * as clock text, and a one-line plan summary.
 */
using System;
using BelneNia.Core.Api;

namespace BelneNia.Desktop.Infrastructure;

public static class Format
{
    public static string Bytes(long b)
        => b < 1024 ? $"{b} B"
         : b < 1024 * 1024 ? $"{b / 1024.0:0.#} KB"
         : b < 1024L * 1024 * 1024 ? $"{b / 1024.0 / 1024:0.#} MB"
         : $"{b / 1024.0 / 1024 / 1024:0.##} GB";

    public static string Elapsed(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes:00}:{t.Seconds:00}";

    /// <summary>Conta em uma linha: plano, dias de sobra e vencimento.</summary>
    public static string PlanLine(AccountDto a)
    {
        if (a.PlanName == null)
            return "Sem plano";
        if (a.PlanExpiresAt is not { } exp)
            return a.PlanName;
        var left = exp - DateTimeOffset.UtcNow;
        // Rounding up counts any partial day. For example, 1.2 days left gives 2, and 0.3 gives 1
        // ("vence amanhã"). At or past expiry the result is 0 or less ("vencido").
        var days = (int)Math.Ceiling(left.TotalDays);
        return days > 0
            ? days == 1 ? $"{a.PlanName} · vence amanhã" : $"{a.PlanName} · {days} dias"
            : $"{a.PlanName} · vencido";
    }
}
