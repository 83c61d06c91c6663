/*
 * Matches the whole text against a pattern where * takes any run of characters and ? takes exactly
 * one, after lowercasing both with the invariant culture.
 */
namespace MeldeRen.Core.Config;

/// <summary>Comodines <c>*</c> y <c>?</c> sobre todo el texto, sin distinguir mayúsculas.</summary>
public static class Glob
{
    public static bool IsMatch(string pattern, string text)
    {
        pattern = pattern.ToLowerInvariant();
        text = text.ToLowerInvariant();
        // star holds the last * seen and mark the text position it was tried from; on a mismatch
        // the star absorbs one more character, e.g. a*c on abbc retries at b, then at bb.
        int p = 0, t = 0, star = -1, mark = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t])) { p++; t++; }
            else if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = t; }
            else if (star >= 0) { p = star + 1; t = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        // Trailing stars match nothing, so only an exhausted pattern is a match.
        return p == pattern.Length;
    }
}
