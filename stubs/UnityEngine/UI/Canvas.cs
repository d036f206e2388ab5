// Stand-in for Unity's Canvas, CanvasGroup, CanvasScaler and GraphicRaycaster: a root screen canvas sizes itself
// from the screen and its scaler; the raycaster hits graphics by their rects (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        static readonly List<Canvas> s_all = new List<Canvas>();
        static int s_order;
        RenderMode m_mode;
        bool m_driving;
        internal int m_renderOrder = ++s_order;

        static Canvas()
        {
            Host.BeginFrame += () => { foreach (var c in s_all.ToArray()) if (c.m_go != null && !c.m_go.m_asset) c.Drive(); };
            Host.Resetting += () => s_all.Clear();
        }
        internal override void OnAdded() => Bind();
        internal override void OnCloned() { m_renderOrder = ++s_order; Bind(); }
        void Bind() { if (transform is RectTransform rt) { rt.m_canvas = this; s_all.Add(this); } }
        internal override void OnRemoved() { s_all.Remove(this); if (transform is RectTransform rt && rt.m_canvas == this) rt.m_canvas = null; }

        public RenderMode renderMode { get => m_mode; set { m_mode = value; Drive(); } }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }

        /// <summary>Nested canvases take the root's factor; a root takes its CanvasScaler's, as Unity's scaler sets it.</summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var sc = GetComponent<CanvasScaler>();
                return sc != null && sc.enabled ? sc.Factor(this) : 1f;
            }
        }

        /// <summary>Sizes a root screen canvas: the screen in canvas units, centred on the screen, scaled by scaleFactor.</summary>
        internal void Drive()
        {
            if (m_driving || m_go == null || m_mode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            m_driving = true;
            try
            {
                float s = Mathf.Max(1e-4f, scaleFactor);
                rt.DriveCanvas(new Vector2(Screen.width / s, Screen.height / s), s, new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f));
            }
            finally { m_driving = false; }
        }

        public static void ForceUpdateCanvases()
        {
            foreach (var c in s_all.ToArray()) c.Drive();
            UiLayout.Pass();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        ScaleMode m_mode;
        Vector2 m_ref = new Vector2(800f, 600f);
        float m_weight;

        public ScaleMode uiScaleMode { get => m_mode; set { m_mode = value; Redrive(); } }
        public Vector2 referenceResolution { get => m_ref; set { m_ref = value; Redrive(); } }
        public float matchWidthOrHeight { get => m_weight; set { m_weight = value; Redrive(); } }
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        void Redrive() => GetComponent<Canvas>()?.Drive();

        /// <summary>The canvas scale factor as Unity's scaler computes it: ScaleWithScreenSize blends the width and height
        /// ratios in log space (match width or height); a world canvas takes dynamicPixelsPerUnit; otherwise 1.</summary>
        internal float Factor(Canvas c)
        {
            if (c.renderMode == RenderMode.WorldSpace) return dynamicPixelsPerUnit;
            // ConstantPhysicalSize gives 1 here, unlike Unity, which derives the factor from the
            // screen DPI and physical unit. ConstantPixelSize also stays at 1, because this stub
            // offers no scaleFactor setting for it.
            if (m_mode != ScaleMode.ScaleWithScreenSize) return 1f;
            // Only the match-width-or-height blend exists here. Unity's Expand and Shrink screen
            // match modes have no counterpart.
            float lw = (float)System.Math.Log(Screen.width / m_ref.x, 2), lh = (float)System.Math.Log(Screen.height / m_ref.y, 2);
            return Mathf.Pow(2f, Mathf.Lerp(lw, lh, m_weight));
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        static readonly List<Graphic> s_found = new List<Graphic>();
        Canvas m_canvas;
        Canvas canvas => m_canvas != null ? m_canvas : (m_canvas = GetComponent<Canvas>());

        public override Camera eventCamera => canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : int.MinValue;
        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.m_renderOrder : int.MinValue;

        /// <summary>Hits the graphics of this canvas (not of nested canvases) whose rect holds the point; depth is the drawing order.</summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            s_found.Clear();
            Collect(c.transform, true);
            var cam = eventCamera;
            for (int i = 0; i < s_found.Count; i++)
            {
                var g = s_found[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                // Unity orders hits by each graphic's rendered depth and skips undrawn graphics,
                // reversed graphics and blocking objects. Here depth is the graphic's place in
                // Collect's depth-first walk, so later siblings and children rank higher.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, depth = i, sortingOrder = c.sortingOrder, index = resultAppendList.Count,
                });
            }
        }

        static void Collect(Transform t, bool top)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (!top) { var nested = t.GetComponent<Canvas>(); if (nested != null && nested.enabled) return; }
            foreach (var g in t.GetComponents<Graphic>()) s_found.Add(g);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), false);
        }
    }
}
