using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixmero
{
    /// <summary>Press feedback on a menu row: its Image flashes in the accent colour on pointer down and fades back.</summary>
    public class TapFlash : MonoBehaviour, IPointerDownHandler
    {
        const float Fade = 0.18f;
        static readonly Color Flash = new Color(ChatUI.Neon.r, ChatUI.Neon.g, ChatUI.Neon.b, 0.28f);
        Image _img;
        Color _rest;
        float _left;

        public void OnPointerDown(PointerEventData e)
        {
            if (_img == null) { _img = GetComponent<Image>(); if (_img == null) return; _rest = _img.color; }
            _left = Fade;
            _img.color = Flash;
        }

        void Update()
        {
            if (_left <= 0f || _img == null) return;
            _left -= Time.unscaledDeltaTime;
            _img.color = Color.Lerp(_rest, Flash, Mathf.Clamp01(_left / Fade));
        }
    }
}
