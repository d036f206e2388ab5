// Stand-in for the text layout behind Unity's Text and TextMeshPro: a fixed-width grid (a character is half the font
// size wide, a line 1.2 font sizes high), wrapping at spaces to the rect width, aligned in the rect. No glyphs drawn.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal struct Glyph { public char ch; public int src, len; public float x, w; public int line; }
    internal struct TextLine { public int first, last; public float width, top; }

    internal static class TextLayout
    {
        internal const float CharWidth = 0.5f, LineHeight = 1.2f;
        static readonly HashSet<string> s_tags = new HashSet<string>
        {
            "b", "i", "u", "s", "size", "color", "material", "quad", "link", "mark", "noparse", "br", "sup", "sub", "font", "alpha",
            "align", "voffset", "space", "indent", "line-height", "cspace", "mspace", "sprite", "style", "lowercase", "uppercase",
            "smallcaps", "nobr", "margin", "pos", "width", "rotate", "gradient", "strikethrough", "page", "allcaps",
        };

        /// <summary>Length of the rich-text tag starting at <paramref name="i"/>, or 0 when none starts there.</summary>
        internal static int TagLength(string s, int i)
        {
            if (s[i] != '<') return 0;
            int j = s.IndexOf('>', i + 1);
            if (j < 0) return 0;
            var body = s.Substring(i + 1, j - i - 1).TrimStart('/');
            if (body.StartsWith("#")) return j - i + 1;
            int end = 0;
            while (end < body.Length && body[end] != '=' && body[end] != ' ') end++;
            return s_tags.Contains(body.Substring(0, end).ToLowerInvariant()) ? j - i + 1 : 0;
        }

        /// <summary>Breaks the glyphs into lines: a newline ends a line; with a wrap width a line breaks after its last space,
        /// or before the character that does not fit. Sets each glyph's line and x from the line start.</summary>
        internal static void Lines(List<Glyph> g, float wrapWidth, List<TextLine> lines)
        {
            lines.Clear();
            int start = 0, lastSpace = -1;
            float x = 0f;
            for (int k = 0; k < g.Count; k++)
            {
                var c = g[k];
                if (wrapWidth > 0f && c.w > 0f && !char.IsWhiteSpace(c.ch) && x + c.w > wrapWidth + 0.01f && k > start)
                {
                    int next = lastSpace >= start ? lastSpace + 1 : k;
                    End(g, start, next - 1, lines);
                    start = next; x = 0f; lastSpace = -1;
                    for (int j = start; j < k; j++) { var q = g[j]; q.x = x; q.line = lines.Count; g[j] = q; x += q.w; }
                }
                c.x = x; c.line = lines.Count; g[k] = c;
                x += c.w;
                if (c.ch == ' ' || c.ch == '\t') lastSpace = k;
                if (c.ch == '\n') { End(g, start, k, lines); start = k + 1; x = 0f; lastSpace = -1; }
            }
            if (start < g.Count) End(g, start, g.Count - 1, lines);
        }

        static void End(List<Glyph> g, int first, int last, List<TextLine> lines)
        {
            float w = 0f;
            for (int i = first; i <= last; i++) if (!char.IsWhiteSpace(g[i].ch)) w = g[i].x + g[i].w;
            lines.Add(new TextLine { first = first, last = last, width = w });
        }

        /// <summary>Moves the lines into the rect: <paramref name="h"/> 0/0.5/1 = left/centre/right, <paramref name="v"/> 0/0.5/1 = top/middle/bottom.</summary>
        internal static void Align(List<Glyph> g, List<TextLine> lines, Rect r, float h, float v, float lineHeight)
        {
            float top = r.yMax - (r.height - lines.Count * lineHeight) * v;
            for (int li = 0; li < lines.Count; li++)
            {
                var l = lines[li];
                l.top = top - li * lineHeight;
                lines[li] = l;
                float dx = r.xMin + (r.width - l.width) * h;
                for (int i = l.first; i <= l.last; i++) { var q = g[i]; q.x += dx; g[i] = q; }
            }
        }

        internal static float Width(List<TextLine> lines)
        {
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, l.width);
            return w;
        }

        /// <summary>Horizontal and vertical alignment factors of a TextAnchor (UpperLeft … LowerRight).</summary>
        internal static Vector2 Factors(TextAnchor a) => new Vector2((int)a % 3 * 0.5f, (int)a / 3 * 0.5f);
    }
}
