/*
 * Shows a target over the app's interface on its own overlay canvas, or hands it to the system.
 * Open sorts a target by extension. Web links, pages and PDFs go to the browser through OpenPage.
 * Types in no list open by URL. Program-like files open their parent folder. Folders, video,
 * sound, pictures and text go to Stage. Stage runs Clear, lays out either a full-screen view or a
 * 16:9 corner pinned to the top (the _pip flag), then builds the content. Close steps back through
 * a stack of earlier targets before hiding. Update drives the seek bar, time label, fading
 * controls, a video stall watchdog and the client's microphone muting. Init must run first, since
 * it builds the canvas, CanvasGroup and stage that every other member uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Ixmero
{
    /// <summary>
    /// Просмотр поверх интерфейса: папка списком, картинка, текст, ролик (со своим плеером и уголком),
    /// звук. Страницы и документы уходят в браузер, программы — открытием их папки.
    /// </summary>
    public class ShowViewer : MonoBehaviour
    {
        /// <summary>
        /// The backdrop CanvasGroup's blocksRaycasts doubles as the open flag: Stage sets it and
        /// Hide clears it.
        /// </summary>
        public bool IsOpen => _grp != null && _grp.blocksRaycasts;

        /// <summary>Точка экрана лежит над окном просмотра.</summary>
        public static bool Covers(Vector2 screen)
        {
            // The null camera suits the ScreenSpaceOverlay canvas made in Init. In corner mode the
            // backdrop is transparent and lets clicks through, so only the stage rectangle counts
            // there; in full mode the whole backdrop covers the screen.
            return _one != null && _one.IsOpen
                && RectTransformUtility.RectangleContainsScreenPoint(
                    _one._pip ? _one._stage : _one._backRt, screen, null);
        }

        /// <summary>
        /// Page, Program and Other never reach Stage from Open, which routes them to the browser or
        /// the system instead.
        /// </summary>
        public enum Kind { Folder, Video, Audio, Picture, Text, Page, Program, Other }

        /// <summary>
        /// Entries are lowercase with a leading dot, which is the form KindOfExtension passes in
        /// after lowering Path.GetExtension's result.
        /// </summary>
        static readonly HashSet<string> Videos = new HashSet<string> { ".mp4", ".webm", ".mov", ".m4v", ".avi", ".wmv" };
        static readonly HashSet<string> Sounds = new HashSet<string> { ".mp3", ".wav", ".ogg" };
        static readonly HashSet<string> Pictures = new HashSet<string> { ".jpg", ".jpeg", ".png" };
        static readonly HashSet<string> Texts = new HashSet<string> { ".txt", ".md", ".log", ".srt", ".csv", ".json" };
        static readonly HashSet<string> Pages = new HashSet<string> { ".html", ".htm", ".pdf" };
        /// <summary>
        /// Open never starts these files; it opens the folder that holds them.
        /// </summary>
        static readonly HashSet<string> Programs = new HashSet<string>
            { ".exe", ".bat", ".cmd", ".com", ".msi", ".ps1", ".vbs", ".js", ".jar", ".lnk", ".reg", ".scr", ".wsf" };

        /// <summary>
        /// Text files longer than this many characters are cut and end with an ellipsis.
        /// </summary>
        const int TextLimit = 12000;
        /// <summary>
        /// Cap on listed folder entries, applied after hidden entries are filtered out.
        /// </summary>
        const int RowLimit = 300;
        /// <summary>
        /// Pseudo-path that Open, Close and ShowFolder treat as a folder, which lists the ready
        /// drives.
        /// </summary>
        const string Computer = "computer:";

        static readonly Color Ink = new Color(0.86f, 0.95f, 1f);
        static readonly Color Neon = new Color(0.35f, 0.9f, 1f);
        static readonly Color Muted = new Color(0.86f, 0.95f, 1f, 0.5f);

        AgentClient _client;
        CanvasGroup _grp;
        RectTransform _stage;
        VideoPlayer _video;
        RenderTexture _frame;
        AudioSource _audio;
        Texture2D _picture;
        RectTransform _fill;
        /// <summary>
        /// Microphone mute state taken when a player starts; Update and Clear rely on it only while
        /// _playerStarted is true.
        /// </summary>
        bool _micWas;
        bool _playerStarted;
        /// <summary>
        /// Chooses the corner layout. OpenPip sets it, Expand and Collapse flip it, and Open leaves
        /// it as it is.
        /// </summary>
        bool _pip;
        Kind _kind;
        Image _backImg;
        RectTransform _backRt;
        Text _timeLbl;
        Vector2 _mouseLast;
        /// <summary>
        /// Unscaled time after which Update begins fading the auto-hiding controls; ShowHud pushes
        /// it 2.5 s ahead.
        /// </summary>
        float _hideAt;
        RectTransform _videoRect;
        /// <summary>
        /// Canvas groups faded together. The first group's alpha is the value the fade steps from.
        /// </summary>
        readonly List<CanvasGroup> _hud = new List<CanvasGroup>();
        bool _resumePlay;
        /// <summary>
        /// Saved playhead in seconds; -1 means none. Video and sound readers reset it to -1 once
        /// used.
        /// </summary>
        double _resumeTime = -1;
        float _stallAt;
        /// <summary>
        /// Stall watchdog state: the last frame index seen, and the time it was first seen. -1
        /// means not tracking.
        /// </summary>
        long _lastFrame = -1;
        /// <summary>
        /// Set by Init, so the static Covers can query the instance without a reference.
        /// </summary>
        static ShowViewer _one;

        public static Kind KindOfExtension(string ext)
        {
            // A null extension becomes empty and falls through to Other. ".MP4" is lowered to
            // ".mp4" and yields Video.
            ext = (ext ?? "").ToLowerInvariant();
            if (Videos.Contains(ext)) return Kind.Video;
            if (Sounds.Contains(ext)) return Kind.Audio;
            if (Pictures.Contains(ext)) return Kind.Picture;
            if (Texts.Contains(ext)) return Kind.Text;
            if (Pages.Contains(ext)) return Kind.Page;
            if (Programs.Contains(ext)) return Kind.Program;
            return Kind.Other;
        }

        public static bool IsVideo(string path)
        {
            return !string.IsNullOrEmpty(path) && KindOfExtension(Path.GetExtension(path)) == Kind.Video;
        }

        public void Init(AgentClient client)
        {
            _client = client;
            // Registers this instance for Covers before building the canvas.
            _one = this;
            var go = new GameObject("IxmeroShowCanvas");
            go.transform.SetParent(transform, false);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 21 draws this canvas above overlay canvases with lower orders.
            c.sortingOrder = 21;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080, 1920);
            // Matching height only makes the scale screenHeight/1920. On a 1920×1080 screen the
            // scale is 0.5625, giving a canvas about 3413 units wide and 1920 tall.
            scaler.matchWidthOrHeight = 1f;
            go.AddComponent<GraphicRaycaster>();

            // The backdrop fills the screen and acts as a button: a click on empty backdrop calls
            // Close, which steps back through history. StagePip turns its raycasts off, so in
            // corner mode it catches nothing.
            var back = ChatUI.Panel(go.GetComponent<RectTransform>(), "Back", Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.96f));
            _grp = back.gameObject.AddComponent<CanvasGroup>();
            _backRt = back;
            _backImg = back.GetComponent<Image>();
            var bg = back.gameObject.AddComponent<Button>();
            bg.transition = Selectable.Transition.None;
            bg.onClick.AddListener(Close);

            // All per-target content is built under the stage; Clear destroys its children.
            _stage = ChatUI.Panel(back, "Stage", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear);
            // Hide leaves the viewer closed until the first Open.
            Hide();
        }

        public void Open(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            // Links bypass the viewer and the history entirely.
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                OpenPage(target);
                return;
            }
            // Anything that is neither the pseudo-path, an existing directory nor an existing file
            // is silently ignored.
            var folder = target == Computer || Directory.Exists(target);
            if (!folder && !File.Exists(target)) return;
            var kind = folder ? Kind.Folder : KindOfExtension(Path.GetExtension(target));
            if (kind == Kind.Page) { OpenPage(FileUri(target)); return; }
            if (kind == Kind.Other) { Application.OpenURL(FileUri(target)); return; }
            // A program's parent directory is opened instead of the program itself.
            if (kind == Kind.Program) { Application.OpenURL(FileUri(Path.GetDirectoryName(target))); return; }
            // The shown target is pushed only while the viewer is open. Hide empties _current, so
            // the first Open after closing starts a fresh history.
            if (IsOpen && !string.IsNullOrEmpty(_current)) _history.Push(_current);
            Stage(target, kind);
        }

        public void OpenPip(string target)
        {
            _pip = true;
            Open(target);
        }

        void Expand()
        {
            if (!_pip) return;
            // Reads the position from the current player before Stage's Clear destroys it.
            CapturePlayhead();
            var target = _current;
            var resume = _resumeTime;
            _pip = false;
            // _kind is reused, so the target keeps the kind it was first staged with.
            Stage(target, _kind);
            // Stage's Clear drops the captured position, so it is handed back for the new player.
            _resumeTime = resume;
        }

        void Collapse()
        {
            if (_pip) return;
            CapturePlayhead();
            var target = _current;
            var resume = _resumeTime;
            _pip = true;
            Stage(target, _kind);
            _resumeTime = resume;
        }

        void CapturePlayhead()
        {
            // Video only counts once prepared (length > 0); otherwise the audio clip is tried, and
            // with neither the saved position stays -1.
            _resumeTime = -1;
            if (_video != null && _video.length > 0)
            {
                _resumeTime = _video.time;
                _resumePlay = _video.isPlaying;
            }
            else if (_audio != null && _audio.clip != null)
            {
                _resumeTime = _audio.time;
                _resumePlay = _audio.isPlaying;
            }
        }

        void Close()
        {
            // Close never pushes the current target, so each Close shortens the history by one
            // until the viewer hides.
            if (_history.Count > 0)
            {
                var previous = _history.Pop();
                var folder = previous == Computer || Directory.Exists(previous);
                // The kind is recomputed from disk, because the stack stores only paths.
                Stage(previous, folder ? Kind.Folder : KindOfExtension(Path.GetExtension(previous)));
                return;
            }
            Clear();
            Hide();
        }

        /// <summary>Закрыть сразу, без возврата по истории.</summary>
        public void Dismiss()
        {
            // Does nothing when already closed. Unlike Close it drops the whole history.
            if (!IsOpen) return;
            _history.Clear();
            Clear();
            Hide();
        }

        void Hide()
        {
            // Emptying _current stops the next Open from pushing a stale target.
            _current = "";
            _grp.alpha = 0f;
            _grp.blocksRaycasts = false;
        }

        /// <summary>
        /// Targets shown before the current one: Open pushes, Close pops, Dismiss empties.
        /// </summary>
        readonly Stack<string> _history = new Stack<string>();
        string _current = "";

        void Stage(string target, Kind kind)
        {
            // Clear stops coroutines, restores the microphone, frees players and textures and
            // removes old content before anything new is built.
            Clear();
            _current = target;
            _kind = kind;
            _grp.alpha = 1f;
            _grp.blocksRaycasts = true;
            // The stage geometry is set before the content, which anchors to the stage.
            if (_pip) StagePip(); else StageFull();
            // The name is the last path segment, with trailing separators trimmed so folders get a
            // name too. Corner mode has no caption.
            if (!_pip) Caption(Path.GetFileName(target.TrimEnd('\\', '/')));

            switch (kind)
            {
                case Kind.Folder: ShowFolder(target); break;
                case Kind.Video: ShowVideo(target); break;
                case Kind.Audio: StartCoroutine(ShowSound(target)); break;
                case Kind.Picture: StartCoroutine(ShowPicture(target)); break;
                case Kind.Text: ShowText(target); break;
            }
            // Video builds its own flip button in VideoButtons; other kinds in the corner get
            // expand and close buttons here.
            if (_pip && kind != Kind.Video) BuildPipButtons();
        }

        void StageFull()
        {
            _backImg.color = new Color(0f, 0f, 0f, 0.96f);
            // In full mode the backdrop catches clicks again, so a click beside the content
            // reaches Close.
            _backImg.raycastTarget = true;
            _stage.anchorMin = Vector2.zero;
            _stage.anchorMax = Vector2.one;
            _stage.pivot = new Vector2(0.5f, 0.5f);
            _stage.anchoredPosition = Vector2.zero;
            _stage.sizeDelta = Vector2.zero;
        }

        // Уголок — у верхнего края экрана с отступом; размер 16:9 по ширине экрана,
        // но не выше 42% его высоты.
        const float TopGap = 200f;

        void StagePip()
        {
            _backImg.color = new Color(0, 0, 0, 0f);
            // A clear backdrop that ignores raycasts leaves the rest of the interface usable under
            // the corner view.
            _backImg.raycastTarget = false;
            _stage.anchorMin = _stage.anchorMax = new Vector2(0.5f, 1f);
            _stage.pivot = new Vector2(0.5f, 1f);
            // Pivot and anchor at the top centre keep the corner's top edge TopGap units below the
            // screen top while FitTop changes its size.
            _stage.anchoredPosition = new Vector2(0f, -TopGap);
            FitTop();
        }

        void FitTop()
        {
            var area = _backRt.rect.size;
            // The backdrop has no size before the first layout pass, so fitting waits.
            if (area.x <= 0f) return;
            // Worked example on a 1080×1920 canvas: min(1080−48, 1920·0.42·16/9 = 1433.6) = 1032
            // wide and 580.5 tall. On a 3413×1920 canvas the height cap wins: 1433.6 × 806.4.
            var width = Mathf.Min(area.x - 48f, area.y * 0.42f * 16f / 9f);
            var size = new Vector2(width, width * 9f / 16f);
            // Update calls this every frame, so the size is written only when it moves by more
            // than one unit.
            if ((_stage.sizeDelta - size).sqrMagnitude > 1f) _stage.sizeDelta = size;
        }

        void BuildPipButtons()
        {
            // Both buttons hang from the stage's top-right corner. The close button sits 58 units
            // further left, so two 56-unit buttons leave a 2-unit gap.
            PipButton(_stage, "Expand", new Vector2(1f, 1f), new Vector2(-8f, -8f), "⛶", Expand);
            PipButton(_stage, "ClosePip", new Vector2(1f, 1f), new Vector2(-66f, -8f), "×", Close);
        }

        void VideoButtons(RectTransform on)
        {
            // The flip button sits at the video's bottom-right corner and switches between the
            // corner and full views.
            var size = _pip ? 60f : 72f;
            var flip = PipButton(on, "Flip", new Vector2(1f, 0f), new Vector2(-10f, 34f), "⛶",
                () => { if (_pip) Expand(); else Collapse(); }, size);
            // Only the full view fades this button with the other controls; in the corner it stays
            // visible.
            if (!_pip) _hud.Add(flip.gameObject.AddComponent<CanvasGroup>());
        }

        /// <summary>Нижний край уголка с роликом в экранных координатах; -1, если уголка с роликом нет.</summary>
        public float PipBottomScreenY()
        {
            // Returns -1 unless a video is open in corner mode.
            if (!IsOpen || !_pip || _kind != Kind.Video) return -1f;
            var corners = new Vector3[4];
            _stage.GetWorldCorners(corners);
            // Corner 0 is bottom-left. On an overlay canvas world coordinates are screen pixels,
            // so its y is the screen y of the bottom edge.
            return corners[0].y;
        }

        RectTransform PipButton(RectTransform parent, string name, Vector2 anchor, Vector2 pos,
            string glyph, UnityAction tap, float size = 56f)
        {
            var btn = ChatUI.Panel(parent, name, anchor, anchor, new Vector2(size, size), pos, Color.clear);
            // Setting the pivot to the anchor lets pos measure inward from that corner.
            btn.pivot = anchor;
            var b = btn.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(tap);
            // The expand glyph is drawn from bars rather than as font text.
            if (glyph == "⛶")
            {
                FullIcon(btn, size);
                return btn;
            }
            // Font size is 70% of the button, so a 56-unit button gets a 39-point glyph.
            var label = ChatUI.Text(btn, "L", ChatUI.UiFont(), Mathf.RoundToInt(size * 0.7f), TextAnchor.MiddleCenter,
                new Color(1f, 1f, 1f, 0.92f));
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = Vector2.zero;
            label.rectTransform.offsetMax = Vector2.zero;
            label.text = glyph;
            return btn;
        }

        /// <summary>
        /// Draws four L-shaped corner marks, each from two bars. For size 56: arm 16.8, thickness
        /// max(3, 4.48) = 4.48, inset 10.08.
        /// </summary>
        static void FullIcon(RectTransform on, float size)
        {
            var arm = size * 0.30f;
            var thick = Mathf.Max(3f, size * 0.08f);
            var inset = size * 0.18f;
            var white = new Color(1f, 1f, 1f, 0.95f);
            foreach (var corner in new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            })
            {
                // The signs point inward from each anchor corner, so every L opens toward the
                // centre.
                var sx = corner.x == 0 ? 1f : -1f;
                var sy = corner.y == 0 ? 1f : -1f;
                var pos = new Vector2(sx * inset, sy * inset);
                Bar(on, corner, pos, new Vector2(arm, thick), sx, sy, white);
                Bar(on, corner, pos, new Vector2(thick, arm), sx, sy, white);
            }
        }

        static void Bar(RectTransform on, Vector2 corner, Vector2 at, Vector2 size, float sx, float sy, Color col)
        {
            var go = new GameObject("Bar");
            go.transform.SetParent(on, false);
            var img = go.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = corner;
            // The pivot sits at the bar's corner nearest the anchor, so the bar grows inward from
            // the inset point.
            rt.pivot = new Vector2(sx > 0 ? 0f : 1f, sy > 0 ? 0f : 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = at;
        }

        void Clear()
        {
            StopAllCoroutines();
            // The microphone state is restored before the flag is dropped.
            if (_playerStarted && _client != null) _client.MicMuted = _micWas;
            _playerStarted = false;
            if (_video != null)
            {
                // The VideoPlayer and AudioSource sit on this same GameObject as added components,
                // so only those components are destroyed.
                _video.Stop();
                Destroy(_video);
            }
            if (_audio != null)
            {
                _audio.Stop();
                // The downloaded clip is destroyed with its source to free its data.
                if (_audio.clip != null) Destroy(_audio.clip);
                Destroy(_audio);
            }
            if (_frame != null)
            {
                // The render texture is released before the object is destroyed.
                _frame.Release();
                Destroy(_frame);
            }
            if (_picture != null) Destroy(_picture);
            // These references are dropped so Update stops touching the removed content.
            _fill = null;
            _hud.Clear();
            _timeLbl = null;
            _videoRect = null;
            _resumeTime = -1;
            _lastFrame = -1;
            // Destroy takes effect at the end of the frame, so Stage builds the new content beside
            // children that are about to disappear.
            for (var i = _stage.childCount - 1; i >= 0; i--) Destroy(_stage.GetChild(i).gameObject);
        }

        void Update()
        {
            if (!IsOpen) return;
            // The corner is refit every frame so it follows changes to the screen size.
            if (_pip) FitTop();

            var kb = Keyboard.current;
            // Escape behaves like the backdrop click, stepping back through history. It returns at
            // once because Close may have rebuilt or hidden everything.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Close(); return; }
            if (kb != null && kb.spaceKey.wasPressedThisFrame) TogglePause();

            float share = 0f;
            bool playing = false;
            if (_video != null && _video.length > 0)
            {
                // The share drives the fill bar: at 30 s of a 120 s video it is 0.25, so the fill
                // spans a quarter of the line.
                share = (float)(_video.time / _video.length);
                playing = _video.isPlaying;
                Unstick();
                if (_timeLbl != null) _timeLbl.text = FormatTime(_video.time) + " / " + FormatTime(_video.length);
            }
            else if (_audio != null && _audio.clip != null && _audio.clip.length > 0f)
            {
                // The clip length must be positive here, which keeps the division defined.
                share = _audio.time / _audio.clip.length;
                playing = _audio.isPlaying;
                if (_timeLbl != null) _timeLbl.text = FormatTime(_audio.time) + " / " + FormatTime(_audio.clip.length);
            }
            // The fill's right anchor tracks progress, and the knob rides that edge.
            if (_fill != null) _fill.anchorMax = new Vector2(Mathf.Clamp01(share), 1f);

            if (_hud.Count > 0)
            {
                // Touch, click or mouse movement over the video brings the controls back and
                // restarts the 2.5 s timer.
                if (PokedVideo())
                {
                    ShowHud();
                }
                else if (playing && _hideAt > 0f && Time.unscaledTime > _hideAt)
                {
                    // Fading starts only while playing and past the deadline. All groups follow
                    // the first one at 5 alpha per second, so a full fade takes 0.2 s.
                    var alpha = Mathf.MoveTowards(_hud[0].alpha, 0f, Time.unscaledDeltaTime * 5f);
                    foreach (var hud in _hud)
                    {
                        hud.alpha = alpha;
                        // Nearly invisible controls stop catching clicks, so a tap reaches the
                        // video's pause button underneath.
                        hud.blocksRaycasts = alpha > 0.05f;
                    }
                }
            }

            // The microphone stays muted while media plays, and also if it was muted before the
            // player started.
            if (_playerStarted && _client != null) _client.MicMuted = _micWas || playing;
        }

        /// <summary>Сторож: ролик играет, а кадр не меняется 0.8 с и до конца ещё далеко —
        /// шагнуть на 0.04 с вперёд.</summary>
        void Unstick()
        {
            // A paused video resets tracking, so resuming starts a fresh 0.8 s window.
            if (!_video.isPlaying)
            {
                _lastFrame = -1;
                return;
            }
            var frame = _video.frame;
            // Any new frame index counts as progress and restarts the stall clock.
            if (frame != _lastFrame)
            {
                _lastFrame = frame;
                _stallAt = Time.unscaledTime;
                return;
            }
            // A nudge needs 0.8 s on one frame and at least 0.5 s left. At 10.0 s of 60 s with an
            // unchanged frame since 9.2 s, the time is set to 10.04.
            if (Time.unscaledTime - _stallAt < 0.8f || _video.time > _video.length - 0.5) return;
            Debug.LogWarning($"[Show] кадр {frame} встал на {_video.time:F1} с — догоняю");
            _video.time = _video.time + 0.04;
            // Resetting the clock spaces any further nudges at least 0.8 s apart.
            _stallAt = Time.unscaledTime;
        }

        void ShowHud()
        {
            if (_hud.Count == 0) return;
            foreach (var hud in _hud)
            {
                hud.alpha = 1f;
                hud.blocksRaycasts = true;
            }
            // Controls start fading 2.5 s after the last show, but only while playing.
            _hideAt = Time.unscaledTime + 2.5f;
        }

        /// <summary>Ролик тронули: касание, клик или движение мыши над кадром.</summary>
        bool PokedVideo()
        {
            var ts = Touchscreen.current;
            // Only a touch that starts this frame counts. Mouse input is checked next even when no
            // touchscreen exists.
            if (ts != null && ts.primaryTouch.press.wasPressedThisFrame && OverVideo(ts.primaryTouch.position.ReadValue()))
                return true;
            var mouse = Mouse.current;
            if (mouse == null) return false;
            var p = mouse.position.ReadValue();
            // More than one pixel of movement counts. _mouseLast is updated on every call, so the
            // movement is measured since the previous frame that checked.
            var moved = (p - _mouseLast).sqrMagnitude > 1f;
            _mouseLast = p;
            var pressed = mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame;
            return (moved || pressed) && OverVideo(p);
        }

        bool OverVideo(Vector2 screen)
        {
            // Without a video rectangle any screen point counts as over the video.
            return _videoRect == null
                || RectTransformUtility.RectangleContainsScreenPoint(_videoRect, screen);
        }

        void TogglePause()
        {
            if (_video != null)
            {
                // Video toggles with Play and Pause; audio below uses UnPause so it continues from
                // its current position.
                if (_video.isPlaying) _video.Pause(); else _video.Play();
            }
            else if (_audio != null)
            {
                if (_audio.isPlaying) _audio.Pause(); else _audio.UnPause();
            }
            // Pausing or resuming also shows the controls and restarts their timer.
            ShowHud();
        }

        void Seek(float share)
        {
            // Share is in 0..1 from SeekArea. For video, 0.5 of 120 s jumps to 60 s.
            if (_video != null && _video.length > 0)
                _video.time = share * _video.length;
            else if (_audio != null && _audio.clip != null)
                _audio.time = share * (_audio.clip.length - 0.01f);
        }

        void StartPlayer()
        {
            // Records the microphone state at start, so Clear can put it back.
            _micWas = _client != null && _client.MicMuted;
            _playerStarted = true;
        }

        IEnumerator WaitForHerVoice()
        {
            // Waits while the client reports FaceSpeaking, for at most 8 s. It ends at once when
            // there is no client.
            var until = Time.unscaledTime + 8f;
            while (_client != null && _client.FaceSpeaking && Time.unscaledTime < until) yield return null;
        }

        void Caption(string text)
        {
            var cap = ChatUI.Text(_stage, "Caption", ChatUI.UiFont(), 38, TextAnchor.MiddleCenter, Muted);
            // The caption takes a band from 92% to 98% of the stage height, above the content
            // frame.
            cap.rectTransform.anchorMin = new Vector2(0.06f, 0.92f);
            cap.rectTransform.anchorMax = new Vector2(0.94f, 0.98f);
            cap.rectTransform.offsetMin = cap.rectTransform.offsetMax = Vector2.zero;
            cap.text = text;
        }

        RawImage Picture(out AspectRatioFitter fit, out RectTransform frame)
        {
            // In the corner the frame fills the stage. In full view it spans 4–96% of the width
            // and 10–91% of the height, leaving room for the caption above and the seek bar.
            frame = _pip
                ? ChatUI.Panel(_stage, "Frame", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear)
                : ChatUI.Panel(_stage, "Frame", new Vector2(0.04f, 0.10f), new Vector2(0.96f, 0.91f),
                    Vector2.zero, Vector2.zero, Color.clear);
            frame.offsetMin = frame.offsetMax = Vector2.zero;
            var media = new GameObject("Picture");
            media.transform.SetParent(frame, false);
            var img = media.AddComponent<RawImage>();
            // The image stays invisible and ignores raycasts until a texture arrives; the video
            // turns raycasts back on to take taps.
            img.color = Color.clear;
            img.raycastTarget = false;
            fit = media.AddComponent<AspectRatioFitter>();
            // FitInParent keeps the aspect ratio set after loading while filling as much of the
            // frame as it can.
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            return img;
        }

        /// <summary>Тонкая неоновая рамка вокруг кадра.</summary>
        static void Edges(RectTransform of)
        {
            var color = new Color(Neon.r, Neon.g, Neon.b, 0.7f);

            // Each edge is a 3-unit strip just outside the rectangle. Top and bottom run 3 units
            // past each side so the corners are covered.
            void Edge(string name, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
            {
                var rt = ChatUI.Panel(of, name, aMin, aMax, Vector2.zero, Vector2.zero, color);
                rt.offsetMin = oMin;
                rt.offsetMax = oMax;
                rt.GetComponent<Image>().raycastTarget = false;
            }

            Edge("EdgeTop", new Vector2(0, 1), Vector2.one, new Vector2(-3, 0), new Vector2(3, 3));
            Edge("EdgeBottom", Vector2.zero, new Vector2(1, 0), new Vector2(-3, -3), new Vector2(3, 0));
            Edge("EdgeLeft", Vector2.zero, new Vector2(0, 1), new Vector2(-3, 0), new Vector2(0, 0));
            Edge("EdgeRight", new Vector2(1, 0), Vector2.one, new Vector2(0, 0), new Vector2(3, 0));
        }

        /// <summary>Полоса перемотки внизу медиа: время, дорожка и бегунок; клик по зоне перематывает.</summary>
        void Progress(RectTransform parent, bool autoHide, bool small = false)
        {
            // The zone stretches along the parent's bottom edge, with its pivot at the bottom.
            var zone = ChatUI.Panel(parent, "SeekZone", Vector2.zero, new Vector2(1f, 0f),
                Vector2.zero, Vector2.zero, Color.clear);
            zone.pivot = new Vector2(0.5f, 0f);
            zone.anchoredPosition = new Vector2(0f, small ? 4f : 6f);
            // A negative width shrinks the zone inside the parent: −48 leaves 24 units on each
            // side, and the zone is 84 tall (70 and 12 per side when small).
            zone.sizeDelta = small ? new Vector2(-24f, 70f) : new Vector2(-48f, 84f);
            // Clicks in the zone become a share of its width, which is passed to Seek.
            zone.gameObject.AddComponent<SeekArea>().OnSeek = Seek;
            // Auto-hide applies only to the full-view video; sound and corner bars stay visible.
            if (autoHide) _hud.Add(zone.gameObject.AddComponent<CanvasGroup>());

            _timeLbl = ChatUI.Text(zone, "Time", ChatUI.UiFont(), small ? 30 : 36,
                TextAnchor.MiddleLeft, Ink);
            var shadow = _timeLbl.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(2f, -2f);
            // The time label fills the upper half of the zone, above the line.
            _timeLbl.rectTransform.anchorMin = new Vector2(0f, 0.52f);
            _timeLbl.rectTransform.anchorMax = Vector2.one;
            _timeLbl.rectTransform.offsetMin = Vector2.zero;
            _timeLbl.rectTransform.offsetMax = new Vector2(0f, -2f);
            _timeLbl.text = "0:00 / 0:00";

            var thick = small ? 7f : 8f;
            var line = ChatUI.Panel(zone, "Line", new Vector2(0f, 0f), new Vector2(1f, 0f),
                Vector2.zero, Vector2.zero, new Color(1f, 1f, 1f, 0.3f));
            // The line sits 10 units above the zone bottom and is 8 units thick (7 when small).
            line.offsetMin = new Vector2(0f, 10f);
            line.offsetMax = new Vector2(0f, 10f + thick);
            // The fill starts at zero width; Update moves its right anchor.
            _fill = ChatUI.Panel(line, "Fill", Vector2.zero, new Vector2(0f, 1f),
                Vector2.zero, Vector2.zero, Neon);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;

            var knobGo = new GameObject("Knob");
            knobGo.transform.SetParent(_fill, false);
            var knob = knobGo.AddComponent<Image>();
            knob.sprite = Dot();
            knob.color = new Color(0.86f, 0.97f, 1f);
            knob.raycastTarget = false;
            var kt = knobGo.GetComponent<RectTransform>();
            // Anchoring the knob at the fill's right-middle keeps it at the current position.
            kt.anchorMin = kt.anchorMax = new Vector2(1f, 0.5f);
            kt.pivot = new Vector2(0.5f, 0.5f);
            kt.sizeDelta = small ? new Vector2(20f, 20f) : new Vector2(24f, 24f);
            kt.anchoredPosition = Vector2.zero;
        }

        /// <summary>Made once: every seek bar shares the knob's sprite and texture.</summary>
        static Sprite _dot;

        /// <summary>
        /// Builds the knob sprite on first use and keeps it in a static for every later bar.
        /// </summary>
        static Sprite Dot()
        {
            if (_dot != null) return _dot;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var px = new Color32[32 * 32];
            var c = 16f;
            for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                // A 32×32 disc whose edge is soft for one pixel. A pixel centre 16 units out gets
                // alpha 0.5; at 15.5 or less it is opaque, and at 16.5 or more it is clear.
                var a = Mathf.Clamp01(c - d + 0.5f);
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply();
            return _dot = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        }

        public static string FormatTime(double seconds)
        {
            // NaN and negative values show as 0:00.
            if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
            // Rounding uses Math.Round, which rounds halves to even: 2.5 s shows as 0:02.
            var t = (int)Math.Round(seconds);
            var h = t / 3600;
            var m = (t / 60) % 60;
            var s = t % 60;
            // Hours appear only when present: 3725.4 s gives 1:02:05 and 65 s gives 1:05.
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        }

        /// <summary>Ролик: пауза по нажатию на кадр, перемотка, кнопка уголка; без сохранённой
        /// позиции начинает играть, когда она договорит.</summary>
        void ShowVideo(string path)
        {
            // The microphone state is saved before Update starts muting it during playback.
            StartPlayer();
            RawImage img = Picture(out var fit, out var frame);
            // The image takes raycasts so a tap on the picture toggles pause.
            img.raycastTarget = true;
            var tap = img.gameObject.AddComponent<Button>();
            tap.transition = Selectable.Transition.None;
            tap.onClick.AddListener(TogglePause);
            // Storing the rectangle limits PokedVideo to input over the picture.
            _videoRect = img.rectTransform;
            // The full view gets a full-size, auto-hiding bar; the corner gets a small bar that
            // stays visible.
            Progress(_videoRect, !_pip, _pip);
            VideoButtons(_videoRect);
            // Showing the controls now starts their 2.5 s timer.
            ShowHud();

            _video = gameObject.AddComponent<VideoPlayer>();
            _video.playOnAwake = false;
            // The player is added to this GameObject and reads the file path as its URL.
            _video.source = VideoSource.Url;
            _video.url = path;
            _video.renderMode = VideoRenderMode.RenderTexture;
            _video.audioOutputMode = VideoAudioOutputMode.Direct;
            // Dropped frames are skipped so the video keeps pace with the clock.
            _video.skipOnDrop = true;
            // On a playback error the viewer closes, or steps back, and the system opens the file
            // instead.
            _video.errorReceived += (_, why) =>
            {
                Debug.LogWarning("[Show] ролик не играется: " + why);
                Close();
                Application.OpenURL(FileUri(path));
            };
            _video.prepareCompleted += vp =>
            {
                // The render texture is made only once preparation reports the video's size.
                _frame = new RenderTexture((int)vp.width, (int)vp.height, 0);
                vp.targetTexture = _frame;
                img.texture = _frame;
                img.color = Color.white;
                // A zero height leaves the fitter's ratio unchanged.
                if (vp.height > 0) fit.aspectRatio = (float)vp.width / vp.height;
                Edges(img.rectTransform);
                // A saved position (set by Expand or Collapse after Stage returned) restores the
                // time and the playing or paused state.
                if (_resumeTime >= 0)
                {
                    vp.time = _resumeTime;
                    _resumeTime = -1;
                    // A paused video is played for one frame and then paused, so the picture shows
                    // a frame.
                    if (_resumePlay) vp.Play(); else StartCoroutine(RenderThenPause(vp));
                }
                else
                    StartCoroutine(PlayAfterVoice());
            };
            // Preparation runs in the background; everything above happens in prepareCompleted.
            _video.Prepare();
        }

        IEnumerator RenderThenPause(VideoPlayer vp)
        {
            vp.Play();
            // One frame of playback before pausing.
            yield return null;
            // The check skips a player that has already been destroyed.
            if (vp != null) vp.Pause();
        }

        IEnumerator PlayAfterVoice()
        {
            yield return WaitForHerVoice();
            // The check skips playback if the player was removed while waiting.
            if (_video != null) _video.Play();
        }

        IEnumerator ShowSound(string path)
        {
            StartPlayer();
            // The sound view has only a seek bar, and it never fades.
            Progress(_stage, false);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Only .mp3, .wav and .ogg reach here, so everything other than the first two is read
            // as Ogg Vorbis.
            var type = ext == ".mp3" ? AudioType.MPEG : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
            // The using block disposes the request after the clip is taken out of it.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(FileUri(path), type))
            {
                yield return req.SendWebRequest();
                // On failure the viewer closes, or steps back, and the system opens the file
                // instead.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Close();
                    Application.OpenURL(FileUri(path));
                    yield break;
                }
                // On success the audio source is created. A saved position restores the place and
                // the play or pause state; without one, playback waits for her voice.
                _audio = gameObject.AddComponent<AudioSource>();
                _audio.playOnAwake = false;
                _audio.spatialBlend = 0f;
                // Clear destroys this clip when the view changes.
                _audio.clip = DownloadHandlerAudioClip.GetContent(req);
                if (_resumeTime >= 0)
                {
                    // The clip is started and then placed at the saved time, and paused again if
                    // it was paused before.
                    _audio.Play();
                    _audio.time = (float)_resumeTime;
                    _resumeTime = -1;
                    if (!_resumePlay) _audio.Pause();
                    yield break;
                }
                yield return WaitForHerVoice();
                _audio.Play();
            }
        }

        IEnumerator ShowPicture(string path)
        {
            // The frame is built before the download, so the layout appears while the image loads.
            var img = Picture(out var fit, out var frame);
            using (var req = UnityWebRequestTexture.GetTexture(FileUri(path)))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Close();
                    Application.OpenURL(FileUri(path));
                    yield break;
                }
                // Kept in _picture so Clear destroys the texture.
                _picture = DownloadHandlerTexture.GetContent(req);
                img.texture = _picture;
                img.color = Color.white;
                // The aspect ratio is set only when the height is positive: 1920×1080 gives about
                // 1.78.
                if (_picture.height > 0) fit.aspectRatio = (float)_picture.width / _picture.height;
                Edges(img.rectTransform);
            }
        }

        RectTransform ScrollColumn()
        {
            // Маска — на рамке видимого, а не на списке: список растёт по высоте содержимого.
            var frame = ChatUI.Panel(_stage, "ViewZone", new Vector2(0.1f, 0.06f), new Vector2(0.9f, 0.91f),
                Vector2.zero, Vector2.zero, Color.clear);
            // The visible frame spans 10–90% of the width and 6–91% of the height.
            frame.offsetMin = frame.offsetMax = Vector2.zero;
            frame.gameObject.AddComponent<RectMask2D>();

            // The list is anchored to the top and stretched across the width; with its pivot at
            // the top it grows downward.
            var content = ChatUI.Panel(frame, "List", new Vector2(0, 1), Vector2.one,
                Vector2.zero, Vector2.zero, Color.clear);
            content.pivot = new Vector2(0.5f, 1f);
            var list = content.gameObject.AddComponent<VerticalLayoutGroup>();
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandHeight = false;
            list.spacing = 6f;
            // The size fitter makes the list as tall as its rows, which gives ScrollRect something
            // to scroll.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var sr = frame.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.horizontal = false;
            // Clamped stops scrolling at the ends without bounce.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            return content;
        }

        void ShowText(string path)
        {
            string raw;
            // Read errors open the file externally; other exception types are not caught here.
            try { raw = File.ReadAllText(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Close();
                Application.OpenURL(FileUri(path));
                return;
            }
            // A 15000-character file shows its first 12000 characters followed by " …".
            if (raw.Length > TextLimit) raw = raw.Substring(0, TextLimit) + " …";
            var body = ChatUI.Text(ScrollColumn(), "Body", ChatUI.UiFont(), 34, TextAnchor.UpperLeft, Ink);
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets the text grow past its box so the size fitter can make the
            // list tall enough.
            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.text = raw;
        }

        void ShowFolder(string path)
        {
            List<FileSystemInfo> items;
            try
            {
                if (path == Computer)
                {
                    // Drives that are not ready are skipped. The drive list ignores RowLimit and
                    // never shows the empty message.
                    items = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => (FileSystemInfo)d.RootDirectory).ToList();
                    var drives = ScrollColumn();
                    foreach (var drive in items) Row(drives, drive);
                    return;
                }
                else
                {
                    var dir = new DirectoryInfo(path);
                    // Folders come first, then files, each newest first. Names starting with a dot
                    // and hidden entries are dropped before RowLimit applies, so the limit counts
                    // only visible entries.
                    items = dir.GetDirectories().OrderByDescending(d => d.LastWriteTime).Cast<FileSystemInfo>()
                        .Concat(dir.GetFiles().OrderByDescending(f => f.LastWriteTime))
                        .Where(i => !i.Name.StartsWith(".") && (i.Attributes & FileAttributes.Hidden) == 0)
                        .Take(RowLimit).ToList();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // An unreadable folder shows the same message as an empty one.
                items = new List<FileSystemInfo>();
            }
            var list = ScrollColumn();
            if (items.Count == 0)
            {
                var empty = ChatUI.Text(list, "Empty", ChatUI.UiFont(), 38, TextAnchor.MiddleCenter, Muted);
                // The message text goes through Loc.T.
                empty.text = Loc.T("Папка пуста");
                return;
            }
            foreach (var item in items) Row(list, item);
        }

        void Row(RectTransform list, FileSystemInfo item)
        {
            var row = ChatUI.Panel(list, "RowZone", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                new Color(1f, 1f, 1f, 0.04f));
            // Each row is 92 units tall inside the vertical layout.
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 92f;
            var btn = row.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // The full path is copied into a local so each row's click handler opens its own
            // entry.
            var target = item.FullName;
            // Opening from a row pushes the folder onto the history, so Close returns to the list.
            btn.onClick.AddListener(() => Open(target));
            // Folder names are drawn in the accent colour, files in the text colour.
            var name = ChatUI.Text(row, "Name", ChatUI.UiFont(), 36, TextAnchor.MiddleLeft,
                item is DirectoryInfo ? Neon : Ink);
            name.rectTransform.anchorMin = Vector2.zero;
            name.rectTransform.anchorMax = Vector2.one;
            name.rectTransform.offsetMin = new Vector2(24f, 0f);
            // The right 230 units are left free for the date.
            name.rectTransform.offsetMax = new Vector2(-230f, 0f);
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            name.verticalOverflow = VerticalWrapMode.Truncate;
            name.text = item.Name;
            var when = ChatUI.Text(row, "When", ChatUI.UiFont(), 28, TextAnchor.MiddleRight, Muted);
            when.rectTransform.anchorMin = Vector2.zero;
            when.rectTransform.anchorMax = Vector2.one;
            when.rectTransform.offsetMin = Vector2.zero;
            when.rectTransform.offsetMax = new Vector2(-24f, 0f);
            // Dates show as day.month.year.
            when.text = item.LastWriteTime.ToString("dd.MM.yyyy");
        }

        static string FileUri(string path) => new Uri(path).AbsoluteUri;

        class SeekArea : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Receives the clicked share of the bar's width, from 0 to 1.
            /// </summary>
            public Action<float> OnSeek;

            public void OnPointerClick(PointerEventData e)
            {
                var rt = (RectTransform)transform;
                // The screen point is converted into the bar's local space; clicks that cannot be
                // mapped are ignored.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var local))
                    return;
                // With xMin −500 and width 1000, a click at local x 0 gives (0+500)/1000 = 0.5.
                if (rt.rect.width > 0f) OnSeek?.Invoke(Mathf.Clamp01((local.x - rt.rect.xMin) / rt.rect.width));
            }
        }

        /// <summary>
        /// Callback type for EnumWindows; returning true keeps the enumeration going.
        /// </summary>
        delegate bool EnumProc(IntPtr h, IntPtr p);

        /// <summary>
        /// Called with −1 in OpenPage so any process may take the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int pid);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumProc f, IntPtr p);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr h);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool BringWindowToTop(IntPtr h);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        [DllImport("user32.dll")]
        static extern bool AttachThreadInput(uint a, uint b, bool on);

        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

        /// <summary>
        /// Maps each visible top-level window with one of two browser window class names and a
        /// non-empty title to that title.
        /// </summary>
        static Dictionary<IntPtr, string> BrowserWindows()
        {
            var found = new Dictionary<IntPtr, string>();
            // One 256-character buffer is reused for class names and titles, so its length is
            // reset before each read.
            var sb = new StringBuilder(256);
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                sb.Length = 0;
                GetClassName(h, sb, sb.Capacity);
                var cls = sb.ToString();
                // Windows of any other class are skipped; returning true keeps the enumeration
                // going.
                if (cls != "Chrome_WidgetWin_1" && cls != "MozillaWindowClass") return true;
                sb.Length = 0;
                GetWindowText(h, sb, sb.Capacity);
                if (sb.Length > 0) found[h] = sb.ToString();
                return true;
            }, IntPtr.Zero);
            return found;
        }

        static void BringNewBrowser(Dictionary<IntPtr, string> before)
        {
            // The polling runs on a background task so the Unity thread never waits.
            Task.Run(() =>
            {
                // Polls every 100 ms, 80 times, so it gives up after about 8 s.
                for (var i = 0; i < 80; i++)
                {
                    Thread.Sleep(100);
                    foreach (var pair in BrowserWindows())
                    {
                        string title;
                        // A window counts as new if its handle was absent before or its title has
                        // changed, which also catches a new tab in an existing window.
                        if (before.TryGetValue(pair.Key, out title) && title == pair.Value) continue;
                        var h = pair.Key;
                        if (IsIconic(h)) ShowWindow(h, 9); // SW_RESTORE — если там свёрнуто
                        var me = GetCurrentThreadId();
                        var front = GetWindowThreadProcessId(GetForegroundWindow(), out _);
                        // The current thread briefly attaches to the foreground window's input so
                        // the foreground change can take effect; it detaches afterwards.
                        var attached = front != 0 && front != me && AttachThreadInput(me, front, true);
                        BringWindowToTop(h);
                        SetForegroundWindow(h);
                        if (attached) AttachThreadInput(me, front, false);
                        // Only the first new window found is raised.
                        return;
                    }
                }
            });
        }

        internal static void OpenPage(string url)
        {
            // The windows are listed before the URL opens so BringNewBrowser can spot the one that
            // appears or changes.
            AllowSetForegroundWindow(-1);
            var before = BrowserWindows();
            Application.OpenURL(url);
            BringNewBrowser(before);
        }
    }
}
