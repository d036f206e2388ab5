using System.Text;

namespace Ixmero
{
    /// <summary>
    /// UI strings. They are written in Russian, the source language, and no translation table
    /// exists in the program, so T gives its key. Latin gives the Latin spelling of a Russian name.
    /// </summary>
    public static class Loc
    {
        public static string T(string key) => key;

        static readonly string[] Lat = {
            "a", "b", "v", "g", "d", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
            "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya" };

        /// <summary>Cyrillic letters become Latin ones (а..я, ё); everything else is kept.</summary>
        public static string Latin(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length + 4);
            foreach (char c in s)
            {
                char low = char.ToLowerInvariant(c);
                string l = low == 'ё' ? "yo" : low >= 'а' && low <= 'я' ? Lat[low - 'а'] : null;
                if (l == null) { sb.Append(c); continue; }
                if (c != low && l.Length > 0) l = char.ToUpperInvariant(l[0]) + l.Substring(1);
                sb.Append(l);
            }
            return sb.ToString();
        }
    }
}
