using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Download;

/// <summary>Listas de enlaces para descargar por lotes.</summary>
public static class BatchPattern
{
    /// <summary>Los enlaces http/https del texto, uno por renglón, sin repetidos.</summary>
    public static IReadOnlyList<Uri> ParseUrlList(string text)
    {
        var seen = new HashSet<string>();
        var list = new List<Uri>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && seen.Add(uri.AbsoluteUri))
                list.Add(uri);
        }
        return list;
    }

    /// <summary>El «*» del patrón toma cada número de <paramref name="from"/> a <paramref name="to"/>,
    /// con ceros a la izquierda hasta <paramref name="width"/> cifras.</summary>
    public static IEnumerable<string> ExpandNumbers(string pattern, int from, int to, int width)
    {
        CheckPattern(pattern);
        if (from < 0 || to < from) throw new ArgumentException(Tr.T("«Hasta» tiene que ser mayor o igual que «Desde»."));
        if (width < 0 || width > 10) throw new ArgumentException(Tr.T("Las cifras van de 0 a 10."));
        return Enumerable.Range(from, to - from + 1)
            .Select(n => pattern.Replace("*", n.ToString().PadLeft(width, '0')));
    }

    /// <summary>El «*» del patrón toma cada letra de <paramref name="from"/> a <paramref name="to"/>.</summary>
    public static IEnumerable<string> ExpandLetters(string pattern, char from, char to)
    {
        CheckPattern(pattern);
        if (!char.IsLetter(from) || !char.IsLetter(to) || char.IsUpper(from) != char.IsUpper(to) || to < from)
            throw new ArgumentException(Tr.T("«Desde» y «Hasta» tienen que ser letras en orden, como a y z."));
        return Enumerable.Range(from, to - from + 1).Select(c => pattern.Replace("*", ((char)c).ToString()));
    }

    static void CheckPattern(string pattern)
    {
        if (!pattern.Contains('*'))
            throw new ArgumentException(Tr.T("El patrón necesita un «*» donde va el número o la letra."));
    }
}
