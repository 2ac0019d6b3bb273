namespace BelneNia.Core.Diagnostics;

/// <summary>As últimas linhas de log, em memória; a cauda vai junto com o relatório de falha.</summary>
public static class LogRing
{
    private const int Capacity = 200;
    private static readonly Queue<string> Lines = new();

    public static void Add(string line)
    {
        lock (Lines)
        {
            Lines.Enqueue(line);
            while (Lines.Count > Capacity) Lines.Dequeue();
        }
    }

    public static string Tail()
    {
        lock (Lines) return string.Join(Environment.NewLine, Lines);
    }
}
