// Stand-in for Unity's VideoPlayer: shows no picture, but keeps time and frames. Prepare reads an MP4/MOV file's
// boxes (duration, picture size, frame count) on the next frame; other files report an error. Playing advances
// time with the frame clock (Host.Ticks) and stops at the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        static readonly HashSet<VideoPlayer> s_live = new HashSet<VideoPlayer>();
        static VideoPlayer()
        {
            Host.Ticks += Tick;
            Host.Resetting += () => s_live.Clear();
        }

        bool m_preparing, m_prepared, m_playing, m_playWanted;
        int m_askedFrame;
        double m_time, m_length, m_fps;
        uint m_width, m_height;

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// Preparing always opens url and never reads source, whereas Unity plays the assigned clip
        /// when source is VideoClip.
        /// </summary>
        public VideoSource source { get; set; }
        public string url { get; set; } = "";
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public bool isPlaying => m_playing;
        public double length => m_prepared ? m_length : 0;
        public uint width => m_prepared ? m_width : 0;
        public uint height => m_prepared ? m_height : 0;
        public long frame => m_prepared ? (long)Math.Floor(m_time * m_fps) : -1;
        public double time
        {
            get => m_time;
            set { if (m_prepared) m_time = Math.Clamp(value, 0, m_length); }
        }

        public void Prepare()
        {
            if (m_prepared || m_preparing) return;
            m_preparing = true;
            m_askedFrame = Time.frameCount;
            s_live.Add(this);
        }

        public void Play()
        {
            if (!m_prepared) { m_playWanted = true; Prepare(); return; }
            if (m_time >= m_length) m_time = 0;
            m_playing = true;
        }

        public void Pause()
        {
            m_playWanted = false;
            m_playing = false;
        }

        public void Stop()
        {
            m_playing = m_playWanted = m_preparing = m_prepared = false;
            m_time = 0;
            s_live.Remove(this);
        }

        internal override void OnRemoved() => s_live.Remove(this);
        internal override void OnCloned() { m_playing = m_playWanted = m_preparing = m_prepared = false; m_time = 0; }

        static void Tick()
        {
            foreach (var v in new List<VideoPlayer>(s_live))
            {
                if (v.m_destroyed || !v.isActiveAndEnabled) continue;
                if (v.m_preparing && Time.frameCount > v.m_askedFrame) v.Load();
                else if (v.m_playing)
                {
                    v.m_time += Time.unscaledDeltaTime;
                    if (v.m_time >= v.m_length) { v.m_time = v.m_length; v.m_playing = false; }
                }
            }
        }

        void Load()
        {
            m_preparing = false;
            string why;
            try { why = Read(url); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is IndexOutOfRangeException || e is ArgumentException)
            { why = "VideoPlayer cannot play " + url + ": " + e.Message; }
            if (why != null)
            {
                s_live.Remove(this);
                Host.Call(() => errorReceived?.Invoke(this, why));
                return;
            }
            m_prepared = true;
            Host.Call(() => prepareCompleted?.Invoke(this));
            if (m_playWanted && m_prepared) { m_playWanted = false; Play(); }
        }

        /// <summary>Reads the movie's facts from its moov box; returns why it cannot, or null.</summary>
        string Read(string address)
        {
            string path = address;
            if (Uri.TryCreate(address, UriKind.Absolute, out var u))
            {
                // Unity's VideoPlayer can also stream http and https URLs, but this stub reports
                // an error for any absolute URI that is not a file.
                if (!u.IsFile) return "VideoPlayer cannot open " + address + ": only local files are played here";
                path = u.LocalPath;
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "VideoPlayer cannot open " + address + ": no such file";
            byte[] moov = null;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var head = new byte[16];
                long pos = 0;
                while (pos + 8 <= fs.Length)
                {
                    fs.Position = pos;
                    if (fs.Read(head, 0, 16) < 8) break;
                    long size = U32(head, 0), hdr = 8;
                    string type = Encoding.ASCII.GetString(head, 4, 4);
                    if (size == 1) { size = (long)U32(head, 8) << 32 | U32(head, 12); hdr = 16; }
                    else if (size == 0) size = fs.Length - pos;
                    if (size < hdr) break;
                    if (type == "moov" && size - hdr < int.MaxValue)
                    {
                        moov = new byte[size - hdr];
                        fs.Position = pos + hdr;
                        if (fs.Read(moov, 0, moov.Length) < moov.Length) moov = null;
                        break;
                    }
                    pos += size;
                }
            }
            if (moov == null) return "VideoPlayer cannot play " + address + ": not an MP4/MOV movie";
            long frames = 0;
            double trackSec = 0;
            foreach (var (type, s, e) in Boxes(moov, 0, moov.Length))
            {
                if (type == "mvhd") m_length = Seconds(moov, s);
                if (type != "trak") continue;
                var trak = Flatten(moov, s, e);
                if (!trak.TryGetValue("hdlr", out int h) || Encoding.ASCII.GetString(moov, h + 8, 4) != "vide") continue;
                if (trak.TryGetValue("tkhd", out int t))
                {
                    int at = t + (moov[t] == 1 ? 88 : 76);
                    m_width = U32(moov, at) >> 16; m_height = U32(moov, at + 4) >> 16;
                }
                if (trak.TryGetValue("mdhd", out int m)) trackSec = Seconds(moov, m);
                if (trak.TryGetValue("stts", out int st))
                    for (uint i = 0, n = U32(moov, st + 4); i < n; i++) frames += U32(moov, st + 8 + (int)i * 8);
            }
            if (m_length <= 0) m_length = trackSec;
            if (m_length <= 0 || m_width == 0) return "VideoPlayer cannot play " + address + ": no video track";
            m_fps = frames > 0 && trackSec > 0 ? frames / trackSec : 30;
            return null;
        }

        static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        /// <summary>The duration of an mvhd or mdhd box (version 0 or 1) whose body starts at <paramref name="at"/>; 0 without a time scale.</summary>
        static double Seconds(byte[] b, int at)
        {
            bool v1 = b[at] == 1;
            uint scale = U32(b, at + (v1 ? 20 : 12));
            ulong dur = v1 ? (ulong)U32(b, at + 24) << 32 | U32(b, at + 28) : U32(b, at + 16);
            return scale > 0 ? dur / (double)scale : 0;
        }

        /// <summary>The boxes directly inside [start, end): type and body range.</summary>
        static IEnumerable<(string type, int start, int end)> Boxes(byte[] b, int start, int end)
        {
            int pos = start;
            while (pos + 8 <= end)
            {
                long size = U32(b, pos);
                if (size == 0) size = end - pos;
                if (size < 8 || pos + size > end) yield break;
                yield return (Encoding.ASCII.GetString(b, pos + 4, 4), pos + 8, (int)(pos + size));
                pos += (int)size;
            }
        }

        /// <summary>Every box under a track (mdia, minf, stbl opened), by type: where its body starts.</summary>
        static Dictionary<string, int> Flatten(byte[] b, int start, int end)
        {
            var found = new Dictionary<string, int>();
            foreach (var (type, s, e) in Boxes(b, start, end))
            {
                found[type] = s;
                if (type == "mdia" || type == "minf" || type == "stbl")
                    foreach (var kv in Flatten(b, s, e)) found[kv.Key] = kv.Value;
            }
            return found;
        }
    }
}
