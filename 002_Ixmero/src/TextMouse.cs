/*
 * Maps between character positions and local geometry for a legacy Text or a TMP_Text, and uses
 * that mapping to select, copy and edit text with mouse and keyboard. TextGeom reads Text through
 * a freshly populated TextGenerator, scaled by pixelsPerUnit, and reads TMP_Text through textInfo
 * after a forced mesh update; its Graphic overloads pick the right one. TextMouse turns pointer
 * positions into _caret and _anchor, edits _value in Keys, and in Paint turns the range Lo..Hi
 * into per-line rectangles drawn by pooled Image children, plus a blinking caret image. A single
 * static _focus is shared by every instance, so focusing one blurs the previous one. Geometry
 * always comes from the View's own text, so caret and selection line up with Value only while the
 * View shows that text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace Ixmero
{
    // Zeichenpositionen, Balken und Auswahlflächen einer Textansicht (Text oder TMP)
    internal static class TextGeom
    {
        /// <summary>
        /// Re-populates the cached generator with the current text and the settings for the current
        /// rect size on every call, so each query sees the latest text and layout; a null text is
        /// measured as an empty string.
        /// </summary>
        private static TextGenerator Gen(Text t)
        {
            var g = t.cachedTextGenerator;
            g.Populate(t.text ?? "", t.GetGenerationSettings(t.rectTransform.rect.size));
            return g;
        }
        /// <summary>
        /// characterCountVisible and characters.Count can differ, so the smaller one is used to
        /// keep every index inside the characters list.
        /// </summary>
        private static int Visible(TextGenerator gen) => Mathf.Min(gen.characterCountVisible, gen.characters.Count);
        public static int Length(Text t) => Visible(Gen(t));

        private static int LineOf(TextGenerator gen, int index)
        {
            for (int i = gen.lineCount - 1; i >= 0; i--)
                if (index >= gen.lines[i].startCharIdx) return i;
            return 0;
        }

        // Zeichenindex ≥ 0 am Bildschirmpunkt; jenseits der Zeilenenden das Ende der Zeile, jenseits des Textes das Textende
        public static int IndexAt(Text t, Vector2 screen, Camera cam)
        {
            // If the screen point cannot be mapped onto the rect's plane, the result is index 0.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(t.rectTransform, screen, cam, out var lp)) return 0;
            var gen = Gen(t);
            int visible = Visible(gen);
            if (visible == 0 || gen.lineCount == 0) return 0;
            // Generator positions are in pixels, and dividing by pixelsPerUnit converts them into
            // the same local units as lp.
            float ppu = t.pixelsPerUnit;
            int line = gen.lineCount - 1;
            for (int i = 0; i < gen.lineCount; i++)
            {
                float bottom = (gen.lines[i].topY - gen.lines[i].height) / ppu;
                if (lp.y >= bottom) { line = i; break; }
            }
            int s = gen.lines[line].startCharIdx;
            // A line ends where the next one starts, and the last line ends at the visible count.
            int e = line + 1 < gen.lineCount ? gen.lines[line + 1].startCharIdx : visible;
            for (int i = s; i < e; i++)
            {
                float left = gen.characters[i].cursorPos.x / ppu;
                float width = gen.characters[i].charWidth / ppu;
                // The index falls before a character when the point is left of that character's
                // midpoint. For a character at left 10 with width 8 the midpoint is 14, so x 13
                // returns i and x 15 moves on to the next character.
                if (lp.x < left + width * 0.5f) return i;
            }
            // Past every midpoint, the result is the line end, which for a non-last line equals
            // the next line's start index.
            return e;
        }

        public static Rect Caret(Text t, int index)
        {
            var gen = Gen(t);
            int visible = Visible(gen);
            float ppu = t.pixelsPerUnit;
            // Empty text gives a zero-height caret at the local origin.
            if (visible == 0 || gen.lineCount == 0) return new Rect(0, 0, 2, 0);
            // Clamping lets index equal visible, which means the caret sits after the last
            // character.
            index = Mathf.Clamp(index, 0, visible);
            int line = LineOf(gen, index);
            float top = gen.lines[line].topY / ppu;
            float height = gen.lines[line].height / ppu;
            float x;
            if (index < visible) x = gen.characters[index].cursorPos.x / ppu;
            else { var last = gen.characters[visible - 1]; x = (last.cursorPos.x + last.charWidth) / ppu; }
            return new Rect(x, top, 2, height);
        }

        // Auswahlflächen je Zeile, lokal (x links, y Oberkante der Zeile, height Zeilenhöhe)
        public static void Rects(Text t, int from, int to, List<Rect> into)
        {
            into.Clear();
            var gen = Gen(t);
            int visible = Visible(gen);
            if (visible == 0) return;
            float ppu = t.pixelsPerUnit;
            from = Mathf.Clamp(from, 0, visible);
            to = Mathf.Clamp(to, 0, visible);
            // Once clamped, an empty or reversed range produces no rectangles, so the list stays
            // cleared.
            if (from >= to) return;
            for (int line = 0; line < gen.lineCount; line++)
            {
                int ls = gen.lines[line].startCharIdx;
                int le = line + 1 < gen.lineCount ? gen.lines[line + 1].startCharIdx : visible;
                // Intersects the requested range [from, to) with this line's range [ls, le); lines
                // outside the selection are skipped.
                int s = Mathf.Max(from, ls), e = Mathf.Min(to, le);
                if (s >= e) continue;
                float left = gen.characters[s].cursorPos.x / ppu;
                var last = gen.characters[e - 1];
                float right = (last.cursorPos.x + last.charWidth) / ppu;
                // The width is at least 2 so that a selection spanning zero-width characters still
                // shows.
                into.Add(new Rect(left, gen.lines[line].topY / ppu, Mathf.Max(2, right - left), gen.lines[line].height / ppu));
            }
        }

        /// <summary>
        /// Dispatch checks TMP_Text first and casts anything else to Text, so View must be one of
        /// these two types; any other Graphic fails the cast.
        /// </summary>
        public static int IndexAt(Graphic g, Vector2 screen, Camera cam)
        {
            if (g is TMP_Text tmp) return IndexAt(tmp, screen, cam);
            return IndexAt((Text)g, screen, cam);
        }
        public static Rect Caret(Graphic g, int index)
        {
            if (g is TMP_Text tmp) return Caret(tmp, index);
            return Caret((Text)g, index);
        }
        public static void Rects(Graphic g, int from, int to, List<Rect> into)
        {
            if (g is TMP_Text tmp) Rects(tmp, from, to, into);
            else Rects((Text)g, from, to, into);
        }

        /// <summary>
        /// ForceMeshUpdate makes textInfo reflect the current text before any character or line
        /// data is read.
        /// </summary>
        private static TMP_TextInfo Info(TMP_Text t) { t.ForceMeshUpdate(); return t.textInfo; }

        // Stelle hinter dem Zeichen im Quelltext (mindestens ein Zeichen lang)
        private static int End(TMP_CharacterInfo c) => c.index + Mathf.Max(1, c.stringLength);

        // Zeichenindex am Bildschirmpunkt, jenseits der Zeilenenden deren Ende, jenseits des Textes das Textende
        public static int IndexAt(TMP_Text t, Vector2 screen, Camera cam)
        {
            // TMP results are source-string indices (characterInfo.index), not positions in
            // characterInfo, so they line up with the text string even where markup has no
            // character entry.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(t.rectTransform, screen, cam, out var lp)) return 0;
            var info = Info(t);
            if (info.characterCount == 0 || info.lineCount == 0) return 0;
            int line = info.lineCount - 1;
            for (int i = 0; i < info.lineCount; i++)
                if (lp.y >= info.lineInfo[i].descender) { line = i; break; }
            var li = info.lineInfo[line];
            for (int i = li.firstCharacterIndex; i <= li.lastCharacterIndex; i++)
            {
                var c = info.characterInfo[i];
                // The midpoint between origin and xAdvance splits each glyph into a left half and
                // a right half.
                if (lp.x < (c.origin + c.xAdvance) * 0.5f) return c.index;
            }
            // A point past the line's last glyph returns the source position just after that
            // glyph.
            return End(info.characterInfo[li.lastCharacterIndex]);
        }

        /// <summary>
        /// Puts the caret at the origin of the first character whose source index is at or above
        /// index. With characters at source indices 0, 1 and 5, an index of 3 lands on the
        /// character at 5.
        /// </summary>
        public static Rect Caret(TMP_Text t, int index)
        {
            TMP_TextInfo info = Info(t);
            int n = info.characterCount;
            if (n == 0) return new Rect(0, 0, 2, 0);
            for (int i = 0; i < n; i++)
            {
                var c = info.characterInfo[i];
                if (c.index >= index)
                {
                    var li = info.lineInfo[c.lineNumber];
                    return new Rect(c.origin, li.ascender, 2, li.ascender - li.descender);
                }
            }
            // An index beyond every character places the caret at the last character's xAdvance,
            // on that character's line.
            var last = info.characterInfo[n - 1];
            var lil = info.lineInfo[last.lineNumber];
            return new Rect(last.xAdvance, lil.ascender, 2, lil.ascender - lil.descender);
        }

        /// <summary>
        /// For each line, spans from the smallest origin to the largest xAdvance among characters
        /// whose source index lies in [from, to).
        /// </summary>
        public static void Rects(TMP_Text t, int from, int to, List<Rect> into)
        {
            into.Clear();
            if (from >= to) return;
            var info = Info(t);
            for (int li = 0; li < info.lineCount; li++)
            {
                var line = info.lineInfo[li];
                float x0 = float.MaxValue, x1 = float.MinValue;
                // The characterCount bound keeps the loop inside the valid part of characterInfo.
                for (int i = line.firstCharacterIndex; i <= line.lastCharacterIndex && i < info.characterCount; i++)
                {
                    var c = info.characterInfo[i];
                    if (c.index < from || c.index >= to) continue;
                    x0 = Mathf.Min(x0, c.origin);
                    x1 = Mathf.Max(x1, c.xAdvance);
                }
                // x0 stays above x1 only when no character on the line matched, so that line gets
                // no rectangle.
                if (x0 > x1) continue;
                into.Add(new Rect(x0, line.ascender, Mathf.Max(2, x1 - x0), line.ascender - line.descender));
            }
        }
    }

    // Maus und Tastatur einer Textansicht: Zeiger ziehen wählt Text, Strg+C kopiert die Auswahl,
    // im Eingabefeld wird außerdem getippt, eingefügt und gelöscht.
    public class TextMouse : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler
    {
        /// <summary>
        /// Highlight marks and the caret image are created as children of this graphic's
        /// RectTransform.
        /// </summary>
        public Graphic View;                 // Text oder TMP
        public bool Editable;                // Eingabefeld tippt mit
        /// <summary>
        /// Set and Insert both trim _value to this length.
        /// </summary>
        public int MaxLength = 4000;
        /// <summary>
        /// Changed invokes this after every edit made through Insert, Cut, Backspace or Delete.
        /// </summary>
        public System.Action OnEdited;

        /// <summary>
        /// Shared by all instances, so at most one TextMouse is focused at a time.
        /// </summary>
        private static TextMouse _focus;
        private string _value = "";
        /// <summary>
        /// The selection is [Lo, Hi). _caret is the moving end and _anchor the fixed end, and equal
        /// values mean no selection.
        /// </summary>
        private int _caret, _anchor;
        private float _caretLitAt;           // Tippen zeigt den Balken, die Blinkfolge beginnt neu
        private float _lastClickAt; private int _clicks;
        private const float RepeatDelay = 0.45f, RepeatRate = 0.035f;   // Verzögerung und Takt der Tastenwiederholung
        /// <summary>
        /// A value of -1 means no key repeat is scheduled for that key.
        /// </summary>
        private float _bsNextRepeat = -1f, _delNextRepeat = -1f;
        /// <summary>
        /// _rects is reused on each Paint. _marks is an Image pool that only grows; entries not
        /// needed are disabled, not destroyed.
        /// </summary>
        private readonly List<Rect> _rects = new List<Rect>();
        private readonly List<Image> _marks = new List<Image>();
        private Image _caretImg;

        public string Value => _value;
        public bool Focused => _focus == this;
        // der Text der Anzeige, TMP oder Text
        private string ViewText => View is TMP_Text tmp ? tmp.text : (View as Text)?.text;

        /// <summary>
        /// Trims to MaxLength first, so a 4100-character string keeps its first 4000 characters.
        /// With caretToEnd, the selection collapses at the end; otherwise the old positions are
        /// clamped into the new value.
        /// </summary>
        public void Set(string s, bool caretToEnd = true)
        {
            _value = s ?? "";
            if (_value.Length > MaxLength) _value = _value.Substring(0, MaxLength);
            if (caretToEnd) _caret = _anchor = _value.Length;
            else Clamp();
            Lit();
            Paint();
        }

        public void Focus()
        {
            // The previous holder is blurred, which collapses its selection and repaints it.
            if (_focus != null && _focus != this) _focus.Blur();
            _focus = this;
            Lit();
        }

        public void Blur()
        {
            if (_focus == this) _focus = null;
            // Collapsing the anchor onto the caret empties the selection, so Paint disables every
            // highlight mark.
            _anchor = _caret;
            Paint();
        }

        private void OnDisable()
        {
            // Paint does nothing while the component is inactive, so focus, marks and caret are
            // released here instead.
            if (_focus == this) _focus = null;
            Clear(_marks);
            if (_caretImg != null) _caretImg.enabled = false;
        }

        /// <summary>
        /// DriveCaret shows the caret steadily for 0.4 s after this time, and the blink cycle
        /// counts from it.
        /// </summary>
        private void Lit() => _caretLitAt = Time.unscaledTime;

        /// <summary>
        /// Needed after _value shrinks, and after view geometry yields an index beyond _value's
        /// length.
        /// </summary>
        private void Clamp()
        {
            _caret = Mathf.Clamp(_caret, 0, _value.Length);
            _anchor = Mathf.Clamp(_anchor, 0, _value.Length);
        }

        private int Lo => Mathf.Min(_caret, _anchor);
        private int Hi => Mathf.Max(_caret, _anchor);
        public bool HasSelection => Lo != Hi;

        // die Auswahl als Klartext, ohne Auszeichnungen (und ohne Auswahl der ganze Text)
        public string Selected
        {
            get
            {
                // An editable field selects from _value; a read-only view selects from its
                // displayed text.
                string s = Editable ? _value : (View != null ? ViewText : "");
                if (string.IsNullOrEmpty(s)) return "";
                int a = Mathf.Clamp(Lo, 0, s.Length), b = Mathf.Clamp(Hi, 0, s.Length);
                // With no selection, the whole string is returned, which is why the menu offers
                // copying everything.
                string sel = a < b ? s.Substring(a, b - a) : s;
                if (!Editable && View is TMP_Text tmp && tmp.richText) return ChatText.Plain(sel);
                return sel;
            }
        }

        public void OnPointerDown(PointerEventData e)
        {
            if (View == null) return;
            // The right button opens the context menu, and buttons other than left and right are
            // ignored.
            if (e.button == PointerEventData.InputButton.Right) { ShowMenu(e); return; }
            if (e.button != PointerEventData.InputButton.Left) return;
            // ein Klick auf einen Link im nicht editierbaren Text öffnet dessen Seite
            if (!Editable && View is TMP_Text tmp && tmp.textInfo != null && tmp.textInfo.linkCount > 0)
            {
                int li = TMP_TextUtilities.FindIntersectingLink(tmp, e.position, e.pressEventCamera);
                // Only a valid link index opens a page and skips selection; clicks elsewhere fall
                // through to normal selection.
                if (li >= 0 && li < tmp.textInfo.linkCount)
                {
                    ShowViewer.OpenPage(tmp.textInfo.linkInfo[li].GetLinkID());
                    return;
                }
            }
            Focus();
            // Computed before counting clicks, so a word or caret placement uses the position of
            // this click.
            int idx = TextGeom.IndexAt(View, e.position, e.pressEventCamera);
            // Clicks count up while each follows the previous within 0.45 s,
            // wherever they land. A fourth quick click stays select-all.
            _clicks = Time.unscaledTime - _lastClickAt < 0.45f ? _clicks + 1 : 1;
            _lastClickAt = Time.unscaledTime;
            // Doppelklick wählt das Wort, Dreifachklick alles
            string s = Editable ? _value : ViewText;
            // Three clicks 0.3 s apart give _clicks 1, 2 and 3, which in turn place the caret,
            // select the word and select everything.
            if (_clicks == 2) Word(s, idx);
            else if (_clicks >= 3) { _anchor = 0; _caret = s == null ? 0 : s.Length; }
            else _caret = _anchor = idx;
            // An editable index comes from the View's geometry and is clamped to _value's length.
            if (Editable) Clamp();
            Paint();
        }

        /// <summary>
        /// A word is the maximal run of non-whitespace around i. In "ab cd", i = 4 selects 3..5
        /// ("cd"), and i = 2 (the space) selects just that one character. i is clamped to the last
        /// character, so a click past the end selects the last word.
        /// </summary>
        private void Word(string s, int i)
        {
            static bool Part(char c) => !char.IsWhiteSpace(c);
            if (string.IsNullOrEmpty(s)) { _caret = _anchor = 0; return; }
            i = Mathf.Clamp(i, 0, s.Length - 1);
            int a = i, b = i;
            if (Part(s[i])) { while (a > 0 && Part(s[a - 1])) a--; while (b < s.Length && Part(s[b])) b++; }
            else { _anchor = i; _caret = i + 1; return; }
            _anchor = a; _caret = b;
        }

        /// <summary>
        /// Forwarding the begin event means the first drag step already extends the selection.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) => OnDrag(e);
        public void OnDrag(PointerEventData e)
        {
            if (View == null || e.button != PointerEventData.InputButton.Left) return;
            Focus();
            // Only the caret moves, and the anchor stays where the press put it, so dragging
            // extends the selection from the press point.
            _caret = TextGeom.IndexAt(View, e.position, e.pressEventCamera);
            if (Editable) Clamp();
            Paint();
        }

        private void ShowMenu(PointerEventData e)
        {
            Focus();
            var entries = new List<(string, System.Action)>();
            // Copy is offered unless the field is editable, has no selection and is empty; its
            // label depends on whether a selection exists.
            if (!Editable || HasSelection || _value.Length > 0)
                entries.Add((Loc.T(HasSelection ? "Копировать" : "Копировать всё"), Copy));
            if (Editable)
            {
                entries.Add((Loc.T("Вставить"), Paste));
                // Cut is listed only when there is something selected to remove.
                if (HasSelection) entries.Add((Loc.T("Вырезать"), Cut));
                entries.Add((Loc.T("Выделить всё"), SelectAll));
            }
            else
            {
                entries.Add((Loc.T("Выделить всё"), SelectAll));
            }
            ClickMenu.Show(transform as RectTransform, e.position, e.pressEventCamera, entries);
        }

        public void Copy()
        {
            string s = Selected;
            // An empty result leaves the clipboard untouched.
            if (!string.IsNullOrEmpty(s)) GUIUtility.systemCopyBuffer = s;
        }

        public void SelectAll()
        {
            string s = Editable ? _value : (View != null ? ViewText : "");
            _anchor = 0;
            _caret = s == null ? 0 : s.Length;
            // Focusing here lets the keyboard shortcuts act on the new selection.
            Focus();
            Paint();
        }

        public void Cut()
        {
            if (!Editable) return;
            Copy();
            // Changed runs only if a selection was actually removed.
            if (DeleteSelection()) Changed();
        }

        public void Paste()
        {
            // Skipped when ChatUI.MediaPastedThisFrame is set.
            if (!Editable || ChatUI.MediaPastedThisFrame) return;
            string clip = GUIUtility.systemCopyBuffer;
            if (string.IsNullOrEmpty(clip)) return;
            // Line breaks become spaces, so "a\r\nb" is inserted as "a  b", with two spaces.
            Insert(clip.Replace("\r", " ").Replace("\n", " "));
        }

        public void Insert(string s)
        {
            if (!Editable || string.IsNullOrEmpty(s)) return;
            Clamp();
            DeleteSelection();
            // Room is measured after the selection is removed. With MaxLength 10 and 8 characters
            // left, inserting "abcde" keeps only "ab".
            int room = MaxLength - _value.Length;
            if (room <= 0) return;
            if (s.Length > room) s = s.Substring(0, room);
            _value = _value.Insert(_caret, s);
            _caret += s.Length;
            _anchor = _caret;
            Changed();
        }

        public void Type(char c) => Insert(c.ToString());

        /// <summary>
        /// Callers decide whether to call Changed; this method only removes the range and collapses
        /// the caret at Lo.
        /// </summary>
        private bool DeleteSelection()
        {
            if (!HasSelection) return false;
            int lo = Lo, hi = Hi;
            _value = _value.Remove(lo, hi - lo);
            _caret = _anchor = lo;
            return true;
        }

        private void Changed()
        {
            Clamp();
            Lit();
            // Listeners run before Paint, so the geometry is measured after OnEdited has returned.
            OnEdited?.Invoke();
            Paint();
        }

        // Tasten der Eingabe im Frame; Rückgabe: Text geändert
        public bool Keys()
        {
            var k = Keyboard.current;
            if (k == null || !Focused) return false;
            // Command keys count as Ctrl, so the shortcuts also work with Command.
            bool ctrl = k.ctrlKey.isPressed || k.leftCommandKey.isPressed || k.rightCommandKey.isPressed;
            bool shift = k.shiftKey.isPressed;
            bool changed = false;
            if (ctrl && k.aKey.wasPressedThisFrame) { SelectAll(); return false; }
            if (ctrl && k.cKey.wasPressedThisFrame) { Copy(); return false; }
            if (ctrl && k.xKey.wasPressedThisFrame) { Copy(); changed = DeleteSelection(); if (changed) Changed(); return changed; }
            if (ctrl && k.vKey.wasPressedThisFrame)
            {
                string before = _value;
                Paste();
                // Paste runs Insert, which already calls Changed, so only whether the value changed
                // is reported here.
                return _value != before;              // das Einfügen meldet die Änderung selbst
            }
            bool backspace = k.backspaceKey.wasPressedThisFrame;
            // A fresh press schedules the first repeat 0.45 s later, and further repeats follow
            // every 0.035 s while the key is held. A press at t = 1.0 repeats at 1.45, 1.485 and
            // so on, with at most one repeat per frame; releasing the key resets the schedule to
            // -1.
            if (backspace) _bsNextRepeat = Time.unscaledTime + RepeatDelay;
            else if (k.backspaceKey.isPressed && _bsNextRepeat >= 0f && Time.unscaledTime >= _bsNextRepeat)
            {
                backspace = true;
                _bsNextRepeat += RepeatRate;
            }
            else if (!k.backspaceKey.isPressed) _bsNextRepeat = -1f;
            if (backspace)
            {
                if (DeleteSelection()) changed = true;
                else if (_caret > 0)
                {
                    // Ctrl+Backspace deletes back to the word start: in "foo bar" with the caret
                    // at 7, WordLeft gives 4 and "bar" is removed.
                    int from = ctrl ? WordLeft() : _caret - 1;
                    _value = _value.Remove(from, _caret - from);
                    _caret = _anchor = from;
                    changed = true;
                }
                if (changed) { Changed(); return true; }
            }
            bool delete = k.deleteKey.wasPressedThisFrame;
            if (delete) _delNextRepeat = Time.unscaledTime + RepeatDelay;
            else if (k.deleteKey.isPressed && _delNextRepeat >= 0f && Time.unscaledTime >= _delNextRepeat)
            {
                delete = true;
                _delNextRepeat += RepeatRate;
            }
            else if (!k.deleteKey.isPressed) _delNextRepeat = -1f;
            if (delete)
            {
                if (DeleteSelection()) changed = true;
                else if (_caret < _value.Length)
                {
                    // Ctrl+Delete removes up to WordRight, that is the rest of the word plus the
                    // whitespace after it.
                    int to = ctrl ? WordRight() : _caret + 1;
                    _value = _value.Remove(_caret, to - _caret);
                    _anchor = _caret;
                    changed = true;
                }
                if (changed) { Changed(); return true; }
            }
            int caret = _caret;
            // Without Shift, an existing selection collapses to its left or right end instead of
            // moving; with Ctrl, the caret jumps by words regardless of any selection.
            if (k.leftArrowKey.wasPressedThisFrame) caret = ctrl ? WordLeft() : (!shift && HasSelection ? Lo : Mathf.Max(0, _caret - 1));
            else if (k.rightArrowKey.wasPressedThisFrame) caret = ctrl ? WordRight() : (!shift && HasSelection ? Hi : Mathf.Min(_value.Length, _caret + 1));
            else if (k.homeKey.wasPressedThisFrame) caret = 0;
            else if (k.endKey.wasPressedThisFrame) caret = _value.Length;
            // Home and End count even when the caret is already there, so they still collapse a
            // selection when Shift is not held.
            if (caret != _caret || k.homeKey.wasPressedThisFrame || k.endKey.wasPressedThisFrame)
            {
                _caret = caret;
                // Holding Shift keeps the anchor, so the selection extends to the new caret
                // position.
                if (!shift) _anchor = _caret;
                Lit();                                 // der Balken steht sofort sichtbar an der neuen Position
                Paint();
            }
            return false;
        }

        private int WordLeft()
        {
            // Skips whitespace to the left, then the word before it. In "ab  cd" with the caret at
            // 4, the first loop reaches 2 and the second reaches 0.
            int i = _caret;
            while (i > 0 && char.IsWhiteSpace(_value[i - 1])) i--;
            while (i > 0 && !char.IsWhiteSpace(_value[i - 1])) i--;
            return i;
        }

        private int WordRight()
        {
            // Skips the rest of the current word, then the whitespace after it, landing at the
            // next word's start: in "ab  cd", 0 becomes 2 and then 4.
            int i = _caret;
            while (i < _value.Length && !char.IsWhiteSpace(_value[i])) i++;
            while (i < _value.Length && char.IsWhiteSpace(_value[i])) i++;
            return i;
        }

        // Auswahlflächen und Balken zeichnen
        public void Paint()
        {
            // Does nothing while inactive; OnDisable hides what was drawn.
            if (View == null || !isActiveAndEnabled) return;
            TextGeom.Rects(View, Lo, Hi, _rects);
            while (_marks.Count < _rects.Count) _marks.Add(NewMark());
            for (int i = 0; i < _marks.Count; i++)
            {
                bool on = i < _rects.Count;
                _marks[i].enabled = on;
                if (on) Place(_marks[i].rectTransform, _rects[i]);
            }
            DriveCaret();
        }

        private void Clear(List<Image> list) { foreach (var m in list) if (m != null) m.enabled = false; }

        private Image NewMark()
        {
            var go = new GameObject("Mark");
            go.transform.SetParent(View.rectTransform, false);
            var img = go.AddComponent<Image>();
            img.color = new Color(ChatUI.Neon.r, ChatUI.Neon.g, ChatUI.Neon.b, 0.32f);
            // With raycastTarget off, the highlight does not catch pointer events meant for the
            // text.
            img.raycastTarget = false;
            return img;
        }

        // Rechteck lokal zum Textrahmen, verankert an dessen Pivot
        private void Place(RectTransform rt, Rect r)
        {
            // Anchoring at the parent's pivot puts anchoredPosition in the same pivot-relative
            // local space that the geometry uses. The mark's top-left pivot makes r.x and r.y its
            // left edge and top edge.
            var pivot = View.rectTransform.pivot;
            rt.anchorMin = rt.anchorMax = pivot;
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(r.x, r.y);
            rt.sizeDelta = new Vector2(r.width, r.height);
        }

        private void DriveCaret()
        {
            // Read-only views never get a caret image.
            if (!Editable || View == null) return;
            if (_caretImg == null)
            {
                var go = new GameObject("Caret"); go.transform.SetParent(View.rectTransform, false);
                _caretImg = go.AddComponent<Image>();
                _caretImg.color = ChatUI.Ink;
                _caretImg.raycastTarget = false;
            }
            // nach einer Eingabe steht der Balken 0,4 s fest, danach blinkt er im Sekundentakt
            bool lit = Focused && !HasSelection &&
                       (Time.unscaledTime - _caretLitAt < 0.4f || (Time.unscaledTime - _caretLitAt) % 1f < 0.5f);
            _caretImg.enabled = lit;
            if (lit)
            {
                Rect r = TextGeom.Caret(View, _caret);
                // The width is forced to 2 whatever TextGeom returns.
                Place(_caretImg.rectTransform, new Rect(r.x, r.y, 2, r.height));
            }
        }

        private void Update()
        {
            // Editable fields only redraw the caret here to animate the blink; their keys are
            // handled in Keys.
            if (Editable)
            {
                if (Focused) DriveCaret();
                return;
            }
            if (!Focused) return;
            var k = Keyboard.current;
            if (k == null) return;
            // A focused read-only view handles only Ctrl/Command+C and Ctrl/Command+A, and C takes
            // precedence when both are pressed.
            if (k.ctrlKey.isPressed || k.leftCommandKey.isPressed || k.rightCommandKey.isPressed)
            {
                if (k.cKey.wasPressedThisFrame) Copy();
                else if (k.aKey.wasPressedThisFrame) SelectAll();
            }
        }
    }
}
