// Stand-in for TextMeshPro (TMPro) and TextCore's enums: font assets are named holders; text is laid out on the
// fixed-width grid of TextLayout (rich-text tags stripped, <link> ranges kept) into textInfo, in the RectTransform's
// local space, so characters, lines and links can be found under a point. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4169, RASTER = 4165, SDF = 4134, SDFAA_HINTED = 4105, SDFAA = 4101, COLOR_HINTED = 69673, COLOR = 69637 }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public abstract class TMP_Asset : ScriptableObject { }

    /// <summary>A font asset by name; no atlas.</summary>
    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
            => font == null ? null : new TMP_FontAsset { name = font.name + " SDF" };

        /// <summary>An asset for an installed font family, found among the system font files by name; null when none.</summary>
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            string want = (familyName ?? "").Replace(" ", "").ToLowerInvariant(), style = (styleName ?? "").Replace(" ", "").ToLowerInvariant();
            if (want.Length == 0) return null;
            foreach (var dir in FontDirs())
            {
                if (!Directory.Exists(dir)) continue;
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories); } catch (Exception) { continue; }
                foreach (var f in files)
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                    // Faces are matched by file name alone, with spaces, hyphens and underscores
                    // dropped and case ignored: family "My Font" with style "Bold" matches
                    // MyFont-Bold.ttf, and style "Regular" also matches MyFont.ttf. TMP instead
                    // looks up installed faces through its font engine by their family and style
                    // names.
                    var stem = Path.GetFileNameWithoutExtension(f).Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
                    if (!stem.StartsWith(want)) continue;
                    var rest = stem.Substring(want.Length);
                    if (rest == style || (style == "regular" && rest.Length == 0))
                        return new TMP_FontAsset { name = familyName + " " + styleName };
                }
            }
            return null;
        }

        /// <summary>An asset for a font file; null when the file cannot be read.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            // Any readable file passes, font or not, and faceIndex is not checked, whereas TMP
            // loads the face through its font engine and returns null when that fails.
            try { using (File.OpenRead(fontFilePath)) { } } catch (Exception) { return null; }
            return new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath) };
        }

        static IEnumerable<string> FontDirs()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            yield return Path.Combine(home, ".fonts");
            yield return Path.Combine(home, ".local/share/fonts");
            yield return "/System/Library/Fonts";
            yield return "/Library/Fonts";
        }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset s_default;
        /// <summary>
        /// Never null here, and only a bare named asset, while TMP returns the default font asset
        /// held by its settings asset, which can be null when none is assigned.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => s_default ?? (s_default = new TMP_FontAsset { name = "LiberationSans SDF" });
        public static List<TMP_Asset> emojiFallbackTextAssets { get; set; } = new List<TMP_Asset>();
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, stringLength, lineNumber;
        public float origin, xAdvance;
        public Vector3 bottomLeft, topRight;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex, lastCharacterIndex;
        public float ascender, descender;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex, linkTextLength;
        internal string m_id;
        public string GetLinkID() => m_id ?? "";
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount, linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        readonly TMP_TextInfo m_info = new TMP_TextInfo();
        readonly List<Glyph> m_g = new List<Glyph>();
        readonly List<TextLine> m_l = new List<TextLine>();
        string m_built;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        /// <summary>
        /// Stored only: the layout never reads it, so text is not truncated, cut with an ellipsis
        /// or paged as TMP would do.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>The layout of the current text in the current rect; rebuilt when either changed.</summary>
        public TMP_TextInfo textInfo { get { Build(false); return m_info; } }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => Build(true);

        bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;

        /// <summary>Turns the source text into glyphs (tags stripped, escapes parsed) and collects the links; returns them by glyph range.</summary>
        List<(string id, int first, int count)> Parse()
        {
            m_g.Clear();
            var links = new List<(string, int, int)>();
            string s = m_text, id = null;
            int linkStart = 0;
            bool noparse = false;
            float cw = fontSize * TextLayout.CharWidth;
            for (int i = 0; i < s.Length;)
            {
                if (richText && s[i] == '<')
                {
                    if (noparse)
                    {
                        if (string.CompareOrdinal(s, i, "</noparse>", 0, 10) == 0) { noparse = false; i += 10; continue; }
                    }
                    else
                    {
                        int n = TextLayout.TagLength(s, i);
                        if (n > 0)
                        {
                            var tag = s.Substring(i + 1, n - 2);
                            var low = tag.ToLowerInvariant();
                            if (low == "noparse") noparse = true;
                            else if (low.StartsWith("link=")) { id = tag.Substring(5).Trim('"', '\''); linkStart = m_g.Count; }
                            else if (low == "/link" && id != null) { links.Add((id, linkStart, m_g.Count - linkStart)); id = null; }
                            else if (low == "br") m_g.Add(new Glyph { ch = '\n', src = i, len = n });
                            // Every other tag is skipped without effect, so bold, size, spacing
                            // and sprite tags change no width and add no character, while in TMP
                            // they style the text and a sprite tag becomes a character of its own.
                            i += n;
                            continue;
                        }
                    }
                }
                if (parseCtrlCharacters && s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == 'n' || s[i + 1] == 't'))
                {
                    char c2 = s[i + 1] == 'n' ? '\n' : '\t';
                    m_g.Add(new Glyph { ch = c2, src = i, len = 2, w = c2 == '\n' ? 0f : cw });
                    i += 2;
                    continue;
                }
                m_g.Add(new Glyph { ch = s[i], src = i, len = 1, w = s[i] == '\n' ? 0f : cw });
                i++;
            }
            if (id != null) links.Add((id, linkStart, m_g.Count - linkStart));
            return links;
        }

        List<(string id, int first, int count)> Layout(Rect r, bool wrap)
        {
            var links = Parse();
            TextLayout.Lines(m_g, wrap ? r.width : 0f, m_l);
            int a = (int)alignment;
            float h = (a & 2) != 0 ? 0.5f : (a & 4) != 0 ? 1f : 0f, v = (a & 512) != 0 ? 0.5f : (a & 1024) != 0 ? 1f : 0f;
            TextLayout.Align(m_g, m_l, r, h, v, fontSize * TextLayout.LineHeight);
            return links;
        }

        void Build(bool force)
        {
            var r = rectTransform.rect;
            string key = $"{m_text}\u0001{r.x},{r.y},{r.width},{r.height},{fontSize},{alignment},{richText},{parseCtrlCharacters},{textWrappingMode}";
            if (!force && key == m_built) return;
            m_built = key;
            var links = Layout(r, Wraps);
            float lh = fontSize * TextLayout.LineHeight;
            var info = m_info;
            info.characterCount = m_g.Count;
            info.characterInfo = new TMP_CharacterInfo[m_g.Count];
            info.lineCount = m_l.Count;
            info.lineInfo = new TMP_LineInfo[m_l.Count];
            for (int li = 0; li < m_l.Count; li++)
            {
                var l = m_l[li];
                info.lineInfo[li] = new TMP_LineInfo
                {
                    firstCharacterIndex = l.first, lastCharacterIndex = l.last, ascender = l.top, descender = l.top - lh,
                };
            }
            for (int i = 0; i < m_g.Count; i++)
            {
                var g = m_g[i];
                var line = info.lineInfo[g.line];
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = g.ch, index = g.src, stringLength = g.len, lineNumber = g.line,
                    origin = g.x, xAdvance = g.x + g.w,
                    bottomLeft = new Vector3(g.x, line.descender, 0f), topRight = new Vector3(g.x + g.w, line.ascender, 0f),
                };
            }
            info.linkCount = links.Count;
            info.linkInfo = new TMP_LinkInfo[links.Count];
            for (int k = 0; k < links.Count; k++)
            {
                var (id, first, count) = links[k];
                info.linkInfo[k] = new TMP_LinkInfo { m_id = id, linkTextfirstCharacterIndex = first, linkTextLength = count };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link whose characters (a line high) hold the screen point, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out var p)) return -1;
            var info = text.textInfo;
            for (int k = 0; k < info.linkCount; k++)
            {
                var link = info.linkInfo[k];
                for (int i = link.linkTextfirstCharacterIndex; i < link.linkTextfirstCharacterIndex + link.linkTextLength; i++)
                {
                    var c = info.characterInfo[i];
                    if (p.x >= c.bottomLeft.x && p.x <= c.topRight.x && p.y >= c.bottomLeft.y && p.y <= c.topRight.y) return k;
                }
            }
            return -1;
        }
    }
}
