/*
 * Builds a short popup menu from label and action pairs on the root canvas above a given UI
 * element, and tears it down again. Show always calls Close first, so at most one menu exists, and
 * the shared _open field tracks it. Behind the menu, a full-screen, almost invisible button closes
 * it on a click outside. Each row closes the menu and then runs its action. The box opens at the
 * given screen point and is pulled back so its right and bottom edges stay on the canvas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Ixmero
{
    /// <summary>
    /// Короткое меню по правой кнопке. Строится заново при каждом открытии и закрывается
    /// щелчком по пункту или мимо меню.
    /// </summary>
    internal static class ClickMenu
    {
        /// <summary>
        /// The host object of the one open menu, or null. Every caller shares it because the class
        /// is static.
        /// </summary>
        private static GameObject _open;

        public static void Close()
        {
            // Unity defers Destroy to the end of the frame. Clearing the field at once still lets
            // Show start a new menu straight away.
            if (_open != null) UnityEngine.Object.Destroy(_open);
            _open = null;
        }

        public static void Show(RectTransform near, Vector2 screen, Camera cam,
            List<(string text, Action act)> items)
        {
            Close();
            if (near == null || items == null || items.Count == 0) return;
            var canvas = near.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            // The menu attaches to the root canvas rather than to the nested canvas of near, so
            // its background can cover the whole screen.
            var root = (canvas.rootCanvas != null ? canvas.rootCanvas : canvas).transform as RectTransform;

            _open = new GameObject("ClickMenu");
            _open.transform.SetParent(root, false);
            var host = _open.AddComponent<RectTransform>();
            ChatUI.Stretch(host, Vector2.zero, Vector2.one);

            // фон ловит щелчок мимо меню и закрывает его
            var away = ChatUI.Panel(host, "Away", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                new Color(0, 0, 0, 0.001f)).gameObject;
            // The almost transparent background still receives the click through raycastTarget.
            // The Button, with no visual transition, turns that click into Close.
            away.GetComponent<Image>().raycastTarget = true;
            var awayBtn = away.AddComponent<Button>();
            awayBtn.transition = Selectable.Transition.None;
            awayBtn.onClick.AddListener(Close);

            var box = ChatUI.Panel(host, "Box", new Vector2(0, 0), new Vector2(0, 0), new Vector2(300, 0),
                Vector2.zero, new Color(0.02f, 0.06f, 0.10f, 0.97f));
            box.pivot = new Vector2(0, 1);
            var vlg = box.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.padding = new RectOffset(0, 0, 6, 6);
            var fit = box.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var edge = ChatUI.Panel(box, "Edge", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear);
            // ignoreLayout keeps the edge out of the vertical layout, so it spans the whole box
            // instead of becoming an extra row.
            edge.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var ol = edge.gameObject.AddComponent<Outline>();
            ol.effectColor = ChatUI.Hair;
            ol.effectDistance = new Vector2(1, 1);
            // The edge's own graphic is clear; the hairline keeps its own alpha.
            ol.useGraphicAlpha = false;

            var font = ChatUI.UiFont();
            foreach (var it in items)
            {
                var row = ChatUI.Panel(box, "Item", Vector2.zero, Vector2.one, new Vector2(0, 58), Vector2.zero,
                    new Color(0, 0, 0, 0.001f));
                row.GetComponent<Image>().raycastTarget = true;
                var le = row.gameObject.AddComponent<LayoutElement>();
                // Each row asks for 58 units of height, and the placement code below assumes this
                // same value.
                le.preferredHeight = 58;
                var btn = row.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                // The action is copied into a local for the listener. Close runs before it, so an
                // action that opens another menu is not torn down by this one.
                var act = it.act;
                btn.onClick.AddListener(() => { Close(); act?.Invoke(); });
                row.gameObject.AddComponent<TapFlash>();
                var t = ChatUI.Text(row, "Label", font, 28, TextAnchor.MiddleLeft, ChatUI.Ink);
                ChatUI.Stretch(t.rectTransform, Vector2.zero, Vector2.one);
                t.rectTransform.offsetMin = new Vector2(22, 0);
                t.text = it.text;
            }

            // место: там, где был курсор, но меню не уходит за край экрана
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, cam, out var local))
            {
                float w = box.sizeDelta.x;
                // The height is worked out from the rows rather than read from the box, because
                // its fitter sizes it only on a later layout pass. Each row adds 58, plus 12 of
                // padding and 40 more, so 3 items give 226.
                float h = 58 * items.Count + 12 + 40;
                float halfW = root.rect.width * 0.5f, halfH = root.rect.height * 0.5f;
                // With the pivot at the top-left, capping x at halfW - w keeps the right edge on
                // the canvas, and raising y to at least -halfH + h keeps the bottom edge on it. On
                // a canvas 1920 wide with a box 300 wide, x is capped at 660.
                local.x = Mathf.Min(local.x, halfW - w);
                local.y = Mathf.Max(local.y, -halfH + h);
                box.anchoredPosition = local;
                // Centre anchors make anchoredPosition count from the middle of the canvas, the
                // same origin the clamp bounds above assume.
                box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            }
        }
    }
}
