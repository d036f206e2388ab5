// Stand-in for Unity's AudioClip: real samples (interleaved floats), decoded by the file's own bytes whatever
// type was asked: RIFF/WAVE PCM 8/16/24/32-bit and float here, MP3 through NLayer, OGG Vorbis through NVorbis.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public partial class AudioClip
    {
        /// <summary>Decoded sound: interleaved samples, channel count and rate.</summary>
        internal sealed class Pcm
        {
            internal float[] data;
            internal int channels, frequency;
        }

        internal float[] m_data = new float[0];
        int m_channels = 1, m_frequency = 44100;

        public float length => m_frequency > 0 ? samples / (float)m_frequency : 0f;
        /// <summary>Samples per channel.</summary>
        public int samples => m_data.Length / Math.Max(1, m_channels);
        public int channels => m_channels;
        public int frequency => m_frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, m_data = new float[lengthSamples * channels], m_channels = channels, m_frequency = frequency };
        }

        /// <summary>Copies samples from <paramref name="offsetSamples"/> (per channel) on; a read past the end wraps to the start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            // Samples can always be read here, whereas Unity refuses GetData on clips that are
            // streamed or kept compressed in memory.
            if (data == null || m_data.Length == 0) return false;
            int at = (int)((long)offsetSamples * m_channels % m_data.Length);
            for (int i = 0; i < data.Length; i++) { data[i] = m_data[at]; if (++at == m_data.Length) at = 0; }
            return true;
        }

        /// <summary>Writes samples from <paramref name="offsetSamples"/> on, wrapping at the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data.Length == 0) return false;
            int at = (int)((long)offsetSamples * m_channels % m_data.Length);
            for (int i = 0; i < data.Length && i < m_data.Length; i++) { m_data[at] = data[i]; if (++at == m_data.Length) at = 0; }
            return true;
        }

        internal override Object CloneObject()
        {
            var c = (AudioClip)base.CloneObject();
            c.m_data = (float[])m_data.Clone();
            return c;
        }

        internal static AudioClip FromPcm(Pcm p) => new AudioClip { m_data = p.data, m_channels = p.channels, m_frequency = p.frequency };

        /// <summary>
        /// A Resources file as a clip; null when it cannot be decoded. A blank placeholder (an empty file, or
        /// text such as {"length":27.6}) is a silent clip of that length, 1 s by default.
        /// </summary>
        internal static AudioClip Import(string file)
        {
            var bytes = File.ReadAllBytes(file);
            var p = Decode(bytes);
            if (p == null && (bytes.Length == 0 || bytes[0] == (byte)'{'))
            {
                float len = 1f;
                if (bytes.Length > 0) len = (float?)Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(bytes))["length"] ?? 1f;
                const int rate = 8000;
                p = new Pcm { data = new float[Mathf.Max(1, (int)(len * rate))], channels = 1, frequency = rate };
            }
            if (p == null) { Debug.LogError("Could not decode audio file " + file); return null; }
            return FromPcm(p);
        }

        /// <summary>Decodes WAV, MP3 or OGG by the bytes' own signature; null when they are none of these or broken.</summary>
        internal static Pcm Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 12) return null;
            try
            {
                if (Tag(bytes, 0, "RIFF") && Tag(bytes, 8, "WAVE")) return Wav(bytes);
                if (Tag(bytes, 0, "OggS")) return Ogg(bytes);
                if (Tag(bytes, 0, "ID3") || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)) return Mp3(bytes);
            }
            catch (Exception e) when (!(e is OutOfMemoryException)) { }
            return null;
        }

        static bool Tag(byte[] b, int at, string tag)
        {
            for (int i = 0; i < tag.Length; i++) if (b[at + i] != tag[i]) return false;
            return true;
        }

        static Pcm Wav(byte[] b)
        {
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0) return null;
                if (Tag(b, pos, "fmt "))
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);   // extensible: sub-format
                }
                else if (Tag(b, pos, "data"))
                {
                    if (channels <= 0 || rate <= 0 || bits % 8 != 0 || bits == 0) return null;
                    int bps = bits / 8;
                    int len = Math.Min(size, b.Length - body) / (bps * channels) * channels;
                    var data = new float[len];
                    for (int i = 0; i < len; i++)
                    {
                        int o = body + i * bps;
                        data[i] = format == 3 ? (bits == 32 ? BitConverter.ToSingle(b, o) : bits == 64 ? (float)BitConverter.ToDouble(b, o) : throw new InvalidDataException())
                            : format != 1 ? throw new InvalidDataException()
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                            : bits == 32 ? BitConverter.ToInt32(b, o) / 2147483648f
                            : throw new InvalidDataException();
                    }
                    return new Pcm { data = data, channels = channels, frequency = rate };
                }
                pos = body + size + (size & 1);
            }
            return null;
        }

        static Pcm Mp3(byte[] b)
        {
            using var f = new NLayer.MpegFile(new MemoryStream(b));
            return Drain((buf, n) => f.ReadSamples(buf, 0, n), f.Channels, f.SampleRate);
        }

        static Pcm Ogg(byte[] b)
        {
            using var v = new NVorbis.VorbisReader(new MemoryStream(b), true);
            return Drain((buf, n) => v.ReadSamples(buf, 0, n), v.Channels, v.SampleRate);
        }

        static Pcm Drain(Func<float[], int, int> read, int channels, int rate)
        {
            if (channels <= 0 || rate <= 0) return null;
            var all = new List<float>();
            var buf = new float[16384 * channels];
            int n;
            while ((n = read(buf, buf.Length)) > 0) all.AddRange(new ArraySegment<float>(buf, 0, n));
            if (all.Count == 0) return null;
            return new Pcm { data = all.GetRange(0, all.Count / channels * channels).ToArray(), channels = channels, frequency = rate };
        }
    }
}
