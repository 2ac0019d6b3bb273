namespace BelneNia.Core.Text;

/// <summary>
/// Deriva o código de país de uma região do BelneNia (<c>br-sp</c>, <c>gb-lon1</c>, <c>pl-waw1</c>). Usa o trecho
/// antes do primeiro separador quando ele tem exatamente duas letras, em minúsculas. <c>uk</c> vira <c>gb</c>.
/// </summary>
public static class RegionCountry
{
    /// <summary>O código de país de <paramref name="code"/>, ou null quando o trecho inicial não tem duas letras.</summary>
    public static string? Of(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        // Trim before searching: with a leading space, IndexOfAny would return 0, the part would
        // be empty and " br-sp" would give null instead of br.
        var texto = code.Trim();
        // Any of these ends the country part, so "pl_waw1", "gb.lon1" and "br sp" all work; with
        // none, the whole text must be the two letters.
        var separador = texto.IndexOfAny(['-', '_', ' ', '/', '.']);
        var parte = separador < 0 ? texto : texto[..separador];

        // O trecho inteiro tem de ter duas letras: "br-sp" dá br; "ptn1" e "c1" não têm país.
        if (parte.Length != 2 || !char.IsLetter(parte[0]) || !char.IsLetter(parte[1]))
            return null;

        var pais = parte.ToLowerInvariant();
        return pais == "uk" ? "gb" : pais; // o Reino Unido é gb em ISO e em qualquer bandeira
    }
}
