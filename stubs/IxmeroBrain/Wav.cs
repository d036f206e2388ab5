// Stand-in for the brain server (an AI server that cannot be had here), the update server, the model
// catalogue and the avatar download host. This file: the voice it speaks with (a WAV made from the text,
// with the X-Mouth track that goes with it) and the judging of uploaded WAVs by their own energy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxmeroBrain
{
    /// <summary>A voice: base pitch and sex; style changes pace and breath.</summary>
    class VoiceDef
    {
        public string id, title, hint, sex, provider;
        public bool free;
        public float f0;
    }

    static class Wav
    {
        public const int Rate = 22050;

        // Mouth poses 0..21: 0 silence, 1 ы/ə, 2 а, 3 ɔ, 4 е/э, 5 ɝ, 6 и/й, 7 у/w, 8 о, 12 х/h, 13 р, 14 л,
        // 15 с/з/ц, 16 ш/ж/ч/щ, 17 ð, 18 ф/в, 19 т/д/н, 20 к/г, 21 п/б/м (lips closed).
        static readonly Dictionary<char, int> PoseOf = Table(
            "а2 я2 о8 ё8 у7 ю7 э4 е4 и6 й6 ы1 б21 п21 м21 в18 ф18 д19 т19 н19 з15 с15 ц15 ж16 ш16 щ16 ч16 г20 к20 х12 л14 р13 " +
            "a2 e4 i6 o8 u7 y6 b21 p21 m21 f18 v18 d19 t19 n19 s15 z15 c15 x15 j16 g20 k20 q20 h12 l14 r13 w7");
        const string Vowels = "аяоёуюэеиыaeiouy";
        const string Voiced = "бвгджзйлмнрbdgjlmnrvwz";

        static Dictionary<char, int> Table(string s)
        {
            var d = new Dictionary<char, int>();
            foreach (var p in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                d[p[0]] = int.Parse(p.Substring(1), CultureInfo.InvariantCulture);
            return d;
        }

        struct Seg { public int pose; public float sec; public char kind; }   // kind: v vowel, z voiced, s unvoiced, p plosive, _ quiet

        /// <summary>Cuts the text into sounds, ~70 ms per character, with pauses at spaces and punctuation.</summary>
        static List<Seg> Segments(string text, float pace)
        {
            var list = new List<Seg> { new Seg { pose = 0, sec = 0.06f, kind = '_' } };
            foreach (char raw in (text ?? "").ToLowerInvariant())
            {
                char c = raw;
                if (char.IsDigit(c)) { list.Add(new Seg { pose = 1, sec = 0.16f * pace, kind = 'v' }); continue; }
                if (PoseOf.TryGetValue(c, out int pose))
                {
                    bool vowel = Vowels.IndexOf(c) >= 0;
                    bool plosive = pose == 19 || pose == 20 || pose == 21;
                    char kind = vowel ? 'v' : Voiced.IndexOf(c) >= 0 ? 'z' : plosive ? 'p' : 's';
                    list.Add(new Seg { pose = pose, sec = (vowel ? 0.085f : 0.06f) * pace, kind = kind });
                }
                else if (c == ' ' || c == '\n') list.Add(new Seg { pose = 0, sec = 0.045f * pace, kind = '_' });
                else if (",;:—–-".IndexOf(c) >= 0) list.Add(new Seg { pose = 0, sec = 0.15f, kind = '_' });
                else if (".!?…".IndexOf(c) >= 0) list.Add(new Seg { pose = 0, sec = 0.3f, kind = '_' });
            }
            list.Add(new Seg { pose = 0, sec = 0.2f, kind = '_' });
            return list;
        }

        public static double Seconds(string text, string style)
        {
            double t = 0;
            foreach (var s in Segments(text, Pace(style))) t += s.sec;
            return t;
        }

        static float Pace(string style) => style == "calm" ? 1.15f : style == "lively" ? 0.85f : 1f;

        /// <summary>X-Mouth: "ms:pose" pairs, ascending ms from the clip start, a pair only where the pose changes.</summary>
        public static string Mouth(string text, string style)
        {
            var sb = new StringBuilder();
            double t = 0; int last = -1;
            foreach (var s in Segments(text, Pace(style)))
            {
                if (s.pose != last)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append((int)Math.Round(t * 1000)).Append(':').Append(s.pose);
                    last = s.pose;
                }
                t += s.sec;
            }
            return sb.ToString();
        }

        /// <summary>16-bit mono PCM at 22050 Hz: harmonics at the voice's pitch for vowels, noise for hiss.</summary>
        public static byte[] Speak(string text, VoiceDef voice, string style)
        {
            var segs = Segments(text, Pace(style));
            double total = 0;
            foreach (var s in segs) total += s.sec;
            int n = (int)(total * Rate);
            var pcm = new short[n];
            var rnd = new Random((text ?? "").GetHashCode() ^ (voice.f0 > 0 ? (int)voice.f0 : 1));
            bool whisper = style == "whisper";
            double phase = 0; int at = 0; double start = 0;
            foreach (var s in segs)
            {
                int len = (int)(s.sec * Rate);
                for (int i = 0; i < len && at < n; i++, at++)
                {
                    double tt = i / (double)Rate;
                    // Falling pitch over the clip, a little vibrato.
                    double f = voice.f0 * (1.08 - 0.16 * (start + tt) / total) * (1 + 0.01 * Math.Sin(2 * Math.PI * 5 * (start + tt)));
                    phase += 2 * Math.PI * f / Rate;
                    double env = Math.Min(1, Math.Min(i, len - i) / (0.01 * Rate));
                    double tone = 0;
                    for (int k = 1; k <= 6; k++) tone += Math.Sin(phase * k) / k;
                    double noise = rnd.NextDouble() * 2 - 1;
                    double v = 0;
                    switch (s.kind)
                    {
                        case 'v': v = whisper ? 0.18 * noise : 0.28 * tone + 0.01 * noise; break;
                        case 'z': v = whisper ? 0.1 * noise : 0.14 * tone + 0.04 * noise; break;
                        case 's': v = 0.12 * noise; break;
                        case 'p': v = i < 0.015 * Rate ? 0.2 * noise : 0; break;
                    }
                    pcm[at] = (short)(Math.Clamp(v * env, -1, 1) * 32767);
                }
                start += s.sec;
            }
            return Encode(pcm, Rate);
        }

        static byte[] Encode(short[] pcm, int rate)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length * 2);
            foreach (var s in pcm) w.Write(s);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>What a WAV holds, measured in 20 ms blocks.</summary>
        public class Heard
        {
            public bool ok, noise, finished;
            public int ms;
            public float speech, p, peak, mean, quietTail;
            public float Db => mean > 0 ? (float)(20 * Math.Log10(mean)) : -99f;
        }

        /// <summary>Reads 16-bit PCM or 32-bit float WAV (first channel) and measures it.</summary>
        public static Heard Judge(byte[] wav)
        {
            var h = new Heard();
            float[] x; int rate;
            if (!Read(wav, out x, out rate) || rate <= 0) return h;
            h.ok = true;
            h.ms = (int)(x.Length * 1000L / rate);
            int block = Math.Max(1, rate / 50);
            var rms = new List<float>();
            for (int i = 0; i + block <= x.Length; i += block)
            {
                double s = 0;
                for (int k = 0; k < block; k++) s += x[i + k] * x[i + k];
                rms.Add((float)Math.Sqrt(s / block));
            }
            if (rms.Count == 0) { h.noise = true; return h; }
            var sorted = new List<float>(rms); sorted.Sort();
            h.peak = sorted[sorted.Count - 1];
            float floor = sorted[sorted.Count / 10];
            float thr = Math.Min(Math.Max(0.012f, floor * 2.5f), Math.Max(0.012f, h.peak * 0.5f));
            int voiced = 0; double sum = 0; int tail = 0;
            foreach (float r in rms)
            {
                if (r > thr) { voiced++; sum += r; tail = 0; }
                else tail++;
            }
            h.speech = voiced * 0.02f;
            h.mean = voiced > 0 ? (float)(sum / voiced) : 0f;
            h.quietTail = tail * 20f;
            h.noise = h.ms < 200 || h.speech < 0.15f || h.peak < 0.015f;
            h.finished = !h.noise && h.quietTail >= 500f;
            h.p = h.noise ? 0f : (float)Math.Round(Math.Clamp(h.quietTail / 700f, 0f, 1f) * Math.Clamp(h.speech / 0.4f, 0f, 1f), 2);
            return h;
        }

        static bool Read(byte[] b, out float[] x, out int rate)
        {
            x = null; rate = 0;
            if (b == null || b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return false;
            int fmt = 0, ch = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    fmt = BitConverter.ToInt16(b, body); ch = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data" && ch > 0)
                {
                    int len = Math.Min(size < 0 ? int.MaxValue : size, b.Length - body);
                    int step = bits / 8 * ch;
                    if (step <= 0) return false;
                    int n = len / step;
                    x = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        int o = body + i * step;
                        if (fmt == 1 && bits == 16) x[i] = BitConverter.ToInt16(b, o) / 32768f;
                        else if (fmt == 3 && bits == 32) x[i] = BitConverter.ToSingle(b, o);
                        else if (fmt == 1 && bits == 8) x[i] = (b[o] - 128) / 128f;
                        else return false;
                    }
                    return true;
                }
                pos = body + size + (size & 1);
                if (size < 0) break;
            }
            return false;
        }
    }
}
