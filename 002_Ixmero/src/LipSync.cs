using System.Collections.Generic;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Mouth track of a voice clip: one frame per 10 ms, each with a mouth pose (an index into
    /// IxmeroFace.Poses, 0 = rest, 21 = lips closed) and a loudness 0..1 from the clip's samples.
    /// The poses come from the X-Mouth header ("ms:pose,ms:pose,…", ascending ms from the clip
    /// start) when it is given, else from the text, spread over the voiced part of the clip.
    /// </summary>
    public static class LipSync
    {
        public const float Frame = 0.01f;
        const int MaxPose = 21;

        public sealed class Track
        {
            public int[] pose;
            public float[] loud;
            public int At(float seconds) => Mathf.Clamp((int)(seconds / Frame), 0, pose.Length - 1);
        }

        public static Track Build(AudioClip clip, string text, string mouth)
        {
            if (clip == null || clip.samples <= 0 || clip.frequency <= 0) return null;
            bool hasText = !string.IsNullOrWhiteSpace(text);
            if (string.IsNullOrWhiteSpace(mouth) && !hasText) return null;
            int n = Mathf.Max(1, Mathf.CeilToInt(clip.length / Frame));
            var loud = Loudness(clip, n);
            if (loud == null) return null;
            var pose = FromHeader(mouth, n);
            if (pose == null && hasText) pose = FromText(text, loud);
            if (pose == null) return null;
            return new Track { pose = pose, loud = loud };
        }

        /// <summary>RMS of each 10 ms frame (all channels), divided by the loudest frame.</summary>
        static float[] Loudness(AudioClip clip, int n)
        {
            int ch = Mathf.Max(1, clip.channels);
            var data = new float[clip.samples * ch];
            if (!clip.GetData(data, 0)) return null;
            var loud = new float[n];
            int per = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * Frame)) * ch;
            float max = 0f;
            for (int f = 0; f < n; f++)
            {
                int a = f * per, b = Mathf.Min(data.Length, a + per);
                float s = 0f;
                for (int i = a; i < b; i++) s += data[i] * data[i];
                loud[f] = b > a ? Mathf.Sqrt(s / (b - a)) : 0f;
                max = Mathf.Max(max, loud[f]);
            }
            if (max > 0f) for (int f = 0; f < n; f++) loud[f] /= max;
            return loud;
        }

        /// <summary>Each "ms:pose" pair holds from its time to the next; before the first, rest.</summary>
        static int[] FromHeader(string mouth, int n)
        {
            if (string.IsNullOrWhiteSpace(mouth)) return null;
            var marks = new List<(int at, int pose)>();
            foreach (var pair in mouth.Split(','))
            {
                var kv = pair.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[0].Trim(), out int ms) || !int.TryParse(kv[1].Trim(), out int p)) continue;
                marks.Add((Mathf.Max(0, ms / 10), Mathf.Clamp(p, 0, MaxPose)));
            }
            if (marks.Count == 0) return null;
            var pose = new int[n];
            for (int m = 0; m < marks.Count; m++)
            {
                int end = m + 1 < marks.Count ? Mathf.Min(n, marks[m + 1].at) : n;
                for (int f = marks[m].at; f < end; f++) pose[f] = marks[m].pose;
            }
            return pose;
        }

        static readonly Dictionary<char, int> Letter = Table();

        static Dictionary<char, int> Table()
        {
            var t = new Dictionary<char, int>();
            void Put(string letters, int p) { foreach (char c in letters) t[c] = p; }
            Put("аяa", 2); Put("оёo", 8); Put("уюuw", 7); Put("иыйiy", 6); Put("еэe", 4);
            Put("бпмbpm", 21); Put("вфfv", 18); Put("дтнdtn", 19); Put("зсцszcx", 15);
            Put("жшщчj", 16); Put("лl", 14); Put("рr", 13); Put("кгkgq", 20); Put("хh", 12);
            return t;
        }

        /// <summary>
        /// Letters get poses from the table (vowels weigh more than consonants) and are spread in
        /// order over the voiced part of the clip; spaces and punctuation are short rests.
        /// </summary>
        static int[] FromText(string text, float[] loud)
        {
            var seq = new List<(int pose, float w)>();
            foreach (char c in text.ToLowerInvariant())
            {
                if (Letter.TryGetValue(c, out int p)) seq.Add((p, IsVowel(p) ? 1.6f : 1f));
                else if (char.IsWhiteSpace(c)) seq.Add((0, 0.5f));
                else if (char.IsPunctuation(c)) seq.Add((0, 1.2f));
            }
            if (seq.Count == 0) return null;
            int n = loud.Length, first = 0, last = n - 1;
            while (first < n && loud[first] < 0.08f) first++;
            while (last > first && loud[last] < 0.08f) last--;
            var pose = new int[n];
            if (first >= n) return pose;
            float total = 0f;
            foreach (var s in seq) total += s.w;
            float span = last - first + 1, at = first;
            foreach (var s in seq)
            {
                float len = span * s.w / total;
                int a = Mathf.RoundToInt(at), b = Mathf.Min(last + 1, Mathf.RoundToInt(at + len));
                for (int f = a; f < b; f++) pose[f] = loud[f] < 0.04f ? 0 : s.pose;
                at += len;
            }
            return pose;
        }

        static bool IsVowel(int p) => p == 2 || p == 8 || p == 7 || p == 6 || p == 4;
    }
}
