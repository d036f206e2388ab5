// Stand-in for Unity's Input System devices: Keyboard, Mouse and Touchscreen exist from the start and hold the state
// that a host or a test sets through StandIn.InputState; each frame's state (pressed / released this frame, deltas)
// rolls at the start of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Controls are plain objects fed through Set and the m_live fields rather than device events.
    /// Roll copies those live values into what ReadValue and the ThisFrame flags report, so reads
    /// between rolls stay fixed. There are no press thresholds, device lists or control paths as in
    /// Unity.
    /// </summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56,
        LeftMeta = 57, RightMeta = 58, LeftCommand = 57, RightCommand = 58,
        Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65,
        Home = 68, End = 69, Delete = 71, NumpadEnter = 77,
    }

    public class Keyboard
    {
        internal readonly Dictionary<Key, KeyControl> m_keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// ctrlKey and shiftKey are separate controls, not tied to the LeftCtrl, RightCtrl,
        /// LeftShift and RightShift keys. In Unity they follow either key of the pair.
        /// </summary>
        internal readonly ButtonControl m_ctrl = new ButtonControl(), m_shift = new ButtonControl();
        internal readonly Queue<char> m_typed = new Queue<char>();

        public static Keyboard current => Devices.keyboard;

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_keys.TryGetValue(key, out var k)) m_keys[key] = k = new KeyControl();
                return k;
            }
        }
        public ButtonControl ctrlKey => m_ctrl;
        public ButtonControl shiftKey => m_shift;
        public KeyControl leftCommandKey => this[Key.LeftCommand];
        public KeyControl rightCommandKey => this[Key.RightCommand];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];

        /// <summary>Characters typed since the last frame, raised at the start of the frame.</summary>
        public event Action<char> onTextInput;

        internal void Roll()
        {
            foreach (var k in m_keys.Values) k.Roll();
            m_ctrl.Roll(); m_shift.Roll();
            while (m_typed.Count > 0)
            {
                char c = m_typed.Dequeue();
                Host.Call(() => onTextInput?.Invoke(c));
            }
        }
    }

    public class Mouse
    {
        public static Mouse current => Devices.mouse;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control { m_accumulate = true };
        public Vector2Control scroll { get; } = new Vector2Control { m_accumulate = true };
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        internal void Roll()
        {
            position.Roll(); delta.Roll(); scroll.Roll();
            leftButton.Roll(); rightButton.Roll();
        }
    }

    public class Touchscreen
    {
        public static Touchscreen current => Devices.touchscreen;
        readonly TouchControl[] m_touches = new TouchControl[10];
        public TouchControl primaryTouch { get; } = new TouchControl();
        public TouchControl[] touches => m_touches;
        int m_primary = -1;

        public Touchscreen() { for (int i = 0; i < m_touches.Length; i++) m_touches[i] = new TouchControl(); }

        /// <summary>The slot of a live touch with this id, or a free slot for a new one.</summary>
        internal TouchControl Slot(int id, bool create)
        {
            foreach (var t in m_touches) if (t.Live && t.m_id == id) return t;
            if (!create) return null;
            foreach (var t in m_touches) if (!t.Live && !t.press.Pending) { t.m_id = id; return t; }
            return null;
        }

        internal void Roll()
        {
            foreach (var t in m_touches) t.Roll();
            if (m_primary < 0 || (!m_touches[m_primary].press.isPressed && !m_touches[m_primary].press.wasReleasedThisFrame))
            {
                m_primary = -1;
                for (int i = 0; i < m_touches.Length; i++) if (m_touches[i].press.wasPressedThisFrame) { m_primary = i; break; }
            }
            if (m_primary >= 0) primaryTouch.CopyFrom(m_touches[m_primary]);
            else primaryTouch.CopyFrom(null);
        }
    }

    /// <summary>The devices and their per-frame roll (Host.BeginFrame).</summary>
    internal static class Devices
    {
        /// <summary>
        /// The devices always exist, so each current is never null here. In Unity, current is null
        /// when no such device is connected.
        /// </summary>
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static Touchscreen touchscreen = new Touchscreen();
        static Devices()
        {
            Host.BeginFrame += () => { keyboard.Roll(); mouse.Roll(); touchscreen.Roll(); };
            Host.Resetting += () => { keyboard = new Keyboard(); mouse = new Mouse(); touchscreen = new Touchscreen(); };
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        bool m_down, m_pressed, m_wasPressed, m_wasReleased;
        int m_downs, m_ups;
        internal bool Pending => m_downs + m_ups > 0;
        internal bool Live => m_down;

        public bool isPressed => m_pressed;
        public bool wasPressedThisFrame => m_wasPressed;
        public bool wasReleasedThisFrame => m_wasReleased;
        public override float ReadValue() => m_pressed ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down == m_down) return;
            m_down = down;
            if (down) m_downs++; else m_ups++;
        }
        /// <summary>A press (or release) since the last frame holds for exactly this frame, even if undone before it.</summary>
        internal void Roll()
        {
            m_pressed = m_down;
            m_wasPressed = m_downs > 0; m_wasReleased = m_ups > 0;
            m_downs = m_ups = 0;
        }
        internal void CopyFrom(ButtonControl o)
        {
            m_down = m_pressed = o != null && o.m_pressed;
            m_wasPressed = o != null && o.m_wasPressed; m_wasReleased = o != null && o.m_wasReleased;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal bool m_accumulate;
        internal Vector2 m_live, m_value;
        public override Vector2 ReadValue() => m_value;
        internal void Roll() { m_value = m_live; if (m_accumulate) m_live = Vector2.zero; }
    }

    public class IntegerControl : InputControl<int>
    {
        internal int m_value;
        public override int ReadValue() => m_value;
    }

    /// <summary>
    /// Derives from the untyped InputControl, so it has no ReadValue. Unity's TouchControl reads a
    /// whole touch state.
    /// </summary>
    public class TouchControl : InputControl
    {
        internal int m_id;
        internal bool Live => press.Live;
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control { m_accumulate = true };
        public IntegerControl touchId { get; } = new IntegerControl();

        internal void Roll()
        {
            press.Roll(); position.Roll(); delta.Roll();
            touchId.m_value = m_id;
        }
        internal void CopyFrom(TouchControl o)
        {
            press.CopyFrom(o?.press);
            position.m_value = o == null ? Vector2.zero : o.position.m_value;
            delta.m_value = o == null ? Vector2.zero : o.delta.m_value;
            touchId.m_value = o == null ? 0 : o.touchId.m_value;
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Empty here. Unity's InputControl carries a name, a path and its device.
    /// </summary>
    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }
}
