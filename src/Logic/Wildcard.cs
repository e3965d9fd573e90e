/*
 * Matches text against a pattern in one scan, ignoring case, where ? stands for any one character
 * and * for any run; a mismatch backtracks to the last star.
 */
namespace ValheimLocationRestorer.Logic
{
    /// <summary>Comparação de nomes de prefab com * e ? sem expressões regulares.</summary>
    public static class Wildcard
    {
        public static bool Match(string text, string pattern)
        {
            if (text == null || pattern == null) return false;

            int t = 0, p = 0;
            int starP = -1, starT = 0;

            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?' || char.ToLowerInvariant(pattern[p]) == char.ToLowerInvariant(text[t])))
                {
                    t++; p++;
                    continue;
                }

                if (p < pattern.Length && pattern[p] == '*') { starP = p++; starT = t; continue; }
                // After a mismatch, the last star absorbs one more character and matching resumes
                // after it. For "a*c" on "abbc", the star retries at each b until c matches.
                if (starP >= 0) { p = starP + 1; t = ++starT; continue; }
                return false;
            }

            while (p < pattern.Length && pattern[p] == '*') p++;
            return p == pattern.Length;
        }
    }
}
