// Stand-in for uGUI's auto layout: LayoutElement, VerticalLayoutGroup, ContentSizeFitter, AspectRatioFitter and
// LayoutRebuilder. The group stacks its children from the top left (padding, spacing, control and force-expand), the
// fitter takes the preferred height; done by ForceRebuildLayoutImmediate and once per frame.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        protected override void OnEnable() => UiLayout.s_live.Add(this);
        protected override void OnDisable() => UiLayout.s_live.Remove(this);
        public RectOffset padding { get; set; } = new RectOffset();
        internal abstract int MainAxis { get; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        float Size(RectTransform c, int axis) => Control(axis) ? UiLayout.Preferred(c, axis) : c.rect.size[axis];

        internal List<RectTransform> Children()
        {
            var l = new List<RectTransform>();
            var t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                if (!(t.GetChild(i) is RectTransform c) || !c.gameObject.activeInHierarchy) continue;
                var le = c.GetComponent<LayoutElement>();
                if (le != null && le.isActiveAndEnabled && le.ignoreLayout) continue;
                l.Add(c);
            }
            return l;
        }

        internal float Preferred(int axis)
        {
            var kids = Children();
            float v = 0f;
            foreach (var c in kids) v = axis == MainAxis ? v + Size(c, axis) : Mathf.Max(v, Size(c, axis));
            if (axis == MainAxis && kids.Count > 1) v += spacing * (kids.Count - 1);
            return v + Pad(axis);
        }

        /// <summary>Sizes and places the children along one axis (0 = x from the left edge, 1 = y from the top edge).</summary>
        internal void Arrange(int axis)
        {
            var rt = (RectTransform)transform;
            var kids = Children();
            if (kids.Count == 0) return;
            float start = axis == 0 ? padding.left : padding.top;
            float inner = rt.rect.size[axis] - Pad(axis);
            var edge = axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top;
            if (axis != MainAxis)
            {
                foreach (var c in kids)
                {
                    // Children always start at the left or top padding edge here. uGUI would shift
                    // them by childAlignment, which this stub does not have.
                    float size = Control(axis) ? (Expand(axis) ? inner : Mathf.Min(UiLayout.Preferred(c, axis), inner)) : c.rect.size[axis];
                    c.SetInsetAndSizeFromParentEdge(edge, start, size);
                }
                return;
            }
            var slots = new float[kids.Count];
            float total = spacing * (kids.Count - 1);
            for (int i = 0; i < kids.Count; i++) total += slots[i] = Size(kids[i], axis);
            float extra = inner - total;
            if (extra > 0f && Expand(axis)) { for (int i = 0; i < slots.Length; i++) slots[i] += extra / kids.Count; }
            float pos = start;
            for (int i = 0; i < kids.Count; i++)
            {
                float size = Control(axis) ? slots[i] : kids[i].rect.size[axis];
                kids[i].SetInsetAndSizeFromParentEdge(edge, pos, size);
                pos += slots[i] + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 1; }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        protected override void OnEnable() => UiLayout.s_live.Add(this);
        protected override void OnDisable() => UiLayout.s_live.Remove(this);
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        protected override void OnEnable() => UiLayout.s_live.Add(this);
        protected override void OnDisable() => UiLayout.s_live.Remove(this);
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        AspectMode m_mode;
        float m_ratio = 1f;
        public AspectMode aspectMode { get => m_mode; set { m_mode = value; Apply(); } }
        public float aspectRatio { get => m_ratio; set { m_ratio = value; Apply(); } }

        /// <summary>FitInParent: the largest rect of the ratio inside the parent, centred.</summary>
        internal void Apply()
        {
            // Only FitInParent does anything in this stub. In uGUI the other modes also resize the
            // rect: WidthControlsHeight and HeightControlsWidth size it from one side, and
            // EnvelopeParent makes it cover the parent.
            if (m_mode != AspectMode.FitInParent || !(transform.parent is RectTransform p) || m_ratio <= 0f) return;
            var rt = (RectTransform)transform;
            var ps = p.rect.size;
            var size = ps.y * m_ratio <= ps.x ? new Vector2(ps.y * m_ratio, ps.y) : new Vector2(ps.x, ps.x / m_ratio);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size - ps;
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { if (layoutRoot != null) UiLayout.Layout(layoutRoot); }
    }

    internal static class UiLayout
    {
        internal static readonly HashSet<UIBehaviour> s_live = new HashSet<UIBehaviour>();
        static UiLayout()
        {
            Host.Ticks += Pass;
            Host.Resetting += () => s_live.Clear();
        }

        /// <summary>Lays out every tree that holds an enabled layout component, from its topmost one down.</summary>
        internal static void Pass()
        {
            var roots = new HashSet<RectTransform>();
            foreach (var c in new List<UIBehaviour>(s_live))
            {
                if (c == null || !c.isActiveAndEnabled) continue;
                Transform top = c.transform;
                for (var t = top.parent; t != null; t = t.parent)
                    foreach (var o in t.GetComponents<UIBehaviour>()) if ((o is LayoutGroup || o is ContentSizeFitter) && o.isActiveAndEnabled) top = t;
                if (top is RectTransform rt) roots.Add(rt);
            }
            foreach (var rt in roots) Layout(rt);
        }

        /// <summary>Widths top-down, then each child's own layout, then heights from the laid-out children (Unity's two passes).</summary>
        internal static void Layout(RectTransform rt)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            var fit = Get<ContentSizeFitter>(rt);
            var grp = Get<HorizontalOrVerticalLayoutGroup>(rt);
            Get<AspectRatioFitter>(rt)?.Apply();
            grp?.Arrange(0);
            for (int i = 0; i < rt.childCount; i++) if (rt.GetChild(i) is RectTransform c) Layout(c);
            // Only PreferredSize is acted on here. uGUI's MinSize fit would set the rect to its
            // minimum layout height, but this stub leaves it unchanged, and it has no horizontal
            // fit at all.
            if (fit != null && fit.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Preferred(rt, 1));
            grp?.Arrange(1);
        }

        static T Get<T>(Component c) where T : Behaviour
        {
            var x = c.GetComponent<T>();
            return x != null && x.isActiveAndEnabled ? x : null;
        }

        /// <summary>A LayoutElement's preferred size if set, else the largest of the group's and the graphics' (0 for none).</summary>
        internal static float Preferred(RectTransform rt, int axis)
        {
            var le = Get<LayoutElement>(rt);
            // A LayoutElement in this stub can only give a preferred height. uGUI's also has a
            // preferred width and minimum and flexible sizes, and this stub reads none of them.
            if (le != null && axis == 1 && le.preferredHeight >= 0f) return le.preferredHeight;
            float v = 0f;
            var grp = Get<HorizontalOrVerticalLayoutGroup>(rt);
            if (grp != null) v = grp.Preferred(axis);
            foreach (var s in rt.GetComponents<ILayoutSource>())
                if (!(s is Behaviour b) || b.isActiveAndEnabled) v = Mathf.Max(v, axis == 0 ? s.preferredWidth : s.preferredHeight);
            return v;
        }
    }
}
