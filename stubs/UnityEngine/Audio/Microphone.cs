// Stand-in for Unity's Microphone: with STANDIN_MIC_WAV=<file.wav> there is one device whose looping clip fills
// from that file at real pace (the frame clock), resampled to the asked rate, then with silence; without it, no device.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Microphone
    {
        const string Device = "Stand-in Microphone";
        static AudioClip s_clip;
        static float[] s_source;      // the file as mono samples at the clip's rate
        static int s_read;            // next source sample
        static int s_write;           // next clip sample
        static double s_due;          // samples owed to the clip by the frame clock
        static bool s_loop, s_recording;

        static Microphone()
        {
            Host.BeginFrame += Fill;
            Host.Resetting += () => { s_recording = false; s_clip = null; s_source = null; };
        }

        static string WavPath => Environment.GetEnvironmentVariable("STANDIN_MIC_WAV");

        public static string[] devices => string.IsNullOrEmpty(WavPath) ? new string[0] : new[] { Device };

        static bool Known(string deviceName) => devices.Length > 0 && (string.IsNullOrEmpty(deviceName) || deviceName == Device);

        /// <summary>Any rate is taken (Unity reports 0 and 0 for that).</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName)) { Debug.LogError("Microphone: no such device: " + deviceName); return null; }
            if (lengthSec <= 0 || frequency <= 0) { Debug.LogError("Microphone.Start: length and frequency must be positive"); return null; }
            float[] mono;
            try { mono = Mono(AudioClip.Decode(System.IO.File.ReadAllBytes(WavPath)), frequency); }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { mono = null; }
            if (mono == null) { Debug.LogError("Microphone: cannot read " + WavPath); return null; }
            s_source = mono;
            s_clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            s_read = s_write = 0; s_due = 0; s_loop = loop; s_recording = true;
            return s_clip;
        }

        public static void End(string deviceName) { if (Known(deviceName)) s_recording = false; }
        public static bool IsRecording(string deviceName) => Known(deviceName) && s_recording;
        public static int GetPosition(string deviceName) => Known(deviceName) && s_recording ? s_write : 0;

        /// <summary>Each frame brings unscaledDeltaTime × frequency new samples: the file's, then silence.</summary>
        static void Fill()
        {
            if (!s_recording || s_clip == null) return;
            int total = s_clip.samples;
            s_due += Time.unscaledDeltaTime * s_clip.frequency;
            int n = (int)s_due;
            s_due -= n;
            var data = s_clip.m_data;
            for (int i = 0; i < n; i++)
            {
                data[s_write] = s_read < s_source.Length ? s_source[s_read++] : 0f;
                if (++s_write < total) continue;
                if (!s_loop) { s_write = total - 1; s_recording = false; return; }
                s_write = 0;
            }
        }

        /// <summary>Mixes the decoded file to one channel and resamples it linearly to <paramref name="rate"/>.</summary>
        static float[] Mono(AudioClip.Pcm p, int rate)
        {
            if (p == null) return null;
            int frames = p.data.Length / p.channels;
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float s = 0;
                for (int c = 0; c < p.channels; c++) s += p.data[f * p.channels + c];
                mono[f] = s / p.channels;
            }
            if (p.frequency == rate || frames == 0) return mono;
            int outLen = (int)((long)frames * rate / p.frequency);
            var r = new float[outLen];
            double step = p.frequency / (double)rate;
            for (int i = 0; i < outLen; i++)
            {
                double at = i * step;
                int a = (int)at, b = Math.Min(a + 1, frames - 1);
                float t = (float)(at - a);
                r[i] = mono[a] * (1 - t) + mono[b] * t;
            }
            return r;
        }
    }
}
