// Stand-in for uGUI's Selectable, Button, Toggle and ScrollRect: clicks through the event system raise their events;
// the scroll rect moves its content on wheel and drag, clamped to the viewport. No transitions are drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;

        /// <summary>Interactable unless a CanvasGroup up the hierarchy says otherwise.</summary>
        public virtual bool IsInteractable()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>Only named by the scripts.</summary>
    public class Toggle : Selectable { }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        /// <summary>
        /// There is no vertical flag, so vertical movement is always allowed, unlike Unity, where
        /// vertical can be turned off.
        /// </summary>
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>Content bounds (min, max) in the viewport's local space.</summary>
        void Bounds(out Vector2 cMin, out Vector2 cMax, out Rect view)
        {
            var v = View;
            view = v.rect;
            var w = new Vector3[4];
            content.GetWorldCorners(w);
            cMin = v.InverseTransformPoint(w[0]);
            cMax = v.InverseTransformPoint(w[2]);
        }

        /// <summary>0 shows the bottom of the content, 1 its top.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Bounds(out var cMin, out var cMax, out var view);
                float hidden = cMax.y - cMin.y - view.height;
                return hidden <= 0f ? (view.yMin > cMin.y ? 1f : 0f) : (view.yMin - cMin.y) / hidden;
            }
            set
            {
                if (content == null) return;
                Bounds(out var cMin, out var cMax, out var view);
                float hidden = cMax.y - cMin.y - view.height;
                float want = hidden <= 0f ? view.yMax - (cMax.y - cMin.y) : view.yMin - value * hidden;
                var p = content.anchoredPosition;
                p.y += want - cMin.y;
                content.anchoredPosition = p;
            }
        }

        /// <summary>Moves the content by a local offset; Clamped keeps it covering the view (top-aligned when shorter).</summary>
        void Move(Vector2 d)
        {
            if (!horizontal) d.x = 0f;
            var p = content.anchoredPosition + d;
            content.anchoredPosition = p;
            // Elastic acts like Unrestricted here, with no spring back. No velocity is kept, so
            // unlike Unity there is no elasticity or inertia after a drag.
            if (movementType != MovementType.Clamped) return;
            Bounds(out var cMin, out var cMax, out var view);
            var fix = Vector2.zero;
            for (int a = 0; a < 2; a++)
            {
                float size = cMax[a] - cMin[a], vmin = a == 0 ? view.xMin : view.yMin, vmax = a == 0 ? view.xMax : view.yMax;
                if (size <= vmax - vmin) fix[a] = a == 1 ? vmax - cMax[a] : vmin - cMin[a];
                else if (cMin[a] > vmin) fix[a] = vmin - cMin[a];
                else if (cMax[a] < vmax) fix[a] = vmax - cMax[a];
            }
            content.anchoredPosition = p + fix;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (content == null || !IsActive()) return;
            var d = data.scrollDelta;
            d.y *= -1f;
            if (!horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0f; }
            Move(d * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (content == null || !IsActive() || eventData.button != PointerEventData.InputButton.Left) return;
            var cam = eventData.pressEventCamera;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, cam, out var now)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position - eventData.delta, cam, out var before)) return;
            Move(now - before);
        }
    }
}
