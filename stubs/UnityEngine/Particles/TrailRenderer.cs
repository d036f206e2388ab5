// Stand-in for Unity's TrailRenderer: while emitting it records its world positions (one per
// minVertexDistance moved) and drops each after `time` seconds. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// The recorded points stay private: this stub has no positionCount or GetPositions, which
        /// Unity's TrailRenderer offers to read them.
        /// </summary>
        List<(Vector3 at, float t)> m_points = new List<(Vector3, float)>();
        static readonly List<TrailRenderer> s_live = new List<TrailRenderer>();

        static TrailRenderer()
        {
            Host.Ticks += () => { foreach (var t in s_live.ToArray()) t.Tick(); };
            Host.Resetting += () => s_live.Clear();
        }
        public TrailRenderer() { s_live.Add(this); }
        internal override void OnCloned() { m_points = new List<(Vector3, float)>(); s_live.Add(this); }
        internal override void OnRemoved() => s_live.Remove(this);

        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();

        public void Clear() => m_points.Clear();

        void Tick()
        {
            if (m_go == null || m_go.m_asset || !m_go.activeInHierarchy) return;
            float now = Time.time;
            bool had = m_points.Count > 0;
            m_points.RemoveAll(p => now - p.t > time);
            if (emitting)
            {
                var at = transform.position;
                if (m_points.Count == 0 || (at - m_points[m_points.Count - 1].at).magnitude >= minVertexDistance) m_points.Add((at, now));
            }
            // autodestruct: the object goes once its trail has faded out
            if (autodestruct && had && m_points.Count == 0) Destroy(m_go);
        }
    }
}
