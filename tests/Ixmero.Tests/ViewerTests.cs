// The viewer, the UI helpers and the Windows-only parts (issue 9), each reached the way the program reaches it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixmero.Tests
{
    /// <summary>
    /// Every test builds its own World and boots the program through it, so no state carries over,
    /// except the process environment, which tests clear in finally blocks. Input goes in through
    /// InputState, and each w.Step call runs frames so the program sees it. Scene elements are
    /// found by GameObject name, so renaming a label or panel in the program breaks these lookups.
    /// </summary>
    public class ViewerTests
    {
        // ---------------------------------------------------------------- helpers

        /// <summary>Boots the program and returns its viewer.</summary>
        static ShowViewer Boot(World w)
        {
            // The one step after booting lets the program's start-up run, so the viewer exists
            // before it is looked up.
            w.Boot();
            w.Step(0.1f);
            return Object.FindFirstObjectByType<ShowViewer>();
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder exists, so tests can call this twice for
        /// the same name, such as "media". A nested name like "list/a" also creates the folder
        /// inside "list".
        /// </summary>
        static string Dir(World w, string name) { var d = Path.Combine(w.Home, name); Directory.CreateDirectory(d); return d; }

        /// <summary>
        /// Matches on the GameObject name, not the shown text, and keeps hierarchy order, so the
        /// order checks on rows depend on the order the viewer builds them in.
        /// </summary>
        static List<string> Texts(Component under, string name)
            => under.GetComponentsInChildren<Text>().Where(t => t.name == name).Select(t => t.text).ToList();

        /// <summary>
        /// First throws when no element has the name, so a missing element fails the test at the
        /// lookup.
        /// </summary>
        static RectTransform Find(Component under, string name)
            => under.GetComponentsInChildren<RectTransform>().First(t => t.name == name);

        /// <summary>
        /// The corners run bottom-left, top-left, top-right, bottom-right, so averaging corners 0
        /// and 2 gives the centre. On the overlay canvases used here, world points are screen
        /// pixels.
        /// </summary>
        static Vector2 Centre(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }

        /// <summary>Moves the mouse to the point and clicks a button there, a frame for each step.</summary>
        static void Click(World w, Vector2 at, int button = 0)
        {
            // The pointer moves one frame before the press so the program has already seen the
            // hover at that point, and the last step is longer so the click's effects settle
            // before the caller asserts.
            InputState.MoveMouse(at);
            w.Step(0.02f, 0.02f);
            InputState.PressMouse(button);
            w.Step(0.02f, 0.02f);
            InputState.ReleaseMouse(button);
            w.Step(0.04f, 0.02f);
        }

        /// <summary>
        /// Press and release fall in separate frames, so code that checks for a key going down or
        /// coming up sees each once.
        /// </summary>
        static void Tap(World w, Key key)
        {
            InputState.PressKey(key);
            w.Step(0.02f, 0.02f);
            InputState.ReleaseKey(key);
            w.Step(0.02f, 0.02f);
        }

        /// <summary>Sets a setting for the managed side and for the native stand-ins, which read the process environment.</summary>
        static void Setting(string name, string value)
        {
            // On Linux the managed call only changes .NET's own copy of the environment, so setenv
            // or unsetenv also writes the C library's copy. A null value means remove, because
            // setenv cannot take null.
            Environment.SetEnvironmentVariable(name, value);
            if (value == null) unsetenv(name); else setenv(name, value, 1);
        }
        /// <summary>
        /// These bind to glibc by name, so the tests that use Setting run only on Linux.
        /// </summary>
        [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc.so.6")] static extern int unsetenv(string name);

        /// <summary>A screen canvas with a raycaster, as the chat window's.</summary>
        static RectTransform Canvas()
        {
            // With an overlay canvas, rect corners are screen points, and Click and At depend on
            // that. The raycaster lets pointer events reach its graphics.
            var go = new GameObject("Chat", typeof(RectTransform));
            go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            go.AddComponent<GraphicRaycaster>();
            return (RectTransform)go.transform;
        }

        /// <summary>A text view as the chat builds one: a panel taking the pointer, TextMouse on it, a ChatText label in it.</summary>
        static TextMouse View(RectTransform on, string text, bool editable)
        {
            // An 800 × 200 panel centred on the canvas with a clear colour, and the label
            // stretched to fill it. Rich text is on only for read-only views, so tags from
            // ChatText.Markup render there and an editable view shows its value as typed.
            var box = ChatUI.Panel(on, "Box", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(800f, 200f), Vector2.zero, Color.clear);
            var label = ChatText.Make(box, "Label", 40, TextAnchor.UpperLeft, Color.white);
            ChatUI.Stretch(label.rectTransform, Vector2.zero, Vector2.one);
            label.richText = !editable;
            label.text = text;
            var mouse = box.gameObject.AddComponent<TextMouse>();
            mouse.View = label;
            mouse.Editable = editable;
            return mouse;
        }

        /// <summary>The screen point on the left part of the character at a source index.</summary>
        static Vector2 At(TextMouse m, int index)
        {
            // characterInfo.index is the character's index in the source text, tags included, and
            // First throws for an index that renders no character, such as one inside a tag. The
            // point is 2 units right of the character's origin so the hit lands on that character
            // and not the one before it, at the middle height of its line.
            var t = (TMPro.TMP_Text)m.View;
            var c = t.textInfo.characterInfo.First(ci => ci.index == index);
            var line = t.textInfo.lineInfo[c.lineNumber];
            return t.rectTransform.TransformPoint(new Vector3(c.origin + 2f, (line.ascender + line.descender) * 0.5f, 0f));
        }

        /// <summary>
        /// The press happens at the start point and the move happens while the button is held, each
        /// in its own frame, so the drag is seen as starting where the press was.
        /// </summary>
        static void Drag(World w, Vector2 from, Vector2 to)
        {
            InputState.MoveMouse(from);
            w.Step(0.02f, 0.02f);
            InputState.PressMouse();
            w.Step(0.02f, 0.02f);
            InputState.MoveMouse(to);
            w.Step(0.02f, 0.02f);
            InputState.ReleaseMouse();
            w.Step(0.02f, 0.02f);
        }

        /// <summary>
        /// The modifier stays down for the whole tap and is released afterwards, so the key arrives
        /// with the modifier held.
        /// </summary>
        static void Chord(World w, Key with, Key key)
        {
            InputState.PressKey(with);
            Tap(w, key);
            InputState.ReleaseKey(with);
            w.Step(0.02f, 0.02f);
        }

        /// <summary>What the chat input does with its field: keys each frame, typed characters in, the value shown.</summary>
        sealed class Owner : MonoBehaviour
        {
            /// <summary>
            /// Set before the first frame; Start reads it.
            /// </summary>
            public TextMouse Field;
            /// <summary>
            /// Counts the frames in which Keys returned true; typed characters go through Type and
            /// are not counted here.
            /// </summary>
            public int Changes;
            /// <summary>
            /// Kept so OnDestroy removes the same delegate instance; a new lambda would not match
            /// and would stay on the keyboard.
            /// </summary>
            Action<char> _typed;
            void Start()
            {
                _typed = c => Field.Type(c);
                Keyboard.current.onTextInput += _typed;
                // Writing Value back into the label is what makes edits visible, so tests read the
                // label's text to check typing and pasting.
                Field.OnEdited = () => ((TMPro.TMP_Text)Field.View).text = Field.Value;
            }
            void Update() { if (Field.Keys()) Changes++; }
            void OnDestroy() => Keyboard.current.onTextInput -= _typed;
        }

        /// <summary>
        /// Writes each int as 4 bytes, most significant first; for example Be(1) gives 00 00 00 01.
        /// </summary>
        static byte[] Be(params int[] v) => v.SelectMany(x => new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }).ToArray();
        /// <summary>
        /// A box is a 4-byte size counting itself, a 4-character type, then the body, so an empty
        /// box is 8 bytes. type must be exactly 4 ASCII characters or the size would be wrong.
        /// </summary>
        static byte[] Box(string type, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return Be(8 + body.Length).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        /// <summary>An MP4 with only the boxes that tell its length, picture size and frames (no frames in it).</summary>
        static string Mp4(string path, int seconds, int width, int height, int fps = 25)
        {
            // mvhd sets a timescale of 1000 with a duration of seconds × 1000, and tkhd gives
            // width and height as 16.16 fixed point, hence the shift by 16. mdhd uses fps as its
            // timescale, and the single stts entry holds seconds × fps samples of one tick each,
            // so 10 s at 25 fps is 250 samples. The hdlr type "vide" marks the track as video.
            var moov = Box("moov", Box("mvhd", Be(0, 0, 0, 1000, seconds * 1000), new byte[80]),
                Box("trak", Box("tkhd", Be(0, 0, 0, 0, 0, 0), new byte[52], Be(width << 16, height << 16)),
                    Box("mdia", Box("mdhd", Be(0, 0, 0, fps, seconds * fps, 0)),
                        Box("hdlr", Be(0, 0), System.Text.Encoding.ASCII.GetBytes("vide"), new byte[12]),
                        Box("minf", Box("stbl", Box("stts", Be(0, 1, seconds * fps, 1)))))));
            // ftyp comes first and moov follows, and there is no media data box.
            File.WriteAllBytes(path, Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom"), Be(0)).Concat(moov).ToArray());
            return path;
        }

        /// <summary>A 16-bit mono WAV: a tone of the given loudness for the given seconds.</summary>
        static string Wav(string path, float seconds, int rate = 16000, float loud = 0.3f)
        {
            // The sample count is truncated, so 2 s at 16000 Hz gives 32000 samples. Each sample
            // is a 220 Hz sine scaled to loud × 32767, so 0.3 peaks near 9830.
            var pcm = new short[(int)(seconds * rate)];
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(loud * 32767 * Math.Sin(2 * Math.PI * 220 * i / rate));
            return World.Wav(path, pcm, rate);
        }

        /// <summary>
        /// Red rises with x and green with y, so every pixel differs.
        /// </summary>
        static string Png(string path, int width, int height)
        {
            var t = new Texture2D(width, height);
            // Wait.
            for (int x = 0; x < width; x++) for (int y = 0; y < height; y++) t.SetPixel(x, y, new Color(x / (float)width, y / (float)height, 0.5f));
            File.WriteAllBytes(path, t.EncodeToPNG());
            return path;
        }

        // ---------------------------------------------------------------- ShowViewer

        [Fact]
        public void FolderListsFoldersThenFilesNewestFirstAndARowOpens()
        {
            // Folders come before files and each group is sorted newest first, so b (2 days old)
            // precedes a (5 days). The dot-named .git and .env are left out of the list.
            using var w = new World();
            var v = Boot(w);
            var dir = Dir(w, "list");
            var now = DateTime.Now;
            foreach (var (name, days) in new[] { ("a", 5), ("b", 2), (".git", 0) })
                Directory.SetLastWriteTime(Dir(w, "list/" + name), now.AddDays(-days));
            foreach (var (name, days) in new[] { ("old.txt", 3), ("new.txt", 1), (".env", 0) })
            {
                File.WriteAllText(Path.Combine(dir, name), name);
                File.SetLastWriteTime(Path.Combine(dir, name), now.AddDays(-days));
            }

            v.Open(dir);
            w.Step(0.1f);
            Assert.True(v.IsOpen);
            Assert.Equal(new[] { "b", "a", "new.txt", "old.txt" }, Texts(v, "Name"));
            // The first row is b, written 2 days ago, shown as day.month.year.
            Assert.Equal(now.AddDays(-2).ToString("dd.MM.yyyy"), Texts(v, "When")[0]);
            Assert.All(v.GetComponentsInChildren<Text>().Where(t => t.name == "When"), t => Assert.Equal(TextAnchor.MiddleRight, t.alignment));   // in the right area, not over the name

            // Clicking a folder row opens it in place. Folder a has no entries, so its caption
            // shows its name and the Empty label appears.
            Click(w, Centre(v.GetComponentsInChildren<Text>().First(t => t.text == "a").rectTransform));
            Assert.Equal(new[] { "a" }, Texts(v, "Caption"));
            Assert.Equal(new[] { "Папка пуста" }, Texts(v, "Empty"));
        }

        /// <summary>
        /// The load finishes over frames, so the test waits for the texture. A 4 × 2 picture gives
        /// an aspect ratio of 4 / 2 = 2, and four Edge images make the frame.
        /// </summary>
        [Fact]
        public void PictureShowsInANeonFrame()
        {
            using var w = new World();
            var v = Boot(w);
            v.Open(Png(Path.Combine(Dir(w, "media"), "wide.png"), 4, 2));
            var img = v.GetComponentsInChildren<RawImage>().First(r => r.name == "Picture");
            Assert.True(w.RunUntil(() => img.texture != null));
            Assert.Equal((4, 2), (img.texture.width, img.texture.height));
            Assert.Equal(2f, img.GetComponent<AspectRatioFitter>().aspectRatio);
            Assert.Equal(4, v.GetComponentsInChildren<Image>().Count(i => i.name.StartsWith("Edge")));
            Assert.Equal(new[] { "wide.png" }, Texts(v, "Caption"));
        }

        /// <summary>
        /// The file holds 11999 x's, then "yz", then 500 q's, 12501 characters in all. The first
        /// 12000 end with "y", and " …" is added to show the cut, so "z" and the q's are never
        /// shown.
        /// </summary>
        [Fact]
        public void TextShowsItsFirst12000Characters()
        {
            using var w = new World();
            var v = Boot(w);
            var file = Path.Combine(Dir(w, "media"), "long.log");
            File.WriteAllText(file, new string('x', 11999) + "yz" + new string('q', 500));
            v.Open(file);
            w.Step(0.1f);
            Assert.Equal(new string('x', 11999) + "y …", Texts(v, "Body").Single());
        }

        /// <summary>
        /// After 1 s of play the Time label reads 0:01 of 0:10, and the mic is muted only while the
        /// video plays. Clicking 72% across the seek zone of a 10 s clip seeks to 10 × 0.72 = 7.2
        /// s, so the time lands in 7.1 to 7.3 and shows whole seconds as 0:07. Space toggles play
        /// and the mute together, and Escape closes the viewer and unmutes.
        /// </summary>
        [Fact]
        public void VideoPlaysWithTheMicMutedPausesSeeksAndGivesTheMicBack()
        {
            using var w = new World();
            var v = Boot(w);
            var client = Object.FindFirstObjectByType<AgentClient>();
            v.Open(Mp4(Path.Combine(Dir(w, "media"), "clip.mp4"), 10, 640, 360));
            w.Step(1f);
            var video = v.GetComponent<UnityEngine.Video.VideoPlayer>();
            Assert.True(video.isPlaying);
            Assert.True(client.MicMuted);
            Assert.Equal("0:01 / 0:10", Texts(v, "Time").Single());

            Tap(w, Key.Space);
            Assert.False(video.isPlaying);
            Assert.False(client.MicMuted);

            var zone = Find(v, "SeekZone");
            var c = new Vector3[4];
            zone.GetWorldCorners(c);
            Click(w, new Vector2(c[0].x + (c[2].x - c[0].x) * 0.72f, (c[0].y + c[2].y) * 0.5f));
            Assert.InRange(video.time, 7.1, 7.3);
            Assert.Equal("0:07 / 0:10", Texts(v, "Time").Single());

            Tap(w, Key.Space);
            Assert.True(client.MicMuted);
            Tap(w, Key.Escape);
            Assert.False(v.IsOpen);
            Assert.False(client.MicMuted);
        }

        /// <summary>
        /// The sound lasts 2 s. After 1 s the bar's Fill reaches about 1 / 2 of the width. After
        /// another 1.5 s, 2.5 s in total, the sound has ended: the viewer stays open but the mic is
        /// unmuted.
        /// </summary>
        [Fact]
        public void SoundPlaysWithASeekBarAndTheMicComesBackWhenItEnds()
        {
            using var w = new World();
            var v = Boot(w);
            var client = Object.FindFirstObjectByType<AgentClient>();
            v.Open(Wav(Path.Combine(Dir(w, "media"), "song.wav"), 2f));
            // The AudioSource is added only once the file has loaded, so the wait checks that it
            // exists before checking that it plays.
            Assert.True(w.RunUntil(() => v.GetComponent<AudioSource>() != null && v.GetComponent<AudioSource>().isPlaying));
            w.Step(1f);
            Assert.True(client.MicMuted);
            Assert.Equal("0:01 / 0:02", Texts(v, "Time").Single());
            Assert.InRange(Find(v, "Fill").anchorMax.x, 0.45f, 0.6f);
            w.Step(1.5f);
            Assert.True(v.IsOpen);
            Assert.False(client.MicMuted);
        }

        /// <summary>
        /// A 1280 × 720 clip in the corner stage is 1032 wide, so its height is 1032 × 720 / 1280 =
        /// 580.5.
        /// </summary>
        [Fact]
        public void CornerViewSitsAtTheTopAndFlipsToFullAndBackKeepingThePlace()
        {
            using var w = new World();
            var v = Boot(w);
            v.OpenPip(Mp4(Path.Combine(Dir(w, "media"), "clip.mp4"), 20, 1280, 720));
            w.Step(2f);
            var video = v.GetComponent<UnityEngine.Video.VideoPlayer>();
            Assert.True(video.isPlaying);
            var stage = Find(v, "Stage");
            Assert.Equal(new Vector2(1032f, 580.5f), stage.sizeDelta);
            // The bottom of the corner view is 1920 minus 200 minus the stage height: 1920 − 200 −
            // 580.5 = 1139.5. Covers is static and reports only the stage area, so a point below
            // it is free.
            Assert.Equal(1920f - 200f - 580.5f, v.PipBottomScreenY(), 2);
            Assert.False(ShowViewer.Covers(new Vector2(540f, 200f)));
            Assert.True(ShowViewer.Covers(new Vector2(540f, 1500f)));

            // Flipping to full size stretches the stage by its anchors, so sizeDelta becomes zero
            // and PipBottomScreenY reports −1. The player is fetched again after the flip, and its
            // time stays near the 2 s already played.
            Click(w, Centre(Find(v, "Flip")));
            w.Step(0.2f);
            Assert.Equal(Vector2.zero, stage.sizeDelta);
            Assert.Equal(-1f, v.PipBottomScreenY());
            Assert.True(ShowViewer.Covers(new Vector2(540f, 200f)));
            video = v.GetComponent<UnityEngine.Video.VideoPlayer>();
            Assert.True(video.isPlaying);
            Assert.InRange(video.time, 2.0, 2.6);

            Click(w, Centre(Find(v, "Flip")));
            w.Step(0.2f);
            Assert.Equal(new Vector2(1032f, 580.5f), stage.sizeDelta);
            Assert.InRange(v.GetComponent<UnityEngine.Video.VideoPlayer>().time, 2.2, 2.9);

            // A sound opened in the corner keeps its position when Expand reopens it full size:
            // about 1 s in.
            v.OpenPip(Wav(Path.Combine(Dir(w, "media"), "song.wav"), 4f));   // a sound keeps its place too
            Assert.True(w.RunUntil(() => v.GetComponent<AudioSource>() is AudioSource a && a.isPlaying));
            w.Step(1f);
            Click(w, Centre(Find(v, "Expand")));
            Assert.True(w.RunUntil(() => v.GetComponent<AudioSource>() is AudioSource a && a.isPlaying));
            Assert.InRange(v.GetComponent<AudioSource>().time, 0.9, 1.5);
        }

        /// <summary>
        /// Clicking the backdrop or pressing Escape closes the top item and shows the one opened
        /// before it, here notes.txt behind pic.png. Dismiss clears that history, so after it
        /// Escape closes the viewer entirely instead of going back to the folder.
        /// </summary>
        [Fact]
        public void CloseStepsBackThroughHistoryAndDismissDropsIt()
        {
            using var w = new World();
            var v = Boot(w);
            var dir = Dir(w, "media");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "notes");
            v.Open(Path.Combine(dir, "notes.txt"));
            v.Open(Png(Path.Combine(dir, "pic.png"), 2, 2));
            w.Step(0.1f);
            Click(w, new Vector2(20f, 20f));          // the backdrop
            Assert.Equal(new[] { "notes.txt" }, Texts(v, "Caption"));
            Tap(w, Key.Escape);
            Assert.False(v.IsOpen);
            Assert.False(ShowViewer.Covers(new Vector2(540f, 960f)));

            v.Open(Path.Combine(dir, "pic.png"));
            v.Open(dir);
            v.Dismiss();
            v.Open(Path.Combine(dir, "notes.txt"));
            w.Step(0.1f);
            Tap(w, Key.Escape);
            Assert.False(v.IsOpen);
        }

        /// <summary>
        /// "computer:" lists drives; on Linux the only root is "/". Opening it shows its entries,
        /// including tmp, and Escape returns to the drive list.
        /// </summary>
        [Fact]
        public void ComputerListsTheDrivesAndOpensOne()
        {
            using var w = new World();
            var v = Boot(w);
            v.Open("computer:");
            w.Step(0.1f);
            Assert.Contains("/", Texts(v, "Name"));
            Click(w, Centre(v.GetComponentsInChildren<Text>().First(t => t.name == "Name" && t.text == "/").rectTransform));
            Assert.Contains("tmp", Texts(v, "Name"));
            Tap(w, Key.Escape);
            Assert.Contains("/", Texts(v, "Name"));
        }

        /// <summary>
        /// KindOfExtension ignores case, and null gives Other. Every file here contains the same
        /// plain text, so only the extension decides how it is opened. Handed checks the log for
        /// the file's URI in AbsoluteUri form.
        /// </summary>
        [Fact]
        public void OpenHandsProgramsUnknownAndBrokenFilesToTheSystemAndSkipsMissingOnes()
        {
            using var w = new World();
            var v = Boot(w);
            var dir = Dir(w, "kinds");
            string Put(string name) { var p = Path.Combine(dir, name); File.WriteAllText(p, "not what it says"); return p; }
            bool Handed(string target) => w.Logged("Application.OpenURL: " + new Uri(target).AbsoluteUri);
            Assert.Equal(ShowViewer.Kind.Video, ShowViewer.KindOfExtension(".MOV"));
            Assert.Equal(ShowViewer.Kind.Text, ShowViewer.KindOfExtension(".Json"));
            Assert.Equal(ShowViewer.Kind.Other, ShowViewer.KindOfExtension(null));

            // For a program, only its containing folder goes to the system; the program itself
            // does not.
            v.Open(Put("setup.EXE"));                               // a program: only its folder opens
            Assert.True(Handed(dir));
            Assert.False(Handed(Path.Combine(dir, "setup.EXE")));
            v.Open(Put("data.bin"));                                // unknown: the system's handler
            Assert.True(Handed(Path.Combine(dir, "data.bin")));
            // A path that does not exist is not passed on at all.
            v.Open(Path.Combine(dir, "missing.txt"));
            Assert.False(Handed(Path.Combine(dir, "missing.txt")));
            // A web address goes to the system as it is, and the viewer stays closed.
            v.Open("https://example.org/x");
            Assert.True(w.Logged("Application.OpenURL: https://example.org/x"));
            Assert.False(v.IsOpen);

            // These files claim to be media but cannot load, so the viewer hands each one to the
            // system within 5 s and stays closed.
            foreach (var broken in new[] { Put("broken.mp4"), Put("broken.png"), Put("broken.ogg") })
            {
                v.Open(broken);
                Assert.True(w.RunUntil(() => Handed(broken), 5f), broken);
                Assert.False(v.IsOpen);
            }
        }

        /// <summary>
        /// The file named by STANDIN_WINDOWS holds one tab-separated line per window: class, title,
        /// then a flag column. Opening the page hands it to the system. When a window titled with
        /// the page's name appears, the expected text shows the flag moving from the Notepad line
        /// to that window's line.
        /// </summary>
        [Fact]
        public void PagesGoToTheBrowserWhoseNewWindowIsRaised()
        {
            using var w = new World();
            var v = Boot(w);
            var windows = Path.Combine(w.Home, "windows.txt");
            // The text is written to a side file and moved over the original, so a reader never
            // sees a half-written list.
            void Desktop(string text) { File.WriteAllText(windows + ".new", text); File.Move(windows + ".new", windows, true); }
            Desktop("Notepad\tnotes - Notepad\tf\nChrome_WidgetWin_1\tNew Tab - Chromium\tm\n");
            Setting("STANDIN_WINDOWS", windows);
            try
            {
                // Pages opened by earlier tests still watch for a new browser window for 8 s: let them find one, then start over.
                System.Threading.Thread.Sleep(300);
                Desktop("Notepad\tnotes - Notepad\tf\nChrome_WidgetWin_1\tNew Tab - Chromium\tm\n");
                var page = Path.Combine(Dir(w, "docs"), "guide.html");
                File.WriteAllText(page, "<html></html>");
                v.Open(page);
                Assert.True(w.Logged("Application.OpenURL: " + new Uri(page).AbsoluteUri));
                Assert.False(v.IsOpen);
                Desktop("Notepad\tnotes - Notepad\tf\nChrome_WidgetWin_1\tguide.html - Chromium\tm\n");
                // Polls for up to 5 s, because the window is raised on another thread after Open
                // returns.
                var until = DateTime.Now.AddSeconds(5);
                while (!File.ReadAllText(windows).Contains("Chromium\tf") && DateTime.Now < until) System.Threading.Thread.Sleep(50);
                Assert.Equal("Notepad\tnotes - Notepad\t\nChrome_WidgetWin_1\tguide.html - Chromium\tf\n", File.ReadAllText(windows));
            }
            finally { Setting("STANDIN_WINDOWS", null); }
        }

        // ---------------------------------------------------------------- UI helpers

        [Fact]
        public void ChatLabelShowsMarkupWithLinksAndPlainGivesItsText()
        {
            // MiddleCenter maps to TextMeshPro's Center, and the label uses the shared ChatText
            // font. Markup turns the markdown link into one link tag whose ID is the URL. Plain
            // strips the tags but keeps "&", "<" and the bullet.
            using var w = new World();
            Boot(w);
            var label = ChatText.Make(Canvas(), "Reply", 40, TextAnchor.MiddleCenter, Color.white);
            Assert.Same(ChatText.Font(), label.font);
            Assert.Equal(TMPro.TextAlignmentOptions.Center, label.alignment);
            label.rectTransform.sizeDelta = new Vector2(900f, 300f);
            label.richText = true;
            label.text = ChatText.Markup("## Plan\n- read **the** [guide](https://example.org/guide) & a < b");
            w.Step(0.1f);
            Assert.Equal(1, label.textInfo.linkCount);
            Assert.Equal("https://example.org/guide", label.textInfo.linkInfo[0].GetLinkID());
            Assert.Equal("Plan\n• read the guide & a < b", ChatText.Plain(label.text));
        }

        /// <summary>
        /// Headings become bold. A "*" or "-" list marker becomes a bullet and keeps its indent.
        /// "**" with spaces inside and "*" between letters stay literal. A "&lt;" in code is
        /// wrapped in noparse. A bare URL becomes a link without its trailing period or surrounding
        /// parentheses, and stays a link inside bold or italic. A markdown link whose target is not
        /// a URL keeps only its label. "==" marks a highlight. Of the cues, a banner becomes bold
        /// text, an icon becomes its glyph and a dance leaves nothing.
        /// </summary>
        [Theory]
        [InlineData("# Title", "<b>Title</b>")]
        [InlineData("  * one\n- two", "  • one\n• two")]
        [InlineData("**bold** and ** spaced ** and *it* but a*b*c", "<b>bold</b> and ** spaced ** and <i>it</i> but a*b*c")]
        [InlineData("run `a<b`", "run <color=#8FEFFF>a<noparse><</noparse>b</color>")]
        [InlineData("see https://a.org/x.", "see <link=\"https://a.org/x\"><color=#8FEFFF><u>https://a.org/x</u></color></link>.")]
        [InlineData("**https://a.org** *https://b.org*", "<b><link=\"https://a.org\"><color=#8FEFFF><u>https://a.org</u></color></link></b> <i><link=\"https://b.org\"><color=#8FEFFF><u>https://b.org</u></color></link></i>")]
        [InlineData("(https://a.org) [doc](notes.txt)", "(<link=\"https://a.org\"><color=#8FEFFF><u>https://a.org</u></color></link>) doc")]
        [InlineData("==note==", "<mark=#1FB4FF55>note</mark>")]
        [InlineData("[[banner: News]][[icon: ☀]][[dance: hiphop]]", "<b>News</b>☀")]
        public void MarkupTurnsMarkdownAndCuesIntoTags(string source, string tagged)
        {
            Assert.Equal(tagged, ChatText.Markup(source));
        }

        /// <summary>
        /// Indices are into the tagged source: "Read " is 0 to 4 and "&lt;b&gt;" is 5 to 7, so
        /// index 8 is the "t" of "this".
        /// </summary>
        [Fact]
        public void ReadOnlyTextSelectsCopiesHasAMenuAndOpensLinks()
        {
            using var w = new World();
            Boot(w);
            var m = View(Canvas(), ChatText.Markup("Read **this** at https://example.org now"), false);
            w.Step(0.1f);

            Drag(w, At(m, 0), At(m, 4));
            Assert.Equal("Read", m.Selected);
            Chord(w, Key.LeftCtrl, Key.C);
            Assert.Equal("Read", GUIUtility.systemCopyBuffer);

            // The pause keeps these clicks from counting as one run with the earlier ones. Two
            // clicks select the word, a third selects all, and the selection comes back without
            // tags.
            w.Step(0.5f);
            Click(w, At(m, 8));
            Click(w, At(m, 8));
            Assert.Equal("this", m.Selected);
            Click(w, At(m, 8));
            Assert.Equal("Read this at https://example.org now", m.Selected);

            w.Step(0.5f);
            Click(w, At(m, 0));
            // Button 1 opens the context menu. The item's colour flashes to alpha 0.28 on press
            // and fades, and the release runs the item and closes the menu.
            Click(w, At(m, 0), 1);
            var item = Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Single(t => t.text == "Выделить всё").transform.parent;
            Assert.Contains(Object.FindObjectsByType<Text>(FindObjectsSortMode.None), t => t.text == "Копировать всё");
            InputState.MoveMouse(Centre((RectTransform)item));
            w.Step(0.02f, 0.02f);
            InputState.PressMouse();
            w.Step(0.02f, 0.02f);
            Assert.InRange(item.GetComponent<Image>().color.a, 0.2f, 0.28f);   // the flash, fading from 0.28
            InputState.ReleaseMouse();
            w.Step(0.04f, 0.02f);
            Assert.DoesNotContain(Object.FindObjectsByType<Text>(FindObjectsSortMode.None), t => t.text == "Выделить всё");
            Assert.Equal("Read this at https://example.org now", m.Selected);

            // LastIndexOf finds "example" in the shown link text, not in the link attribute before
            // it; the attribute renders no characters, so At would throw there.
            Click(w, At(m, ((TMPro.TMP_Text)m.View).text.LastIndexOf("example")));
            Assert.True(w.Logged("Application.OpenURL: https://example.org"));
        }

        [Fact]
        public void EditableTextTakesTypingAndCutsAndPastesFromItsMenu()
        {
            using var w = new World();
            Boot(w);
            // Owner wires the keyboard into the field, so a typed "," goes through Type and
            // OnEdited and appears in the label.
            var m = View(Canvas(), "hello world", true);
            var owner = m.gameObject.AddComponent<Owner>();
            owner.Field = m;
            m.Set("hello world");
            w.Step(0.1f);
            Click(w, At(m, 5));
            InputState.Type(",");
            w.Step(0.04f, 0.02f);
            Assert.Equal("hello, world", ((TMPro.TMP_Text)m.View).text);

            // Dragging 40 units past the last character still selects through the end, which gives
            // "world".
            Drag(w, At(m, 7), At(m, 11) + new Vector2(40f, 0f));
            Assert.Equal("world", m.Selected);
            Click(w, At(m, 7), 1);
            Click(w, Centre((RectTransform)Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Single(t => t.text == "Вырезать").transform.parent));
            Assert.Equal("hello, ", m.Value);
            Assert.Equal("world", GUIUtility.systemCopyBuffer);
            // The assertion shows the paste landing at the end, where the cut left the caret,
            // rather than at the right-clicked point.
            Click(w, At(m, 0), 1);
            Click(w, Centre((RectTransform)Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Single(t => t.text == "Вставить").transform.parent));
            Assert.Equal("hello, world", ((TMPro.TMP_Text)m.View).text);
        }

        /// <summary>
        /// From the end of "one two  three", Ctrl+Backspace removes "three". From Home, Ctrl+Delete
        /// removes "one " with its space. Shift+End then Shift+Left selects "two ". A plain Left
        /// puts the caret at 0, so "x" goes first.
        /// </summary>
        [Fact]
        public void EditableKeysMoveSelectDeleteRepeatAndReportChanges()
        {
            using var w = new World();
            Boot(w);
            var m = View(Canvas(), "", true);
            var owner = m.gameObject.AddComponent<Owner>();
            owner.Field = m;
            m.Set("one two  three");
            m.Focus();
            w.Step(0.1f);

            Chord(w, Key.LeftCtrl, Key.Backspace);                 // the word before, from the end
            Assert.Equal("one two  ", m.Value);
            Tap(w, Key.Home);
            Chord(w, Key.LeftCtrl, Key.Delete);                    // the word after, with its spaces
            Assert.Equal("two  ", m.Value);
            Chord(w, Key.LeftShift, Key.End);
            Chord(w, Key.LeftShift, Key.LeftArrow);
            Assert.Equal("two ", m.Selected);
            Tap(w, Key.LeftArrow);                                 // collapses to the near edge
            InputState.Type("x");
            w.Step(0.02f, 0.02f);
            Assert.Equal("xtwo  ", m.Value);
            // Only the two Ctrl deletions count. The typed "x" arrives through text input, not
            // through Keys.
            Assert.Equal(2, owner.Changes);

            m.SelectAll();
            GUIUtility.systemCopyBuffer = "abcdef";
            // The paste still counts as a change even though the value keeps its length of 6.
            Chord(w, Key.LeftCtrl, Key.V);                          // same length as the selection it replaces
            Assert.Equal("abcdef", m.Value);
            Assert.Equal(3, owner.Changes);

            // Holding Backspace removes one character at once. After 0.4 s the repeat has not
            // started, so 39 remain. After 0.8 s repeating has begun, leaving somewhere between 25
            // and 37.
            m.Set(new string('z', 40));
            InputState.PressKey(Key.Backspace);
            w.Step(0.4f, 0.02f);
            Assert.Equal(39, m.Value.Length);                      // one, until the repeat starts
            w.Step(0.4f, 0.02f);
            InputState.ReleaseKey(Key.Backspace);
            Assert.InRange(m.Value.Length, 25, 37);

            // Insert cuts what it adds so the value stays within MaxLength: selecting all and
            // inserting 15 characters keeps the first 10.
            m.MaxLength = 10;
            m.Set("0123456789ABC");
            m.SelectAll();
            m.Insert("short-long-text");
            Assert.Equal("short-long", m.Value);
        }

        /// <summary>
        /// Unknown names and null give no icon. Get returns the same texture each time for a name
        /// and still returns a texture after the cached one is destroyed. The tile is 256 × 256
        /// with a transparent rounded corner, a white band at (128, 166) and an opaque red-dominant
        /// tile at (128, 40).
        /// </summary>
        [Fact]
        public void AppIconsDrawTilesWithAGlyphAndKeepThem()
        {
            Assert.False(AppIcons.Has("weather"));
            Assert.False(AppIcons.Has(null));
            Assert.Null(AppIcons.Get("weather"));
            var icon = AppIcons.Get("calendar");
            Assert.Same(icon, AppIcons.Get("calendar"));
            Assert.Equal((256, 256), (icon.width, icon.height));
            Assert.Equal(0f, icon.GetPixel(0, 0).a);                       // outside the rounded corner
            Assert.Equal(Color.white, icon.GetPixel(128, 166));             // the calendar's header band
            var tile = icon.GetPixel(128, 40);
            Assert.Equal(1f, tile.a);
            Assert.True(tile.r > tile.b && tile.g < 0.5f);                 // the red tile, no glyph there
            Object.DestroyImmediate(icon);
            Assert.NotNull(AppIcons.Get("calendar"));
        }

        // ---------------------------------------------------------------- Windows-only parts

        [Fact]
        public void ClipboardGivesCopiedFilesOrSavesACopiedImageAsPng()
        {
            // HOME points at the test's home so screenshots are saved under its Pictures folder,
            // and the old value comes back in finally.
            using var w = new World();
            var home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", w.Home);
            Directory.CreateDirectory(Path.Combine(w.Home, "Pictures"));
            try
            {
                // With no clipboard setting there is no media and Take gives an empty list.
                Setting("STANDIN_CLIPBOARD", null);
                Assert.False(ClipboardFiles.HasMedia());
                Assert.Empty(ClipboardFiles.Take());

                var a = Path.Combine(w.Home, "отчёт.txt");
                var b = Path.Combine(w.Home, "photo.jpg");
                // A files entry gives its paths in order, including a Cyrillic name.
                Setting("STANDIN_CLIPBOARD", "files:" + a + ";" + b);
                Assert.True(ClipboardFiles.HasMedia());
                Assert.Equal(new[] { a, b }, ClipboardFiles.Take());

                var png = Png(Path.Combine(w.Home, "shot.png"), 3, 2);
                // A PNG on the clipboard is saved unchanged under Pictures/Ixmero, with a name
                // starting "screenshot-".
                Setting("STANDIN_CLIPBOARD", "image:" + png);
                var saved = ClipboardFiles.Take().Single();
                Assert.StartsWith(Path.Combine(w.Home, "Pictures", "Ixmero", "screenshot-"), saved);
                Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(saved));

                // A 32-bit top-down DIB with bit-field masks after its 40-byte header and no alpha: 2 × 2,
                // top row red, green; bottom row blue, white.
                var dib = new List<byte>();
                // A negative height, −2 here, marks a top-down DIB. A compression value of 3 means
                // the bit-field masks follow the 40-byte header.
                foreach (var v in new[] { 40, 2, -2 }) dib.AddRange(BitConverter.GetBytes(v));
                dib.AddRange(BitConverter.GetBytes((short)1)); dib.AddRange(BitConverter.GetBytes((short)32));
                dib.AddRange(BitConverter.GetBytes(3)); dib.AddRange(new byte[20]);
                foreach (var mask in new[] { 0xFF0000, 0xFF00, 0xFF }) dib.AddRange(BitConverter.GetBytes(mask));
                // Pixel bytes are in blue, green, red, unused order, 4 per pixel, top row first.
                dib.AddRange(new byte[] { 0, 0, 255, 0, 0, 255, 0, 0, 255, 0, 0, 0, 255, 255, 255, 0 });
                var bmp = Path.Combine(w.Home, "shot.bmp");
                // "BM" plus 12 bytes makes the 14-byte file header in front of the DIB.
                File.WriteAllBytes(bmp, new byte[] { (byte)'B', (byte)'M' }.Concat(new byte[12]).Concat(dib).ToArray());
                Setting("STANDIN_CLIPBOARD", "image:" + bmp);
                var tex = new Texture2D(1, 1);
                // In a Texture2D, y = 0 is the bottom row, so the DIB's top row is read at y = 1.
                Assert.True(tex.LoadImage(File.ReadAllBytes(ClipboardFiles.Take().Single())));
                Assert.Equal(new Color(1f, 0f, 0f), tex.GetPixel(0, 1));
                Assert.Equal(new Color(0f, 1f, 0f), tex.GetPixel(1, 1));
                Assert.Equal(new Color(0f, 0f, 1f), tex.GetPixel(0, 0));
                Assert.Equal(Color.white, tex.GetPixel(1, 0));
            }
            finally
            {
                Setting("STANDIN_CLIPBOARD", null);
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        [Fact]
        public void MicrophoneRunsThroughTheWindowsEchoCanceller()
        {
            // A sine's RMS is its peak divided by √2, so 0.02 gives 0.0141, and 0.0141 × 12 ≈ 0.17
            // lies within the checked range of 0.15 to 0.19. The file lasts 1.5 s, after which the
            // level falls below 0.01.
            using var w = new World();
            // 0.02 loud: rms 0.0141, which the level meter shows ×12
            Setting("STANDIN_MIC_WAV", Wav(Path.Combine(w.Home, "mic.wav"), 1.5f, 44100, 0.02f));
            try
            {
                w.Boot();
                var client = Object.FindFirstObjectByType<AgentClient>();
                Assert.True(w.RunUntil(() => client.MicLevel > 0.15f, 5f));
                Assert.True(w.Logged("слушаю через эхоподавитель Windows"));
                Assert.InRange(client.MicLevel, 0.15f, 0.19f);
                Assert.True(w.RunUntil(() => client.MicLevel < 0.01f, 5f));   // the file has ended: silence
                // Turning the mic off leaves the client not listening.
                client.SetMic(false);
                Assert.False(client.Listening);
            }
            finally { Setting("STANDIN_MIC_WAV", null); }
        }

        [Fact]
        public void WithoutACaptureDeviceTheEchoCancellerFailsAndTheClientFallsBack()
        {
            // With no mic WAV set there is no capture device. The log shows the echo canceller
            // failing, the fallback to Unity's Microphone, then the missing-microphone line, and
            // the client ends up not listening.
            using var w = new World();
            Setting("STANDIN_MIC_WAV", null);
            w.Boot();
            w.Step(0.2f);
            Assert.True(w.Logged("[WinAecMic] не завёлся"));
            Assert.True(w.Logged("откатываюсь на Unity Microphone"));
            Assert.True(w.Logged("микрофона нет"));
            Assert.False(Object.FindFirstObjectByType<AgentClient>().Listening);
        }
    }
}
