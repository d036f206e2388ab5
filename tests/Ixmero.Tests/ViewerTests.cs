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
    public class ViewerTests
    {
        // ---------------------------------------------------------------- helpers

        /// <summary>Boots the program with an event system (the chat window's part) and returns its viewer.</summary>
        static ShowViewer Boot(World w)
        {
            w.Boot();
            ChatUI.EnsureEventSystem();
            w.Step(0.1f);
            return Object.FindFirstObjectByType<ShowViewer>();
        }

        static string Dir(World w, string name) { var d = Path.Combine(w.Home, name); Directory.CreateDirectory(d); return d; }

        static List<string> Texts(Component under, string name)
            => under.GetComponentsInChildren<Text>().Where(t => t.name == name).Select(t => t.text).ToList();

        static RectTransform Find(Component under, string name)
            => under.GetComponentsInChildren<RectTransform>().First(t => t.name == name);

        static Vector2 Centre(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }

        /// <summary>Moves the mouse to the point and clicks a button there, a frame for each step.</summary>
        static void Click(World w, Vector2 at, int button = 0)
        {
            InputState.MoveMouse(at);
            w.Step(0.02f, 0.02f);
            InputState.PressMouse(button);
            w.Step(0.02f, 0.02f);
            InputState.ReleaseMouse(button);
            w.Step(0.04f, 0.02f);
        }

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
            Environment.SetEnvironmentVariable(name, value);
            if (value == null) unsetenv(name); else setenv(name, value, 1);
        }
        [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc.so.6")] static extern int unsetenv(string name);

        static byte[] Be(params int[] v) => v.SelectMany(x => new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }).ToArray();
        static byte[] Box(string type, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return Be(8 + body.Length).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        /// <summary>An MP4 with only the boxes that tell its length, picture size and frames (no frames in it).</summary>
        static string Mp4(string path, int seconds, int width, int height, int fps = 25)
        {
            var moov = Box("moov", Box("mvhd", Be(0, 0, 0, 1000, seconds * 1000), new byte[80]),
                Box("trak", Box("tkhd", Be(0, 0, 0, 0, 0, 0), new byte[52], Be(width << 16, height << 16)),
                    Box("mdia", Box("mdhd", Be(0, 0, 0, fps, seconds * fps, 0)),
                        Box("hdlr", Be(0, 0), System.Text.Encoding.ASCII.GetBytes("vide"), new byte[12]),
                        Box("minf", Box("stbl", Box("stts", Be(0, 1, seconds * fps, 1)))))));
            File.WriteAllBytes(path, Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom"), Be(0)).Concat(moov).ToArray());
            return path;
        }

        /// <summary>A 16-bit mono WAV: a tone of the given loudness for the given seconds.</summary>
        static string Wav(string path, float seconds, int rate = 16000, float loud = 0.3f)
        {
            int n = (int)(seconds * rate);
            using var bw = new BinaryWriter(File.Create(path));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + n * 2); bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data")); bw.Write(n * 2);
            for (int i = 0; i < n; i++) bw.Write((short)(loud * 32767 * Math.Sin(2 * Math.PI * 220 * i / rate)));
            return path;
        }

        static string Png(string path, int width, int height)
        {
            var t = new Texture2D(width, height);
            for (int x = 0; x < width; x++) for (int y = 0; y < height; y++) t.SetPixel(x, y, new Color(x / (float)width, y / (float)height, 0.5f));
            File.WriteAllBytes(path, t.EncodeToPNG());
            return path;
        }

        // ---------------------------------------------------------------- ShowViewer

        [Fact]
        public void FolderListsFoldersThenFilesNewestFirstAndARowOpens()
        {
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
            Assert.Equal(now.AddDays(-2).ToString("dd.MM.yyyy"), Texts(v, "When")[0]);

            Click(w, Centre(v.GetComponentsInChildren<Text>().First(t => t.text == "a").rectTransform));
            Assert.Equal(new[] { "a" }, Texts(v, "Caption"));
            Assert.Equal(new[] { "Папка пуста" }, Texts(v, "Empty"));
        }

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
            Click(w, new Vector2(c[0].x + (c[2].x - c[0].x) * 0.75f, (c[0].y + c[2].y) * 0.5f));
            Assert.InRange(video.time, 7.4, 7.6);
            Assert.Equal("0:07 / 0:10", Texts(v, "Time").Single());

            Tap(w, Key.Space);
            Assert.True(client.MicMuted);
            Tap(w, Key.Escape);
            Assert.False(v.IsOpen);
            Assert.False(client.MicMuted);
        }

        [Fact]
        public void SoundPlaysWithASeekBarAndTheMicComesBackWhenItEnds()
        {
            using var w = new World();
            var v = Boot(w);
            var client = Object.FindFirstObjectByType<AgentClient>();
            v.Open(Wav(Path.Combine(Dir(w, "media"), "song.wav"), 2f));
            Assert.True(w.RunUntil(() => v.GetComponent<AudioSource>() != null && v.GetComponent<AudioSource>().isPlaying));
            w.Step(1f);
            Assert.True(client.MicMuted);
            Assert.Equal("0:01 / 0:02", Texts(v, "Time").Single());
            Assert.InRange(Find(v, "Fill").anchorMax.x, 0.45f, 0.6f);
            w.Step(1.5f);
            Assert.True(v.IsOpen);
            Assert.False(client.MicMuted);
        }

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
            Assert.Equal(1920f - 200f - 580.5f, v.PipBottomScreenY(), 2);
            Assert.False(ShowViewer.Covers(new Vector2(540f, 200f)));
            Assert.True(ShowViewer.Covers(new Vector2(540f, 1500f)));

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
        }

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

        [Fact]
        public void PagesGoToTheBrowserWhoseNewWindowIsRaised()
        {
            using var w = new World();
            var v = Boot(w);
            var windows = Path.Combine(w.Home, "windows.txt");
            void Desktop(string text) { File.WriteAllText(windows + ".new", text); File.Move(windows + ".new", windows, true); }
            Desktop("Notepad\tnotes - Notepad\tf\nChrome_WidgetWin_1\tNew Tab - Chromium\tm\n");
            Setting("STANDIN_WINDOWS", windows);
            try
            {
                var page = Path.Combine(Dir(w, "docs"), "guide.html");
                File.WriteAllText(page, "<html></html>");
                v.Open(page);
                Assert.True(w.Logged("Application.OpenURL: " + new Uri(page).AbsoluteUri));
                Assert.False(v.IsOpen);
                Desktop("Notepad\tnotes - Notepad\tf\nChrome_WidgetWin_1\tguide.html - Chromium\tm\n");
                var until = DateTime.Now.AddSeconds(5);
                while (!File.ReadAllText(windows).Contains("Chromium\tf") && DateTime.Now < until) System.Threading.Thread.Sleep(50);
                Assert.Equal("Notepad\tnotes - Notepad\t\nChrome_WidgetWin_1\tguide.html - Chromium\tf\n", File.ReadAllText(windows));
            }
            finally { Setting("STANDIN_WINDOWS", null); }
        }
    }
}
