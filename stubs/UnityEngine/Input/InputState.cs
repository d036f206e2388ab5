// The stand-in's input entry for hosts and tests (not part of Unity's API): press keys, move and press the mouse,
// touch the screen, type text. Scripts see a change from the next frame on (wasPressedThisFrame holds for that frame).
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    public static class InputState
    {
        static Keyboard Kb => Keyboard.current;

        public static void PressKey(Key key) => SetKey(key, true);
        public static void ReleaseKey(Key key) => SetKey(key, false);
        static void SetKey(Key key, bool down)
        {
            var kb = Kb;
            kb[key].Set(down);
            kb.m_ctrl.Set(kb[Key.LeftCtrl].Live || kb[Key.RightCtrl].Live);
            kb.m_shift.Set(kb[Key.LeftShift].Live || kb[Key.RightShift].Live);
        }

        /// <summary>Characters for Keyboard.onTextInput, raised at the start of the next frame.</summary>
        public static void Type(string text) { foreach (var c in text ?? "") Kb.m_typed.Enqueue(c); }

        /// <summary>Moves the mouse to a screen point (pixels, origin bottom-left); the delta adds up until the next frame.</summary>
        public static void MoveMouse(Vector2 screen)
        {
            var m = Mouse.current;
            m.delta.m_live += screen - m.position.m_live;
            m.position.m_live = screen;
        }
        /// <summary>0 = left, 1 = right.</summary>
        public static void PressMouse(int button = 0) => Button(button).Set(true);
        public static void ReleaseMouse(int button = 0) => Button(button).Set(false);
        /// <summary>Wheel movement; one notch is 120 (y up = away from the user).</summary>
        public static void Scroll(Vector2 delta) => Mouse.current.scroll.m_live += delta;
        static ButtonControl Button(int b) => b == 1 ? Mouse.current.rightButton : Mouse.current.leftButton;

        /// <summary>Puts finger <paramref name="id"/> down at a screen point, or moves it there.</summary>
        public static void Touch(int id, Vector2 screen)
        {
            var t = Touchscreen.current.Slot(id, true);
            if (t == null) return;
            if (t.Live) t.delta.m_live += screen - t.position.m_live;
            t.position.m_live = screen;
            t.press.Set(true);
        }
        /// <summary>Lifts finger <paramref name="id"/>.</summary>
        public static void EndTouch(int id) => Touchscreen.current.Slot(id, false)?.press.Set(false);
    }
}
