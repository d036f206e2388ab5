using System;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Лучи на заказ: приборы над точкой сцены, по два луча на каждый.
    ///
    /// Каждый луч — свой объект с конической сеткой и материалом Ixmero/Laser:
    /// это не объёмный рендеринг, не пыль, не глубина, не тени.
    /// Цвет и шевеление считаем сами на CPU.
    /// </summary>
    public sealed class DanceLasers : MonoBehaviour
    {
        struct Head
        {
            /// <summary>
            /// x runs along the screen horizontal and is mirrored for the two beams; z runs along
            /// the stage axis.
            /// </summary>
            public float x, y, z;    // Смещения относительно точки сцены, м
            public float ang;        // Максимум раствора веера, градусы
            public float amp;        // На сколько ведёт на каждую сторону, градусы
            public float speed;      // Частота колебаний
            /// <summary>
            /// false points the beam down, true up; every row below uses false.
            /// </summary>
            public bool up;          // Луч вверх или вниз

            public Head(float x, float y, float z, float ang, float amp, float speed, bool up)
            { this.x = x; this.y = y; this.z = z; this.ang = ang; this.amp = amp; this.speed = speed; this.up = up; }
        }

        // Габариты луча и движения веера
        const float Length = 11f;            // Длина луча, м
        const float EndRadius = 0.026f;      // Толщина на конце, м
        const float StartRadius = 0.006f;    // На корпусе узко
        const float SweepMax = 88f;          // Любой луч не уходит за горизонталь
        const float FanMin = 0.72f, FanMax = 1.06f;   // Веер дышит, лучи не застывают в положении
        const float BaseSpeed = 0.62f;       // Множитель частоты, чтобы поменять ритм одной константой
        const float Lean = 10f;              // Общий наклон к зрителю, градусов
        const float LeanAmp = 6f;            // На сколько этот наклон качается, градусов

        // Четыре прибора, у каждого по лучу на обе стороны: восемь лучей, все вниз
        static readonly Head[] Heads =
        {
            //                      x      y     z    ang  amp speed  up
            new Head(0.06f, 2.35f, 0.75f, 12, 20, 1.00f, false),
            new Head(0.11f, 2.35f, 0.75f, 32, 22, 1.21f, false),
            new Head(0.16f, 2.35f, 0.75f, 52, 19, 0.84f, false),
            new Head(0.21f, 2.35f, 0.75f, 71, 15, 1.37f, false),
        };

        // Четыре палитры: основной цвет, второй и акцент для вспышки
        static readonly Look[] Looks =
        {
            new Look(new Color(0.10f, 0.85f, 1.00f), new Color(1.00f, 0.12f, 0.62f), new Color(1.0f, 1.0f, 1.0f)),  // Неон
            new Look(new Color(0.35f, 0.28f, 1.00f), new Color(1.00f, 0.48f, 0.06f), new Color(0.85f, 1f, 1f)),     // Маджента и амбер
            new Look(new Color(0.72f, 0.15f, 1.00f), new Color(0.15f, 1.00f, 0.62f), new Color(1f, 0.85f, 0.30f)),  // Варёное кружево
            new Look(new Color(1.00f, 0.10f, 0.30f), new Color(0.10f, 0.70f, 1.00f), new Color(1f, 1f, 0.9f)),      // Красный и синий
        };

        struct Look
        {
            public Color main, support, accent;
            public Look(Color m, Color s, Color a) { main = m; support = s; accent = a; }
        }

        Transform _root;
        Transform[] _beam;
        Material[] _mat;
        Vector3 _base;
        float _level, _levelWant;
        float _flash, _phase;
        /// <summary>
        /// Index into Looks; NextLook wraps it back to 0.
        /// </summary>
        int _look;

        public bool Lit => _level > 0.01f;

        // Точка сцены, от которой ставится установка
        public void Show(Vector3 stageBase)
        {
            if (_root == null) Build();
            // With the shader missing nothing is built, and each Show tries again.
            if (_root == null) return;
            _base = stageBase;
            _root.gameObject.SetActive(true);
            _levelWant = 1f;
        }

        public void Hide() { _levelWant = 0f; }
        /// <summary>
        /// Only the target changes; Dim(0) fades out like Hide.
        /// </summary>
        public void Dim(float k) { _levelWant = Mathf.Clamp01(k); }
        public void NextLook() { _look = (_look + 1) % Looks.Length; }

        // Вспышка: ярче, в акцентный цвет и быстрее ход веера
        public void Flash(float power = 1.8f) { _flash = Mathf.Max(_flash, power); }

        void Build()
        {
            var shader = Shader.Find("Ixmero/Laser");
            if (shader == null)
            {
                Debug.LogError("[Свет] нет шейдера Ixmero/Laser — проверь Always Included Shaders (Build.EnsureShaders)");
                return;
            }

            var rootGo = new GameObject("DanceLights");
            rootGo.transform.SetParent(transform, false);
            _root = rootGo.transform;

            var mesh = BeamMesh();
            // Two beams per head: h*2 on one side, h*2+1 on the other.
            _beam = new Transform[Heads.Length * 2];
            _mat = new Material[Heads.Length * 2];
            for (int i = 0; i < _beam.Length; i++)
            {
                var go = new GameObject("Луч " + (i + 1));
                go.transform.SetParent(_root, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var ren = go.AddComponent<MeshRenderer>();
                ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ren.receiveShadows = false;
                var mat = new Material(shader) { name = "IxmeroBeamMat " + (i + 1) };
                mat.SetFloat("_Intensity", 0f);
                mat.SetFloat("_Core", 6f);
                mat.SetFloat("_Falloff", 0.96f);
                // Шевелёнка свечения: у каждого луча своя, чтобы не дышали все в фазе
                mat.SetFloat("_NoiseScale", UnityEngine.Random.Range(7f, 12f));
                mat.SetFloat("_NoiseSpeed", UnityEngine.Random.Range(0.35f, 0.8f));
                ren.sharedMaterial = mat;
                _beam[i] = go.transform;
                _mat[i] = mat;
            }
            // Built dark and inactive; Show switches it on.
            rootGo.SetActive(false);
            Debug.Log($"[Свет] установка собрана: {Heads.Length} приборов ×2 "
                + $"(верх, бока, пол), палитра {Looks.Length} картин, ассетов ноль");
        }

        // Конус, расширяющийся от узкого корпуса к концу луча
        static Mesh BeamMesh()
        {
            const int sides = 18;
            // sides+1 columns: the seam column repeats so u can reach 1.
            var v = new Vector3[(sides + 1) * 2];
            var n = new Vector3[v.Length];
            var uv = new Vector2[v.Length];
            var tri = new int[sides * 6];

            // Radius change per metre: (0.026 − 0.006) / 11 ≈ 0.0018; normals tilt back by it to
            // follow the cone wall.
            float tipAngle = (EndRadius - StartRadius) / Length;
            for (int i = 0; i <= sides; i++)
            {
                float a = i / (float)sides * Mathf.PI * 2f;
                float cx = Mathf.Cos(a), sy = Mathf.Sin(a);
                var nn = new Vector3(cx, sy, -tipAngle).normalized;

                v[i * 2] = new Vector3(cx * StartRadius, sy * StartRadius, 0f);
                // The cone runs along +z, the axis LookRotation later aims.
                v[i * 2 + 1] = new Vector3(cx * EndRadius, sy * EndRadius, Length);
                n[i * 2] = nn; n[i * 2 + 1] = nn;
                uv[i * 2] = new Vector2(i / (float)sides, 0f);
                uv[i * 2 + 1] = new Vector2(i / (float)sides, 1f);
            }
            for (int i = 0; i < sides; i++)
            {
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                int t = i * 6;
                tri[t + 0] = a; tri[t + 1] = c; tri[t + 2] = b;
                tri[t + 3] = b; tri[t + 4] = c; tri[t + 5] = d;
            }
            var m = new Mesh { name = "Луч" };
            m.vertices = v; m.normals = n; m.uv = uv; m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }

        void Update()
        {
            if (_root == null) return;
            // Fades in at 3.5 per second (about 0.29 s) and out at 2.2 (about 0.45 s).
            _level = Mathf.MoveTowards(_level, _levelWant, (_levelWant > _level ? 3.5f : 2.2f) * Time.deltaTime);
            // Decays at 3.2 per second, so the default 1.8 is gone in about 0.56 s; Flash keeps
            // the larger value, so repeated calls do not add up.
            _flash = Mathf.MoveTowards(_flash, 0f, 3.2f * Time.deltaTime);
            if (_level <= 0.001f && _flash <= 0.001f)
            {
                // The rig switches off only when dark and the target is zero; dimming to a small
                // value keeps it running.
                if (_root.gameObject.activeSelf && _levelWant <= 0f) _root.gameObject.SetActive(false);
                return;
            }

            // A flash speeds the sweep: at 1.8 the phase runs 1 + 1.8 × 0.55 = 1.99 times faster.
            _phase += (1f + _flash * 0.55f) * Time.deltaTime;
            var cam = Camera.main;
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;
            right.y = 0; right = right.sqrMagnitude < 1e-4f ? Vector3.right : right.normalized;
            // Направление вдоль сцены, перпендикулярно экранной горизонтали
            Vector3 side = Vector3.Cross(right, Vector3.up).normalized;
            // With a camera looking along +z, side is +z and back points at the camera, so the
            // lean tilts beams toward the viewer.
            Vector3 back = -side;

            var look = Looks[_look];
            float brightness = _level * (1f + _flash);

            // Всеобщий крен в сцену и свой сдвиг на каждом луче
            float lean = (Lean + LeanAmp * Mathf.Sin(_phase * 0.31f)) * Mathf.Deg2Rad;
            // The lean swings between 4 and 16 degrees.
            float leanC = Mathf.Cos(lean), leanS = Mathf.Sin(lean);
            float span = Mathf.Lerp(FanMin, FanMax, 0.5f + 0.5f * Mathf.Sin(_phase * 0.37f));

            for (int h = 0; h < Heads.Length; h++)
            {
                var hd = Heads[h];
                float sign = h % 2 == 0 ? 1f : -1f;     // Соседи расходятся к краям, а не бродят вместе
                float sweep = _phase * BaseSpeed * hd.speed + h * 0.8f;
                // E.g. the fourth head: 71 × 1.06 ≈ 75.3 plus up to 15 gives 90.3, clamped to 88.
                float deg = hd.ang * span + hd.amp * Mathf.Sin(sweep) * sign;
                deg = Mathf.Clamp(deg, -SweepMax, SweepMax);

                // Во вспышку все дуэтом в акцентном цвете
                var color = (h % 2 == 0) ? look.main : look.support;
                // The accent starts blending above 0.35 and is full at 1.35.
                if (_flash > 0.35f) color = Color.Lerp(color, look.accent, Mathf.Min(1f, _flash - 0.35f));

                // Своё мерцание яркости у каждого прибора, не синхронно
                float k = 0.74f + 0.26f * Mathf.Sin(Time.time * 2.6f + h * 1.15f);

                Vector3 up = hd.up ? Vector3.up : -Vector3.up;
                for (int side_ = 0; side_ < 2; side_++)
                {
                    int bi = h * 2 + side_;
                    if (_beam[bi] == null) continue;

                    float s = side_ == 0 ? -1f : 1f;
                    Vector3 origin = _base + Vector3.up * hd.y + side * hd.z + right * (s * hd.x);

                    // Раскрываем веером вокруг оси сцены, затем наклоняем
                    Vector3 dir = Quaternion.AngleAxis(deg * s, side) * up;
                    // The fan rotation stays in the plane across side and back is perpendicular to
                    // it, so with at least 4 degrees of lean dir is never vertical and
                    // LookRotation with Vector3.up stays defined.
                    dir = (dir * leanC + back * leanS).normalized;

                    _beam[bi].SetPositionAndRotation(origin, Quaternion.LookRotation(dir, Vector3.up));
                    _mat[bi].SetColor("_Color", color);
                    // k swings between 0.48 and 1; at full level the peak is 0.9 without a flash
                    // and 2.52 with a flash of 1.8.
                    _mat[bi].SetFloat("_Intensity", brightness * k * 0.9f);
                }
            }
        }
    }
}
