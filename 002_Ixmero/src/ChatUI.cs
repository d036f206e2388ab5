using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Ixmero
{
    /// <summary>
    /// UI builders, colours and the voice subtitle used across the screens. The chat window itself
    /// is not part of the program, so only the pieces the other screens call live here.
    /// </summary>
    public static class ChatUI
    {
        public static readonly Color Ink = new Color(0.86f, 0.95f, 1f);
        public static readonly Color Neon = new Color(0.35f, 0.9f, 1f);
        /// <summary>Hairline for edges and outlines: the accent, faint.</summary>
        public static readonly Color Hair = new Color(0.35f, 0.9f, 1f, 0.35f);

        /// <summary>
        /// True in the frame the chat input took media from the clipboard. There is no chat input
        /// here, so nothing is ever pasted as media.
        /// </summary>
        public static bool MediaPastedThisFrame { get; private set; }

        static Font _font;
        static Text _subtitle;

        public static Font UiFont()
        {
            if (_font == null)
                _font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Roboto", "Noto Sans", "Arial" }, 32);
            return _font;
        }

        /// <summary>Anchors the rect to the span and zeroes its offsets, so it fills the span.</summary>
        public static void Stretch(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>A child rect with a tinted Image (raycast target on, pivot at the centre).</summary>
        public static RectTransform Panel(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 size, Vector2 pos, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            go.AddComponent<Image>().color = color;
            return rt;
        }

        /// <summary>A child legacy Text label; white unless a colour is given.</summary>
        public static Text Text(RectTransform parent, string name, Font font, int size, TextAnchor anchor, Color? color = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = color ?? Color.white;
            return t;
        }

        /// <summary>uGUI needs one EventSystem; it reads input through the Input System.</summary>
        public static void EnsureEventSystem()
        {
            if (EventSystem.current != null || Object.FindAnyObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
            Object.DontDestroyOnLoad(go);
        }

        /// <summary>A new answer of hers starts; its text arrives through AgentClient.OnReplyChunk.</summary>
        public static void NewAvatarMessage()
        {
            HideSubtitle();
            Debug.Log("[ChatUI] новое сообщение аватара");
        }

        /// <summary>Subtitle of the voice chunk now playing, at the bottom of the screen.</summary>
        public static void ShowSubtitle(string text)
        {
            if (_subtitle == null)
            {
                var go = new GameObject("IxmeroSubtitle");
                Object.DontDestroyOnLoad(go);
                var c = go.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 20;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1080, 1920);
                scaler.matchWidthOrHeight = 1f;
                _subtitle = Text((RectTransform)go.transform, "Subtitle", UiFont(), 40, TextAnchor.LowerCenter);
                var rt = _subtitle.rectTransform;
                Stretch(rt, new Vector2(0f, 0f), new Vector2(1f, 0f));
                rt.pivot = new Vector2(0.5f, 0f);
                rt.offsetMin = new Vector2(60f, 90f);
                rt.offsetMax = new Vector2(-60f, 330f);
                _subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;
                _subtitle.verticalOverflow = VerticalWrapMode.Overflow;
                _subtitle.raycastTarget = false;
                var o = _subtitle.gameObject.AddComponent<Outline>();
                o.effectColor = new Color(0f, 0f, 0f, 0.85f);
                o.effectDistance = new Vector2(2f, -2f);
            }
            _subtitle.text = text ?? "";
            _subtitle.transform.parent.gameObject.SetActive(true);
        }

        public static void HideSubtitle()
        {
            if (_subtitle == null) return;
            _subtitle.text = "";
            _subtitle.transform.parent.gameObject.SetActive(false);
        }
    }
}
