// Stand-in for Unity's AnimationCurve, Keyframe, Gradient, GradientColorKey and GradientAlphaKey: real evaluation, only the members the scripts use.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Keyframe also carries in and out weights and a weighted mode; this stub keeps only
    /// time, value and the two tangents, so no curve here can be weighted.
    /// </summary>
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    // Cubic Hermite between keys; before the first and after the last key the end values hold.
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(m_Keys, (p, q) => p.time.CompareTo(q.time));
            }
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => timeStart == timeEnd
                ? new AnimationCurve(new Keyframe(timeStart, valueStart))
                : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Unity's curve follows its preWrapMode and postWrapMode outside the keys, which can loop
        /// or ping-pong; this stub has no wrap modes and always clamps.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe k0 = m_Keys[i - 1], k1 = m_Keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * dt * k0.outTangent
                 + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * dt * k1.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha keys blended linearly by time.
    public class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set { m_Color = (GradientColorKey[])value.Clone(); Array.Sort(m_Color, (p, q) => p.time.CompareTo(q.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set { m_Alpha = (GradientAlphaKey[])value.Clone(); Array.Sort(m_Alpha, (p, q) => p.time.CompareTo(q.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>
        /// Unity's Gradient has a mode whose Fixed setting steps from key to key; this stub has no
        /// mode and always blends.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_Color.Length;
            if (n > 0)
            {
                if (time <= m_Color[0].time) c = m_Color[0].color;
                else if (time >= m_Color[n - 1].time) c = m_Color[n - 1].color;
                else
                {
                    int i = 1;
                    while (m_Color[i].time < time) i++;
                    float span = m_Color[i].time - m_Color[i - 1].time;
                    c = Color.Lerp(m_Color[i - 1].color, m_Color[i].color, span > 0f ? (time - m_Color[i - 1].time) / span : 1f);
                }
            }
            float a = 1f;
            n = m_Alpha.Length;
            if (n > 0)
            {
                if (time <= m_Alpha[0].time) a = m_Alpha[0].alpha;
                else if (time >= m_Alpha[n - 1].time) a = m_Alpha[n - 1].alpha;
                else
                {
                    int i = 1;
                    while (m_Alpha[i].time < time) i++;
                    float span = m_Alpha[i].time - m_Alpha[i - 1].time;
                    a = Mathf.Lerp(m_Alpha[i - 1].alpha, m_Alpha[i].alpha, span > 0f ? (time - m_Alpha[i - 1].time) / span : 1f);
                }
            }
            c.a = a;
            return c;
        }
    }
}
