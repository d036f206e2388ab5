// Stand-in for Unity's EventSystems: EventSystem, pointer event data, raycast results, handler interfaces and the
// Input System UI module, which turns Mouse / Touchscreen state into down, click, drag and scroll events sent up
// the hierarchy to the nearest handler, as Unity's pointer module does.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: they are MonoBehaviours, as in Unity, so they get the lifecycle messages.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored, unlike Unity, whose event data keeps it and offers
        /// Use and used.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;
        internal GameObject m_lastPress;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float index;
        public int depth;
        public int sortingOrder;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_all = new List<BaseRaycaster>();
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        protected override void OnEnable() { if (!s_all.Contains(this)) s_all.Add(this); }
        protected override void OnDisable() => s_all.Remove(this);
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        static EventSystem()
        {
            Host.Resetting += () => { s_systems.Clear(); BaseRaycaster.s_all.Clear(); };
        }

        public static EventSystem current => s_systems.Count > 0 ? s_systems[0] : null;
        public int pixelDragThreshold { get; set; } = 10;
        public BaseInputModule currentInputModule { get; private set; }

        protected override void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected override void OnDisable() => s_systems.Remove(this);

        protected virtual void Update()
        {
            if (current != this) return;
            currentInputModule = null;
            // Unity's EventSystem updates every module and switches to the first one whose
            // ShouldActivateModule holds, calling DeactivateModule and ActivateModule on a change.
            // Here the first active and enabled module simply runs.
            foreach (var m in GetComponents<BaseInputModule>()) if (m.isActiveAndEnabled) { currentInputModule = m; break; }
            currentInputModule?.Process();
        }

        /// <summary>All raycasters' hits, best first: canvas order, then the graphic drawn last.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.s_all.ToArray()) if (r != null && r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
            // Unlike Unity's comparer, camera depth, sorting layer and hit distance are not
            // compared. Between raycasters only sortOrderPriority and then renderOrderPriority
            // count, higher first.
            raycastResults.Sort((a, b) =>
            {
                if (a.module != b.module)
                {
                    if (a.module.sortOrderPriority != b.module.sortOrderPriority) return b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                    if (a.module.renderOrderPriority != b.module.renderOrderPriority) return b.module.renderOrderPriority.CompareTo(a.module.renderOrderPriority);
                }
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
                return a.index.CompareTo(b.index);
            });
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
    }

    /// <summary>Finds and calls handlers: the nearest object up the hierarchy with an enabled component of the handler type.</summary>
    internal static class ExecuteEvents
    {
        static bool Live(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        internal static GameObject GetEventHandler<T>(GameObject go) where T : IEventSystemHandler
        {
            for (var t = go == null ? null : go.transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<Component>()) if (c is T && Live(c)) return t.gameObject;
            return null;
        }

        internal static bool Execute<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call) where T : IEventSystemHandler
        {
            if (go == null) return false;
            bool any = false;
            foreach (var c in go.GetComponents<Component>())
            {
                if (!(c is T h) || !Live(c)) continue;
                any = true;
                Host.Call(() => call(h, data));
            }
            return any;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> call) where T : IEventSystemHandler
        {
            var h = GetEventHandler<T>(go);
            Execute(h, data, call);
            return h;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    /// <summary>The pointer part of the Input System UI module: one pointer for the mouse (left and right button), one per touch.</summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        /// <summary>
        /// Unlike Unity's module, this one does not read the middle mouse button, pens or tracked
        /// devices. It sends no enter, exit, up, drop or potential-drag events, so only down,
        /// click, begin drag, drag, end drag and scroll reach handlers.
        /// </summary>
        readonly PointerEventData[] m_mouse = new PointerEventData[2];
        readonly Dictionary<int, PointerEventData> m_touches = new Dictionary<int, PointerEventData>();
        readonly List<RaycastResult> m_hits = new List<RaycastResult>();

        public override void Process()
        {
            var es = eventSystem;
            if (es == null) return;
            var ts = Touchscreen.current;
            if (ts != null)
                foreach (var t in ts.touches)
                {
                    bool down = t.press.wasPressedThisFrame, up = t.press.wasReleasedThisFrame;
                    if (!t.press.isPressed && !up && !down) continue;
                    int id = t.touchId.ReadValue();
                    if (!m_touches.TryGetValue(id, out var d)) m_touches[id] = d = new PointerEventData(es);
                    var pos = t.position.ReadValue();
                    d.delta = pos - d.position;
                    if (down) d.delta = Vector2.zero;
                    d.position = pos;
                    Step(es, d, Hit(es, d), down, up);
                    if (up) m_touches.Remove(id);
                }
            var m = Mouse.current;
            if (m == null) return;
            var buttons = new[] { m.leftButton, m.rightButton };
            var mp = m.position.ReadValue();
            GameObject over = null;
            for (int b = 0; b < 2; b++)
            {
                var d = m_mouse[b] ?? (m_mouse[b] = new PointerEventData(es) { button = (PointerEventData.InputButton)b });
                d.delta = mp - d.position;
                d.position = mp;
                if (b == 0)
                {
                    over = Hit(es, d);
                    var sc = m.scroll.ReadValue();
                    if (sc.sqrMagnitude > 0f)
                    {
                        d.scrollDelta = sc / 120f;
                        ExecuteEvents.ExecuteHierarchy<IScrollHandler>(over, d, (h, e) => h.OnScroll(e));
                        d.scrollDelta = Vector2.zero;
                    }
                }
                else d.pointerCurrentRaycast = m_mouse[0].pointerCurrentRaycast;
                Step(es, d, over, buttons[b].wasPressedThisFrame, buttons[b].wasReleasedThisFrame);
            }
        }

        GameObject Hit(EventSystem es, PointerEventData d)
        {
            es.RaycastAll(d, m_hits);
            d.pointerCurrentRaycast = m_hits.Count > 0 ? m_hits[0] : default;
            m_hits.Clear();
            return d.pointerCurrentRaycast.gameObject;
        }

        static void Step(EventSystem es, PointerEventData d, GameObject go, bool down, bool up)
        {
            if (down) Press(d, go);
            Drag(es, d);
            if (up) Release(d, go);
        }

        static void Press(PointerEventData d, GameObject go)
        {
            d.eligibleForClick = true;
            d.delta = Vector2.zero;
            d.dragging = false;
            d.useDragThreshold = true;
            d.pressPosition = d.position;
            d.pointerPressRaycast = d.pointerCurrentRaycast;
            var pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(go, d, (h, e) => h.OnPointerDown(e))
                ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            float now = Time.unscaledTime;
            d.clickCount = pressed == d.m_lastPress && now - d.clickTime < 0.3f ? d.clickCount + 1 : 1;
            d.clickTime = now;
            d.pointerPress = d.m_lastPress = pressed;
            d.pointerClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
        }

        static void Drag(EventSystem es, PointerEventData d)
        {
            if (d.pointerDrag == null || d.delta.sqrMagnitude <= 0f) return;
            if (!d.dragging)
            {
                float th = es.pixelDragThreshold;
                if (d.useDragThreshold && (d.pressPosition - d.position).sqrMagnitude < th * th) return;
                ExecuteEvents.Execute<IBeginDragHandler>(d.pointerDrag, d, (h, e) => h.OnBeginDrag(e));
                d.dragging = true;
            }
            if (d.pointerPress != d.pointerDrag)
            {
                d.eligibleForClick = false;
                d.pointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(d.pointerDrag, d, (h, e) => h.OnDrag(e));
        }

        static void Release(PointerEventData d, GameObject go)
        {
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (d.eligibleForClick && d.pointerClick != null && d.pointerClick == click)
                ExecuteEvents.Execute<IPointerClickHandler>(d.pointerClick, d, (h, e) => h.OnPointerClick(e));
            if (d.pointerDrag != null && d.dragging) ExecuteEvents.Execute<IEndDragHandler>(d.pointerDrag, d, (h, e) => h.OnEndDrag(e));
            d.eligibleForClick = d.dragging = false;
            d.pointerPress = d.pointerDrag = d.pointerClick = null;
        }
    }
}
