using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace Ixmero
{
    // Что именно умеет чат — и шрифт, и разбор текста на зашедшую разметку.
    public static class ChatText
    {
        /// <summary>
        /// Built once and then cached; Font() rebuilds only while this is still null.
        /// </summary>
        private static TMP_FontAsset _font;

        // `<` экранируется тегом noparse — иначе парсер съедает "а < б", думая что это тег
        static readonly Regex Head = new Regex(@"^[ \t]*#{1,6}[ \t]+(.+)$", RegexOptions.Multiline);
        static readonly Regex Bullet = new Regex(@"^([ \t]*)[-*+•][ \t]+", RegexOptions.Multiline);
        /// <summary>
        /// Needs a non-space right inside both markers, so "** x **" stays literal. '.' never
        /// matches a newline, so bold never spans lines.
        /// </summary>
        static readonly Regex Bold = new Regex(@"\*\*(\S(?:.*?\S)?)\*\*");
        /// <summary>
        /// The lookarounds and the starless ends reject a star next to a word character or another
        /// star, so a*b*c, "** x **" and the ends of **bold** are left alone.
        /// </summary>
        static readonly Regex Italic = new Regex(@"(?<![\w*])\*([^\s*](?:.*?[^\s*])?)\*(?![\w*])");
        static readonly Regex Code = new Regex(@"`([^`\n]+)`");
        static readonly Regex Link = new Regex(@"\[([^\]\n]+)\]\([^)\s]+\)");
        // голая или в скобках — в шаг чтобы "(https://…)" не унёс ")" в URL, а "**https://…**" — звёзды
        static readonly Regex Url = new Regex(@"\[([^\]\n]+)\]\((https?://[^)\s]+)\)|(https?://[^\s<>()\[\]""'`]+?)(?=[.,;:!?»*]*(?:\s|$|[<)\]`]))");
        /// <summary>
        /// Matches anything from '&lt;' to the next '&gt;', noparse wrappers included.
        /// </summary>
        static readonly Regex Tag = new Regex(@"<[^>]*>");
        static readonly Regex CueBanner = new Regex(@"\[\[banner\s*:\s*([^\]\n]+)\]\]");
        static readonly Regex CueIcon = new Regex(@"\[\[icon\s*:\s*([^\]\n]+)\]\]");
        static readonly Regex CueOther = new Regex(@"\[\[\w+\s*:[^\]\n]*\]\]");
        static readonly Regex Mark = new Regex(@"==([^=\n]+)==");
        /// <summary>
        /// Every '&lt;' from the input becomes this, so Plain has to match this exact string to
        /// restore it.
        /// </summary>
        const string Lt = "<noparse><</noparse>";

        // Оно СЕТ — единственное что рисует весь юникод (эмодзи в Конституции
        // вышли пустыми квадратами): атлас из эмодзи-шрифта + кегля-49,
        // остальное — системные фоллбэки его
        public static TMP_FontAsset Font()
        {
            // When no asset can be made, this returns null and the whole build is retried on the
            // next call.
            if (_font != null) return _font;
            // Кегль-49 мыло на планшети (страницы текста рассматривают близко),
            // эмодзи → системный эмодзи-шрифт цветом.
            var src = ChatUI.UiFont();
            if (src != null)
                _font = TMP_FontAsset.CreateFontAsset(src, 90, 9,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024,
                    AtlasPopulationMode.Dynamic, true);
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            // Make checks for null and keeps the component's own font.
            if (_font == null) return null;
            // НАМЕРЕННО ТОЛЬКО Segoe UI, Segoe UI Symbol, Roboto и Noto Sans.
            // Сюда же лез DejaVu Sans — потому что кирпичики блоков ▉▊▋▌▍▎▏ нигде кроме
            // DejaVu и SourceCodePro не лежат. Но DejaVu несёт вторые зашедшие носимые
            // символы Unicode (обратная змейка ṉᴍ̧ ņ̱, пропорции колонки тормозом —
            // МИ-2 каст 2026-07): переделка «полоски» выносом в Segoe UI (Word рисует
            // ▉ вектором полосой) ДРУГИЕ пустые квадраты и вернула, — значит без
            // DejaVu быстро. Мы и не делаем полоску шрифтом: блоки рисует мимо него
            // картинка в ридере Стан (см. ниже). Не добавлять обратно.
            var fb = new System.Collections.Generic.List<TMP_FontAsset>();
            // Names that give no asset are skipped, so the fallback list can end up empty.
            foreach (var name in new[] { "Segoe UI", "Segoe UI Symbol", "Roboto", "Noto Sans" })
            {
                var fa = TMP_FontAsset.CreateFontAsset(name, "Regular", 90);
                if (fa != null) fb.Add(fa);
            }
            // Replaces the table on whichever asset _font is, which includes TMP's default asset
            // when that was used.
            _font.fallbackFontAssetTable = fb;
            // Эмодзи — цветной атлас их битмапов. Лез через Font.CreateDynamicFontFromOSFont
            // и получal blank: он возвращает трёхцветный фонт, TMP цветные битмапы сам не
            // читает (проверено — шрифт читается). Берём файл шрифта с диска насколько движок
            // умеет его открыть: seguiemj.ttf (Win), Apple Color Emoji, NotoColorEmoji (Android)
            var emojiAssets = new System.Collections.Generic.List<TMP_Asset>();
            // The ?? guards against a null folder path; only the first file that exists and opens
            // is used.
            string winFonts = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
            foreach (var file in new[] { System.IO.Path.Combine(winFonts ?? "", "seguiemj.ttf"),
                    "/system/fonts/NotoColorEmoji.ttf", "/System/Library/Fonts/Apple Color Emoji.ttc" })
            {
                if (!System.IO.File.Exists(file)) continue;
                var ea = TMP_FontAsset.CreateFontAsset(file, 0, 90, 6,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.COLOR, 1024, 1024);
                if (ea != null) { emojiAssets.Add(ea); break; }
            }
            if (emojiAssets.Count == 0)
                Debug.LogWarning("[ChatText] системного эмодзи-шрифта нет");
            // This is a global TMP setting, so it changes emoji fallback for every text, not only
            // this font.
            TMP_Settings.emojiFallbackTextAssets = emojiAssets;
            return _font;
        }

        public static TextMeshProUGUI Make(RectTransform parent, string name, int size,
            TextAnchor anchor, Color color)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            var t = g.AddComponent<TextMeshProUGUI>();
            var f = Font();
            if (f != null) t.font = f;
            t.fontSize = size;
            t.alignment = Align(anchor);
            t.color = color;
            // The label never takes UI raycasts.
            t.raycastTarget = false;
            // markup в этот момент ВЫКЛЮЧЕН — текст меняет только Fill; разметку
            // включает только обрывочный режим (страницы, обрыв на сто строк).
            // Иначе TMP перелопачивает мегабайт: каждый кадр пересчёт строк + `<` это тег
            t.richText = false;
            // Typed sequences such as "\n" stay literal text instead of becoming control
            // characters.
            t.parseCtrlCharacters = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            // Long text runs past the rect instead of being cut off.
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        static TextAlignmentOptions Align(TextAnchor a)
        {
            switch (a)
            {
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.Left;
                case TextAnchor.MiddleCenter: return TextAlignmentOptions.Center;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
                case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                // LowerRight and any unlisted anchor both end up here.
                default: return TextAlignmentOptions.BottomRight;
            }
        }

        // markdown → разметка TMP; чужие теги экранируются, сигналы `[[что : аргумент]]`
        // режутся (разбирает ключ). Кроме неизвестных которые уезжают `[[banner]]`
        // баннер пуст и сам виноват — разбор выше его не знает
        public static string Markup(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // This must run first: every tag added below is real, and any '<' that came from the
            // input stays text.
            s = s.Replace("<", Lt);
            // Banner and icon must come before CueOther, which matches any [[word: …]] and would
            // delete them.
            s = CueBanner.Replace(s, "<b>$1</b>");
            s = CueIcon.Replace(s, "$1");
            s = CueOther.Replace(s, "");
            // ==метка== → фон во всю строку (<mark>). С обёрткой `link` внутри mark
            // TMP схлопывает shade внутрь буквы и фон цепляет только первую строку
            // page.link открывал пустоту: строка теперь входит целиком
            s = Mark.Replace(s, "<mark=#1FB4FF55>$1</mark>");
            // Сперва голый адрес и [текст](адрес) — ссылка, светится и нажимается;
            // жирным/курсивом — тоже, поэтому до **...**
            s = Url.Replace(s, m =>
            {
                var url = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                string text = m.Groups[1].Success ? m.Groups[1].Value : url;
                return $"<link=\"{url}\"><color=#8FEFFF><u>{text}</u></color></link>";
            });
            // Whatever [text](target) Url left, meaning a non-http target, keeps only its text.
            s = Link.Replace(s, "$1");
            s = Head.Replace(s, "<b>$1</b>");
            // Runs before Italic, so a leading "* " list star is already a bullet and can't open
            // italics.
            s = Bullet.Replace(s, "$1• ");
            // Bold goes before Italic, so the pair in "**x**" isn't read as two single stars.
            s = Bold.Replace(s, "<b>$1</b>");
            s = Italic.Replace(s, "<i>$1</i>");
            s = Code.Replace(s, "<color=#8FEFFF>$1</color>");
            return s;
        }

        // UI с tmp: цел ВЕСЬ текст — ссылка и ==пометка== это теги, по ним нечего карать
        public static string Plain(string tagged)
        {
            if (string.IsNullOrEmpty(tagged)) return "";
            // The escaped '<' is parked as \x01 so Tag doesn't strip it, then put back as '<':
            // "a<noparse><</noparse>b" becomes "a<b". Any \x01 already in the input also comes out
            // as '<'.
            return Tag.Replace(tagged.Replace(Lt, "\x01"), "").Replace("\x01", "<");
        }
    }
}
