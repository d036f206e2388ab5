// Stand-in for Unity's AudioSource: plays silently. Its time advances with the frame clock (Host.Ticks), it stops
// at the clip's end unless it loops, and GetOutputData/GetSpectrumData are computed from the clip at the playing point.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>The mixer's output rate: output and spectrum data are taken at this rate, as Unity does.</summary>
        const int OutputRate = 48000;
        static readonly HashSet<AudioSource> s_live = new HashSet<AudioSource>();

        static AudioSource()
        {
            Host.Ticks += Tick;
            Host.Resetting += () => s_live.Clear();
        }

        AudioClip m_clip;
        double m_pos;                 // seconds into the clip
        bool m_playing, m_paused;

        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// Nothing in this class reads spatialBlend, so it does not change isPlaying, time or the
        /// output and spectrum data; in Unity it sets how much 3D attenuation and panning apply to
        /// the source.
        /// </summary>
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }
        float m_volume = 1f;

        public AudioClip clip
        {
            get => m_clip;
            set { if (!ReferenceEquals(value, m_clip)) { Stop(); m_clip = value; } }
        }

        public bool isPlaying => m_playing && !m_paused && m_clip != null;

        public float time
        {
            get => m_clip != null ? (float)m_pos : 0f;
            set => m_pos = m_clip != null ? Math.Clamp(value, 0.0, m_clip.length) : 0.0;
        }

        public void Play()
        {
            if (m_clip == null) return;
            if (m_playing) m_pos = 0;
            m_playing = true; m_paused = false;
            s_live.Add(this);
        }

        public void Stop()
        {
            m_playing = m_paused = false;
            m_pos = 0;
            s_live.Remove(this);
        }

        public void Pause() { if (m_playing) m_paused = true; }
        public void UnPause() { if (m_playing) m_paused = false; }

        internal override void OnRemoved() => s_live.Remove(this);
        internal override void OnCloned() { m_playing = m_paused = false; m_pos = 0; }

        static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var s in new List<AudioSource>(s_live))
            {
                if (s.m_destroyed || s.m_clip == null || !s.isActiveAndEnabled) { s.Stop(); continue; }
                if (s.m_paused) continue;
                double len = s.m_clip.length;
                s.m_pos += dt;
                if (s.m_pos < len) continue;
                if (s.loop && len > 0) s.m_pos %= len;
                else s.Stop();
            }
        }

        /// <summary>The last samples.Length output samples of one channel, ending at the playing point, volume applied.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            Fill(samples, channel);
            for (int i = 0; i < samples.Length; i++) samples[i] *= m_volume;
        }

        /// <summary>Magnitudes of an FFT of 2 × samples.Length output samples (window applied), one per bin up to half the output rate.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            int n = samples.Length;
            if (n < 64 || n > 8192 || (n & (n - 1)) != 0) throw new ArgumentException("Length of samples buffer must be a power of two between 64 and 8192.");
            int size = 2 * n;
            var block = new float[size];
            Fill(block, channel);
            var re = new double[size];
            var im = new double[size];
            for (int i = 0; i < size; i++) re[i] = block[i] * m_volume * Window(window, i, size);
            Fft(re, im);
            for (int k = 0; k < n; k++) samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / n);
        }

        /// <summary>Clip samples of one channel at the output rate, ending at the playing point; silence when not playing.</summary>
        void Fill(float[] dst, int channel)
        {
            Array.Clear(dst, 0, dst.Length);
            if (!isPlaying) return;
            var c = m_clip;
            int ch = Math.Clamp(channel, 0, c.channels - 1), frames = c.samples;
            if (frames == 0) return;
            double step = c.frequency / (double)OutputRate;
            double end = m_pos * c.frequency;
            for (int i = 0; i < dst.Length; i++)
            {
                double at = end - (dst.Length - i) * step;
                if (at < 0) { if (!loop) continue; at += frames * Math.Ceiling(-at / frames); }
                int a = (int)at % frames, b = (a + 1) % frames;
                if (b == 0 && !loop) b = a;
                float t = (float)(at - Math.Floor(at));
                dst[i] = c.m_data[a * c.channels + ch] * (1 - t) + c.m_data[b * c.channels + ch] * t;
            }
        }

        static double Window(FFTWindow w, int i, int n)
        {
            double x = 2 * Math.PI * i / (n - 1);
            switch (w)
            {
                case FFTWindow.Triangle: return 1 - Math.Abs(2.0 * i / (n - 1) - 1);
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(x);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(x);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
                case FFTWindow.BlackmanHarris: return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                default: return 1;
            }
        }

        /// <summary>In-place radix-2 FFT; the length is a power of two.</summary>
        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = -2 * Math.PI / len, wr = Math.Cos(ang), wi = Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = a + len / 2;
                        double xr = re[b] * cr - im[b] * ci, xi = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                        double t = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = t;
                    }
                }
            }
        }
    }
}
