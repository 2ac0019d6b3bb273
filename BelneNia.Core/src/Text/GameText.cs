using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneNia.Core.Text;

public static class GameText
{
    // Palavras que estragam a sigla — "of" de "United States of America" viraria o meio
    // da sigla em vez de "USA".
    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
        { "of", "the", "a", "an", "and", "de", "da", "do", "dos", "das", "e", "o" };

    /// <summary>
    /// Sigla do nome: a 1ª letra de cada palavra, até duas ("São Paulo" → "SP",
    /// "us-east-atlanta" → "UE"). Letras e números contam; o resto é separador.
    /// </summary>
    public static string Initials(string name)
    {
        // Separa pelos separadores (-, espaço, parêntese) antes de filtrar os caracteres;
        // filtrar antes fundiria "expanded-9002" numa palavra só.
        var words = name.Split(new[] { ' ', '-', '(', ')', ':', '.' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0)
            .ToList();

        // If every word is a skip word, the originals are kept, so "The" gives "TH".
        var trimmed = words.Where(w => !Skip.Contains(w)).ToList();
        if (trimmed.Count > 0) words = trimmed;

        return words.Count switch
        {
            0 => "?",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => $"{words[0][0]}{words[1][0]}".ToUpperInvariant()
        };
    }
}
