// Stand-in for Unity's Font, Sprite, TextGenerator and text enums, and GUIUtility's clipboard: plain holders; the
// generator lays text out on the fixed-width grid of TextLayout, in pixels (units × scaleFactor), relative to the pivot.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    /// <summary>A font by name only; there are no glyphs.</summary>
    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped and there is no pivot property, unlike Unity's Sprite,
        /// which keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public TextAnchor textAnchor;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }
    public struct UILineInfo { public int startCharIdx; public int height; public float topY; }

    /// <summary>Every character of the string is laid out (rich-text tags as zero-width ones), so indices are string indices.</summary>
    public sealed class TextGenerator
    {
        readonly List<UICharInfo> m_chars = new List<UICharInfo>();
        readonly List<UILineInfo> m_lines = new List<UILineInfo>();
        readonly List<Glyph> m_g = new List<Glyph>();
        readonly List<TextLine> m_l = new List<TextLine>();

        public IList<UICharInfo> characters => m_chars;
        public IList<UILineInfo> lines => m_lines;
        public int characterCountVisible { get; private set; }
        public int lineCount => m_lines.Count;

        public bool Populate(string str, TextGenerationSettings settings)
        {
            var ext = settings.generationExtents;
            var r = new Rect(-settings.pivot.x * ext.x, -settings.pivot.y * ext.y, ext.x, ext.y);
            float lh = Layout(str ?? "", settings, r, m_g, m_l);
            float s = settings.scaleFactor <= 0f ? 1f : settings.scaleFactor;
            m_chars.Clear(); m_lines.Clear();
            characterCountVisible = m_g.Count;
            foreach (var l in m_l)
            {
                if (settings.verticalOverflow == VerticalWrapMode.Truncate && l.top - lh < r.yMin - 0.01f && m_lines.Count > 0)
                {
                    characterCountVisible = l.first;
                    break;
                }
                m_lines.Add(new UILineInfo { startCharIdx = l.first, height = Mathf.RoundToInt(lh * s), topY = l.top * s });
            }
            foreach (var g in m_g)
            {
                var top = g.line < m_l.Count ? m_l[g.line].top : r.yMax;
                m_chars.Add(new UICharInfo { cursorPos = new Vector2(g.x * s, top * s), charWidth = g.w * s });
            }
            return true;
        }

        /// <summary>Lays the string out in rect <paramref name="r"/> (units); returns the line height.</summary>
        internal static float Layout(string str, TextGenerationSettings st, Rect r, List<Glyph> g, List<TextLine> lines)
        {
            g.Clear();
            float cw = st.fontSize * TextLayout.CharWidth;
            for (int i = 0; i < str.Length; i++)
            {
                int tag = st.richText ? TextLayout.TagLength(str, i) : 0;
                for (int k = 0; k < (tag > 0 ? tag : 1); k++)
                    g.Add(new Glyph { ch = str[i + k], src = i + k, len = 1, w = tag > 0 || str[i + k] == '\n' ? 0f : cw });
                if (tag > 0) i += tag - 1;
            }
            TextLayout.Lines(g, st.horizontalOverflow == HorizontalWrapMode.Wrap ? r.width : 0f, lines);
            float lh = st.fontSize * TextLayout.LineHeight * (st.lineSpacing == 0f ? 1f : st.lineSpacing);
            var f = TextLayout.Factors(st.textAnchor);
            TextLayout.Align(g, lines, r, f.x, f.y, lh);
            return lh;
        }
    }

    /// <summary>The system clipboard of the stand-in: kept in memory.</summary>
    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
