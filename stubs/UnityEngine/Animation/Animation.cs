// Stand-in for Unity's legacy Animation component: clip states whose time, weight and cross-fades
// advance with the frame clock; nothing is posed (clips carry no curves).
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class AnimationState
    {
        internal AnimationClip m_clip;
        internal float m_target, m_fadeSpeed;
        public string name { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length => m_clip != null ? m_clip.length : 0f;
        public WrapMode wrapMode { get; set; }

        internal AnimationState Copy() => (AnimationState)MemberwiseClone();
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> m_states = new List<AnimationState>();
        static readonly List<Animation> s_live = new List<Animation>();

        static Animation()
        {
            Host.Ticks += () => { foreach (var a in s_live.ToArray()) a.Tick(Time.deltaTime); };
            Host.Resetting += () => s_live.Clear();
        }
        Animation() { s_live.Add(this); }
        internal override void OnCloned()
        {
            var copy = new List<AnimationState>();
            foreach (var s in m_states) copy.Add(s.Copy());
            m_states = copy;
            s_live.Add(this);
        }
        internal override void OnRemoved() => s_live.Remove(this);

        public AnimationState this[string name]
        {
            get { foreach (var s in m_states) if (s.name == name) return s; return null; }
        }
        public IEnumerator GetEnumerator() => new List<AnimationState>(m_states).GetEnumerator();

        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }

        public void AddClip(AnimationClip clip, string newName)
        {
            var s = this[newName];
            if (s == null) m_states.Add(s = new AnimationState { name = newName });
            s.m_clip = clip;
            s.wrapMode = clip != null && clip.isLooping ? WrapMode.Loop : WrapMode.Default;
        }

        /// <summary>Fades the state in over fadeLength seconds and the other states out.</summary>
        public void CrossFade(string name, float fadeLength = 0.3f)
        {
            var st = this[name];
            if (st == null) return;
            float rate = fadeLength > 0f ? 1f / fadeLength : float.PositiveInfinity;
            // No layers are kept here, so every other enabled state fades out, whereas Unity's
            // default cross-fade stops only the states on the same layer.
            foreach (var s in m_states)
            {
                if (s == st || !s.enabled) continue;
                s.m_target = 0f; s.m_fadeSpeed = rate;
            }
            if (!st.enabled) { st.enabled = true; st.time = 0f; st.weight = 0f; }
            st.m_target = 1f; st.m_fadeSpeed = rate;
        }

        static void Halt(AnimationState s) { s.enabled = false; s.time = 0f; s.weight = 0f; s.m_target = 0f; s.m_fadeSpeed = 0f; }

        void Tick(float dt)
        {
            if (!isActiveAndEnabled || m_go.m_asset) return;
            foreach (var s in m_states)
            {
                if (!s.enabled) continue;
                if (s.m_fadeSpeed > 0f)
                {
                    s.weight = Mathf.MoveTowards(s.weight, s.m_target, s.m_fadeSpeed * dt);
                    if (s.weight == s.m_target) s.m_fadeSpeed = 0f;
                    if (s.weight <= 0f && s.m_target <= 0f) { Halt(s); continue; }
                }
                s.time += dt * s.speed;
                float len = s.length;
                if (len <= 0f) continue;
                switch (s.wrapMode)
                {
                    case WrapMode.Loop: if (s.time >= len || s.time < 0f) s.time = Mathf.Repeat(s.time, len); break;
                    case WrapMode.PingPong: case WrapMode.ClampForever: break;
                    default: if (s.time >= len || s.time < 0f) Halt(s); break;
                }
            }
        }
    }
}
