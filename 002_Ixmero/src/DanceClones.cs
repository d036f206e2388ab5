using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Два призрака, которые танцуют вместе с Мией, каждый со своей стороны.
    /// Это копии её модели без своей анимации: позу каждый кадр берём
    /// из её костей и переносим на их кости.
    /// </summary>
    public sealed class DanceClones : MonoBehaviour
    {
        /// <summary>
        /// bone is either null or index-aligned with _src; only the counts are compared, so
        /// matching bone order is assumed, not checked.
        /// </summary>
        class Clone
        {
            public GameObject go;
            public Transform[] bone;  // Такие же кости, как у Мии
        }

        Clone[] _clone;
        Transform[] _src;             // Её кости, в том же порядке
        const float Dim = 0.62f;      // Во сколько раз приглушена копия: на экран выходит Миия, а не они

        const float SideOfHalfFrame = 0.56f;  // Какая доля ПОЛКАДРА: по полкадра на каждую, чтобы не врозь
        const float SideFallback    = 1f;
        const float Back            = 0.4f;   // Чуть позади её центра

        bool _built;
        const float SmallScale = 0.55f;

        /// <summary>
        /// Kept across sessions, small by default; setting it re-places the copies at once, even
        /// while they are hidden.
        /// </summary>
        public bool Small { get => PlayerPrefs.GetInt("clones.small", 1) == 1; set { PlayerPrefs.SetInt("clones.small", value ? 1 : 0); Place(); Report(); } }

        public bool Visible { get; private set; }

        /// <summary>
        /// A fresh array on each call, empty before Build; entries may be null.
        /// </summary>
        public GameObject[] Bodies { get { if (_clone == null) return new GameObject[0]; var a = new GameObject[_clone.Length]; for (int i = 0; i < _clone.Length; i++) a[i] = _clone[i]?.go; return a; } }

        /// <summary>Готовит призраков: копию модели и затемнение. На экран не выводит.</summary>
        public void Prepare(GameObject model)
        {
            if (model == null || _built) return;
            Build(model);
        }

        public void Show(GameObject model)
        {
            if (model == null) return;
            if (!_built) Build(model);
            if (_clone == null) return;
            Place();
            for (int i = 0; i < _clone.Length; i++)
                if (_clone[i]?.go != null) _clone[i].go.SetActive(true);
            Visible = true;
            Report();
        }

        public void Hide()
        {
            if (_clone == null) return;
            for (int i = 0; i < _clone.Length; i++)
                if (_clone[i]?.go != null) _clone[i].go.SetActive(false);
            Visible = false;
        }

        void Build(GameObject model)
        {
            // Set first, so Build runs only once: a later call with another model keeps the first
            // copies.
            _built = true;
            _src = model.GetComponentsInChildren<Transform>(true);
            _clone = new Clone[2];
            for (int i = 0; i < _clone.Length; i++)
            {
                // Same parent as her, so local bone values mean the same thing on both.
                var go = Instantiate(model, model.transform.parent);
                go.name = "Клон " + (i + 1);
                go.SetActive(false);          // Пока не нужны — спящих не показываем и не рисуем
                Dim3D(go);                    // Сразу, чтобы и на экран выкатывался уже тёмным копией
                var bone = go.GetComponentsInChildren<Transform>(true);
                if (bone.Length != _src.Length)
                {
                    Debug.LogWarning("[Клоны] иерархия копии разошлась с оригиналом "
                        + $"({bone.Length} против {_src.Length}) — поза не повторится");
                    bone = null;              // Не совпало — поза не переносится, это видно, не молча
                }
                // Свою анимацию им выключаем: позу мы подставляем сами, и если идёт и движок, они расходятся
                var an = go.GetComponentInChildren<Animator>(true);
                if (an != null) an.enabled = false;
                _clone[i] = new Clone { go = go, bone = bone };
            }
            Debug.Log($"[Клоны] две копии готовы, костей {_src.Length}: "
                + "позу повторяют кадр в кадр, своей анимации у них нет");
        }

        void Place()
        {
            if (_clone == null) return;
            var t = transform;
            float k = Small ? SmallScale : 1f;
            var cam = Camera.main;

            // Сторона не «её права», а право по глазам зрителя: иначе призраки уходят к краю кадра.
            // И полкадра от неё, а не фиксированный расход.
            Vector3 side = t.right;
            Vector3 toward = -t.forward;            // Т.е. к зрителю
            float off = SideFallback;
            if (cam != null)
            {
                side = cam.transform.right;
                toward = cam.transform.forward;     // Луч камеры уже ведёт туда, куда она смотрит
                toward.y = 0;
                // A camera looking straight down leaves almost no horizontal forward, so her own
                // back direction is used instead.
                toward = toward.sqrMagnitude < 0.0001f ? -t.forward : toward.normalized;

                // Полкадра на каждую: от оси взгляда до края и есть половина ширины кадра.
                // Мерить надо от камеры до НЕЁ, не до призрака.
                float depth = Vector3.Distance(cam.transform.position, t.position) + Back;
                // Half the frame height at her depth; e.g. fov 60 at 4 m: depth 4.4, tan 30° × 4.4
                // ≈ 2.54.
                float span = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * depth;
                // Continuing: 2.54 × 16/9 ≈ 4.52 half width, × 0.56 ≈ 2.53 m to each side; never
                // closer than 0.45 m.
                off = Mathf.Max(0.45f, span * cam.aspect * SideOfHalfFrame);
            }
            for (int i = 0; i < _clone.Length; i++)
            {
                if (_clone[i]?.go == null) continue;
                float s = i == 0 ? -1f : 1f;    // Слева и справа
                var c = _clone[i].go;
                c.transform.position = t.position + side * (off * s) + toward * Back;
                c.transform.rotation = t.rotation;
                // Scale is rewritten on every call, so a change of Small shows on the next Place.
                c.transform.localScale = Vector3.one * k;
            }
        }

        // Где на экране встала каждая копия: видно, ушли они за кадр или нет.
        void Report()
        {
            var cam = Camera.main;
            if (cam == null || _clone == null || _clone.Length < 2
                || _clone[0]?.go == null || _clone[1]?.go == null) return;
            Vector3 a = cam.WorldToViewportPoint(_clone[0].go.transform.position);
            Vector3 b = cam.WorldToViewportPoint(_clone[1].go.transform.position);
            // Only the horizontal position is tested.
            bool both = a.x > 0 && a.x < 1 && b.x > 0 && b.x < 1;
            Debug.Log($"[Клоны] на экране x={a.x:0.00} и x={b.x:0.00} — "
                + (both ? "оба в кадре" : "ЗА КАДРОМ") + ", рост " + (Small ? "детский" : "полный"));
        }

        // Свои копии материалов, приглушённые и без обрезки снизу
        static void Dim3D(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;            // Кто-то из них спит в сцене — включаем
                var src = r.sharedMaterials;
                // New materials per copy, so dimming never touches hers; empty slots stay null.
                var dim = new Material[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    if (src[i] == null) continue;
                    var m = new Material(src[i]);
                    if (m.HasProperty("_ClipMinY")) m.SetFloat("_ClipMinY", -100000f);
                    // Multiplies the current value, so this must run once per copy, as Build does.
                    if (m.HasProperty("_Intensity")) m.SetFloat("_Intensity", m.GetFloat("_Intensity") * Dim);
                    if (m.HasProperty("_Brightness")) m.SetFloat("_Brightness", m.GetFloat("_Brightness") * Dim);
                    if (m.HasProperty("_RimStrength")) m.SetFloat("_RimStrength", m.GetFloat("_RimStrength") * Dim);
                    dim[i] = m;
                }
                r.sharedMaterials = dim;
            }
        }

        void LateUpdate()     // После всех анимаций, иначе наша поза же и затрётся
        {
            // Hidden copies are neither placed nor posed.
            if (!Visible || _clone == null || _src == null) return;
            Place();              // Следуют за ней в танце
            for (int c = 0; c < _clone.Length; c++)
            {
                var bone = _clone[c]?.bone;
                if (bone == null || _clone[c].go == null || !_clone[c].go.activeSelf) continue;
                // Place sets the root every frame; copying index 0 would put the copy back onto
                // her, since both share a parent.
                for (int i = 1; i < bone.Length; i++)   // 0 — корень модели, его не трогаем
                {
                    if (bone[i] == null || _src[i] == null) continue;
                    // Local values are copied unchanged; the scaled root of the copy then shrinks
                    // the whole pose evenly.
                    bone[i].localRotation = _src[i].localRotation;
                    bone[i].localPosition = _src[i].localPosition;
                }
            }
        }
    }
}
