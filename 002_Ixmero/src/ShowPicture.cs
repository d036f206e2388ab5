using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Ixmero
{
    /// <summary>
    /// «Покажи картинку»: ведущая приносит картинку (из беседы, по адресу) и показывает её на экране:
    /// широкую или квадратную — плиткой в верхней части экрана, узкую — на весь экран на чёрном фоне.
    /// Картинка держится заданное время и гаснет сама; по команде её можно убрать раньше.
    /// </summary>
    public class ShowPicture : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened component is the instance.
        /// </summary>
        public static ShowPicture Instance { get; private set; }

        /// <summary>
        /// AddComponent runs Awake immediately on the new active object, so Instance is already set
        /// when this returns.
        /// </summary>
        public static ShowPicture Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("IxmeroPicture");
            return go.AddComponent<ShowPicture>();
        }

        private RawImage _img;
        private Image _back;              // чёрный фон под картинкой на весь экран
        private RectTransform _area;
        private CanvasGroup _fade;
        private Coroutine _run;
        private GameObject _timer;        // полоска отсчёта под картинкой
        private RectTransform _timerFill;
        private float _timerStart, _timerLen;

        private void Awake()
        {
            Instance = this;
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above overlay canvases with a lower sortingOrder.
            canvas.sortingOrder = 5;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080, 1920);
            // Scaling follows screen height only, so the tile keeps its size relative to a
            // 1920-unit-tall screen.
            scaler.matchWidthOrHeight = 1f;

            _fade = gameObject.AddComponent<CanvasGroup>();
            _fade.alpha = 0f;
            _fade.interactable = false;
            // The overlay never takes clicks or touches, even while visible.
            _fade.blocksRaycasts = false;

            var bgo = new GameObject("Backdrop", typeof(RectTransform));   // чёрный фон на весь экран
            bgo.transform.SetParent(transform, false);
            var brt = bgo.GetComponent<RectTransform>();
            brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            _back = bgo.AddComponent<Image>();
            _back.color = Color.black;
            _back.raycastTarget = false;
            _back.enabled = false;                         // включается, только когда картинка на весь экран

            var go = new GameObject("Area", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            _area = go.GetComponent<RectTransform>();
            SetArea(true);                                 // по умолчанию — плитка вверху экрана

            var iconGo = new GameObject("Pic", typeof(RectTransform));
            iconGo.transform.SetParent(go.transform, false);
            var ip = iconGo.GetComponent<RectTransform>();
            ip.anchorMin = Vector2.zero; ip.anchorMax = Vector2.one;
            ip.offsetMin = ip.offsetMax = Vector2.zero;
            _img = iconGo.AddComponent<RawImage>();
            _img.raycastTarget = false;
            var fit = iconGo.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;   // пропорции картинки сохраняются
            // This placeholder ratio is replaced by the real one in Show.
            fit.aspectRatio = 1.5f;

            // Полоска отсчёта под картинкой: полная в начале, убывает к сроку, потом пропадает
            var tgo = new GameObject("Timer", typeof(RectTransform));
            // The bar is parented to the picture, so it follows the fitted width and the fade
            // scale.
            tgo.transform.SetParent(iconGo.transform, false);
            var trt = tgo.GetComponent<RectTransform>();
            trt.anchorMin = new Vector2(0f, 0f); trt.anchorMax = new Vector2(1f, 0f);
            trt.pivot = new Vector2(0.5f, 1f);
            trt.sizeDelta = new Vector2(0f, 14f);
            // With the pivot at its top and the anchor at the picture's bottom, the bar spans 14
            // to 28 units below the picture.
            trt.anchoredPosition = new Vector2(0f, -14f);           // под картинкой, но не на ней
            var tback = tgo.AddComponent<Image>();
            tback.color = new Color(1f, 1f, 1f, 0.12f);             // тихий след — помнить, сколько ждать
            tback.raycastTarget = false;

            var fgo = new GameObject("Fill", typeof(RectTransform));
            fgo.transform.SetParent(tgo.transform, false);
            _timerFill = fgo.GetComponent<RectTransform>();
            _timerFill.anchorMin = Vector2.zero; _timerFill.anchorMax = Vector2.one;
            _timerFill.offsetMin = _timerFill.offsetMax = Vector2.zero;
            var tfill = fgo.AddComponent<Image>();
            tfill.color = new Color(0.35f, 0.9f, 1f, 0.95f);
            tfill.raycastTarget = false;
            _timer = tgo;
            _timer.SetActive(false);
        }

        // Полоска отсчёта убывает и гаснет сама ровно в свой срок
        private void Update()
        {
            if (_timer == null || !_timer.activeSelf) return;
            // Max(0.1) avoids dividing by zero. For example, 4 s into a 10 s timer gives left =
            // 0.6.
            float left = 1f - (Time.time - _timerStart) / Mathf.Max(0.1f, _timerLen);
            if (left <= 0f) { _timer.SetActive(false); return; }
            // The fill shrinks from the right edge.
            _timerFill.anchorMax = new Vector2(left, 1f);
        }

        // широкая и квадратная картинка — плиткой в верхней части экрана; узкая — на весь экран
        private void SetArea(bool wide)
        {
            _area.anchorMin = wide ? new Vector2(0.03f, 0.55f) : Vector2.zero;
            _area.anchorMax = wide ? new Vector2(0.97f, 0.96f) : Vector2.one;
            _area.offsetMin = _area.offsetMax = Vector2.zero;
        }

        public void Show(Texture2D tex, float hold = 12f, float timer = 0f)   // timer — длина отсчёта в секундах, 0 — без полоски
        {
            if (tex == null) return;
            // A new picture replaces the running show. The next fade starts from the current
            // alpha, not from zero.
            if (_run != null) StopCoroutine(_run);
            _timerLen = timer; _timerStart = Time.time;
            // The countdown runs on its own clock, independent of hold and the fades.
            _timer.SetActive(timer > 0f);
            _timerFill.anchorMax = Vector2.one;
            // Max(1, …) guards a zero height. For example, 1080×1920 gives 0.5625 and fills the
            // screen, while 1000×1000 gives 1 and becomes a tile.
            float aspect = (float)tex.width / Mathf.Max(1, tex.height);
            bool wide = aspect >= 0.7f;                    // широкое/квадратное — плиткой; узкая телефонная — на весь экран
            _img.texture = tex;
            _img.GetComponent<AspectRatioFitter>().aspectRatio = aspect;
            SetArea(wide);
            _back.enabled = !wide;                         // на весь экран — под картинкой чёрный фон
            _run = StartCoroutine(Play(hold, wide));
        }

        // рамка лица под плиткой поднимается и опускается вместе с картинкой
        private void Frame(bool up)
        {
            // The face is searched for on every call; without one, only the picture moves.
            var face = FindAnyObjectByType<IxmeroFace>();
            if (face != null) face.PictureUp = up;
        }

        public void Hide()                                 // убрать картинку по команде
        {
            if (_run != null) StopCoroutine(_run);
            Frame(false);
            _run = StartCoroutine(FadeOut());
        }

        private IEnumerator FadeOut() { yield return Fade(0f, 0.4f); _back.enabled = false; _run = null; }

        private IEnumerator Play(float hold, bool wide)
        {
            // Only a tile raises the face frame; full-screen pictures skip the 0.25 s wait.
            if (wide) { Frame(true); yield return new WaitForSeconds(0.25f); }     // рамка успевает подняться раньше картинки
            yield return Fade(1f, 0.9f);
            // Hold is counted after the fade-in. With defaults a tile is visible about 0.25 + 0.9
            // + 12 + 1.1 s.
            yield return new WaitForSeconds(hold);
            yield return Fade(0f, 1.1f);
            _back.enabled = false;
            Frame(false);
            _run = null;
        }

        private IEnumerator Fade(float to, float seconds)
        {
            float from = _fade.alpha;
            float t = 0f;
            var rt = _img.rectTransform;
            // The picture grows from 0.94 to 1 while appearing and from 1 to 1.03 while fading.
            float sFrom = to > from ? 0.94f : 1f, sTo = to > from ? 1f : 1.03f;   // появляется и гаснет с лёгким увеличением
            while (t < seconds)
            {
                // Scaled time, so fades and WaitForSeconds pause when timeScale is 0.
                t += Time.deltaTime;
                float u = Mathf.SmoothStep(0f, 1f, t / seconds);
                _fade.alpha = Mathf.Lerp(from, to, u);
                rt.localScale = Vector3.one * Mathf.Lerp(sFrom, sTo, u);
                yield return null;
            }
            // Exact end values, even when seconds is 0 and the loop never ran.
            _fade.alpha = to;
            rt.localScale = Vector3.one * sTo;
        }

        /// <summary>Скачать картинку и показать. Формат зависит от картинки: телефонная — на весь экран, остальное — плиткой.</summary>
        public IEnumerator ShowUrl(string url, float hold = 12f, float timer = 0f)
        {
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 30;
                yield return req.SendWebRequest();
                // On failure nothing changes on screen; any picture already shown stays.
                if (req.result != UnityWebRequest.Result.Success)
                { Debug.LogWarning($"[Картинка] не скачалась: {url} — {req.error}"); yield break; }
                // Show is reached only if the caller runs ShowUrl with StartCoroutine. The picture it
                // replaces was downloaded here too, and nothing else holds it.
                var old = _img.texture;
                Show(DownloadHandlerTexture.GetContent(req), hold, timer);
                if (old != null && old != _img.texture) Destroy(old);
            }
        }
    }
}
