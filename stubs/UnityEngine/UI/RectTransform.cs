// Stand-in for Unity's RectTransform and RectTransformUtility: real anchor / pivot / size math; the Transform's
// local position is kept in step with the anchors, so world corners of an overlay canvas are screen pixels.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_aMin = new Vector2(0.5f, 0.5f), m_aMax = new Vector2(0.5f, 0.5f);
        Vector2 m_pos, m_size = new Vector2(100f, 100f), m_pivot = new Vector2(0.5f, 0.5f);
        /// <summary>The local position last written from the anchors; a different one was set from outside.</summary>
        Vector3 m_written;
        bool m_applying;
        /// <summary>A canvas on this object: a root screen canvas drives the rect from the screen.</summary>
        internal Canvas m_canvas;

        RectTransform() { }

        public Vector2 anchorMin { get { Sync(); return m_aMin; } set { Sync(); m_aMin = value; Apply(); } }
        public Vector2 anchorMax { get { Sync(); return m_aMax; } set { Sync(); m_aMax = value; Apply(); } }
        public Vector2 pivot { get { Sync(); return m_pivot; } set { Sync(); m_pivot = value; Apply(); } }
        public Vector2 anchoredPosition { get { Sync(); return m_pos; } set { Sync(); m_pos = value; Apply(); } }
        public Vector2 sizeDelta { get { Sync(); return m_size; } set { Sync(); m_size = value; ApplyChildren(); } }
        public Vector2 offsetMin
        {
            get { Sync(); return m_pos - m_size * m_pivot; }
            set
            {
                var d = value - offsetMin;
                m_size -= d; m_pos += d * (Vector2.one - m_pivot);
                Apply();
            }
        }
        public Vector2 offsetMax
        {
            get { Sync(); return m_pos + m_size * (Vector2.one - m_pivot); }
            set
            {
                var d = value - offsetMax;
                m_size += d; m_pos += d * m_pivot;
                Apply();
            }
        }

        /// <summary>The rect in local space, relative to the pivot: parent size between the anchors plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                if (m_canvas != null) m_canvas.Drive();
                var size = ParentRect().size * (m_aMax - m_aMin) + m_size;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect() => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        Vector2 AnchorRef()
        {
            var pr = ParentRect();
            var a = m_aMin + (m_aMax - m_aMin) * m_pivot;
            return pr.position + pr.size * a;
        }

        /// <summary>A local position set from outside (position, localPosition, SetParent keeping the world place) moves the anchored position.</summary>
        void Sync()
        {
            if (m_applying) return;
            var lp = localPosition;
            if (lp.x == m_written.x && lp.y == m_written.y) { m_written.z = lp.z; return; }
            m_pos = (Vector2)lp - AnchorRef();
            m_written = lp;
        }
        internal override void Changed() { base.Changed(); Sync(); }
        internal override void OnParentChanged() => Apply();

        void Write(Vector3 lp)
        {
            m_written = lp;
            m_applying = true;
            try { localPosition = lp; } finally { m_applying = false; }
        }

        /// <summary>Places the pivot from the anchors, then the children (whose parent rect may have changed).</summary>
        internal void Apply()
        {
            var r = AnchorRef() + m_pos;
            var lp = localPosition;
            if (lp.x != r.x || lp.y != r.y) Write(new Vector3(r.x, r.y, lp.z));
            ApplyChildren();
        }
        void ApplyChildren()
        {
            foreach (var c in m_children) if (c is RectTransform rc) rc.Apply();
        }

        /// <summary>A root screen canvas: anchors at zero, the size of the screen in canvas units, centred on the screen.</summary>
        internal void DriveCanvas(Vector2 size, float scale, Vector3 centre)
        {
            Sync();
            if (m_size == size && m_aMin == Vector2.zero && m_aMax == Vector2.zero && m_pivot == new Vector2(0.5f, 0.5f)
                && localScale == new Vector3(scale, scale, scale) && position == centre) return;
            m_aMin = m_aMax = Vector2.zero; m_pivot = new Vector2(0.5f, 0.5f); m_size = size;
            m_applying = true;
            try { localScale = new Vector3(scale, scale, scale); position = centre; } finally { m_applying = false; }
            var lp = localPosition;
            m_written = lp;
            m_pos = (Vector2)lp - AnchorRef();
            ApplyChildren();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Sync();
            int i = (int)axis;
            var s = m_size;
            s[i] = size - ParentRect().size[i] * (m_aMax[i] - m_aMin[i]);
            sizeDelta = s;
        }

        /// <summary>Anchors the rect to one parent edge at a distance <paramref name="inset"/> with the given size (what layout groups do).</summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            Sync();
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            m_aMin[i] = a; m_aMax[i] = a;
            m_size[i] = size;
            m_pos[i] = end ? -inset - size * (1f - m_pivot[i]) : inset + size * m_pivot[i];
            Apply();
        }

        internal override void CopyTo(Transform copy)
        {
            var c = (RectTransform)copy;
            c.m_aMin = m_aMin; c.m_aMax = m_aMax; c.m_pos = m_pos; c.m_size = m_size; c.m_pivot = m_pivot;
            c.m_written = c.localPosition;
            c.Apply();
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The point where the screen ray meets the rect's plane; without a camera (overlay canvas) screen pixels are world units.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 o, d;
            if (cam == null) { o = new Vector3(screenPoint.x, screenPoint.y, -10000f); d = Vector3.forward; }
            else { var ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f)); o = ray.origin; d = ray.direction; }
            var n = rect.rotation * Vector3.back;
            float den = Vector3.Dot(d, n);
            if (Math.Abs(den) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - o, n) / den;
            if (cam != null && t < 0f) return false;
            worldPoint = o + d * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }
}
