using UnityEngine;
using UnityEngine.Rendering;

namespace Ixmero
{
    // Сцена для перерыва дискотеки — круглый подиум под модель пока СД звучит.
    // Запускает и гасит IxmeroFace.Dance (звук пришёл флагом, переключение тут
    // же потухнет, КУДА но не куда примёт — сена так и сыпала мелкими звяками)
    public sealed class BreakStage : MonoBehaviour
    {
        /// <summary>
        /// When false, the stage never calls Show, Flash, NextLook or Hide on the lasers.
        /// </summary>
        private bool _ownLasers = true;
        const float Radius = 1.1f;
        const float Wall = 0.1f;
        static readonly Color[] Paint = {
            new Color(0.10f, 0.85f, 1.00f), new Color(1.00f, 0.12f, 0.62f),
            new Color(0.55f, 0.25f, 1.00f), new Color(1.00f, 0.50f, 0.08f) };

        Transform _root, _top;
        Material _topMat, _wallMat;
        DanceLasers _lasers;
        DiscoBall _ball;
        AudioSource _music;
        Transform _hip;          // бёдра модели — подиум под ними, а не под ногами
        Vector3 _pos;            // последние, пока модель за камерой не выключится
        /// <summary>
        /// A negative _until means the stage is idle and Update does nothing.
        /// </summary>
        float _floorY, _avg, _pulse, _breath, _spin, _until = -1f, _lastBeat;
        int _beats, _paint;
        /// <summary>
        /// GetSpectrumData needs a power-of-two length. At 48 kHz each bin is about 46.9 Hz, so
        /// bins 1–8 cover roughly 47–422 Hz.
        /// </summary>
        readonly float[] _spec = new float[512];

        /// <summary>
        /// Safe to call repeatedly; existing components are reused rather than added twice.
        /// </summary>
        public static BreakStage Ensure(IxmeroFace face)
        {
            var s = face.GetComponent<BreakStage>();
            if (s == null)
                s = face.gameObject.AddComponent<BreakStage>();
            if (s._lasers == null)
                s._lasers = face.GetComponent<DanceLasers>();
            if (s._lasers == null)
                s._lasers = face.gameObject.AddComponent<DanceLasers>();
            if (s._ball == null)
                s._ball = face.GetComponent<DiscoBall>();
            if (s._ball == null)
                s._ball = face.gameObject.AddComponent<DiscoBall>();
            return s;
        }

        // Колонка под ногами — посреди осмотра мешает и горела под полом неосвещённая.
        // Сцена едет в сторону — так перерыв мер не мерки: великий был в сто раз
        // больше. Размер прежний, подиум тянется в обход колонки
        // Лазеры могут жить отдельной программой сцены — флаг читает FaceState
        // из манифеста; общий свайп красил ночь 2026-07-28
        public void Play(GameObject model, AudioSource music, float seconds, bool lasers = true)
        {
            // Lasers an earlier call showed are put away before a call without them takes the flag.
            if (_ownLasers && !lasers) _lasers?.Hide();
            _ownLasers = lasers;
            // _ownLasers is already stored, so a later Stop still honours it.
            if (model == null) return;
            if (_root == null) Build();
            var ankles = model.transform.position;
            _root.position = _pos = ankles;
            _floorY = ankles.y;
            // Бёдра — не стопы: В РАЗМЕРЕ высота фигуры росла, и подиум уезжал от
            // танцующего в ноги вить кречет. Стремится к бёдрам каждый кадр — средний
            // кадр пляски пешки ПОД пол не проваливается
            _hip = null;
            // If no bone has this name, _hip stays null and the stage stays where it started.
            foreach (var t in model.GetComponentsInChildren<Transform>())
                if (t.name.Equals("CC_Base_Hip", System.StringComparison.OrdinalIgnoreCase))
                { _hip = t; break; }
            _root.gameObject.SetActive(true);
            _music = music;
            _until = Time.time + seconds;
            _beats = 0;
            _avg = 0f;
            _pulse = 0f;
            if (_ownLasers) _lasers.Show(ankles);
            _ball.Show(ankles);
        }

        public void Stop()
        {
            _until = -1f;
            _music = null;
            if (_root != null) _root.gameObject.SetActive(false);
            if (_ownLasers) _lasers?.Hide();
            _ball?.Hide();
        }

        void Update()
        {
            // An idle stage does nothing here.
            if (_until < 0f) return;
            if (Time.time > _until) { Stop(); return; }
            var dt = Time.deltaTime;
            if (_hip != null)
            {
                var target = new Vector3(_hip.position.x, _floorY, _hip.position.z);
                // Хватает на скорость пляски; втрое быстрее тянуло мимо кадра — сцена
                // срывалась и две сотым догоняла, на танце крайнее шарило
                _pos = Vector3.Lerp(_pos, target, 1f - Mathf.Exp(-dt * 3f));
                _root.position = _pos;
                if (_ownLasers) _lasers.Show(_pos);
                _ball.Show(_pos);
            }

            // музыкой дышит и танцует — берёт о том что получится на платформе
            bool beat = false;
            if (_music != null && _music.isPlaying)
            {
                _music.GetSpectrumData(_spec, 0, FFTWindow.BlackmanHarris);
                float s = 0f;
                // Bin 0 (DC) is skipped.
                for (int i = 1; i < 9; i++) s += _spec[i];
                // The first nonzero reading seeds the average instead of easing up from zero.
                _avg = _avg <= 0f ? s : Mathf.Lerp(_avg, s, dt * 1.5f);
                // Equals 0.5 when s matches the average. The Max keeps the divisor off zero.
                _breath = Mathf.Lerp(_breath, Mathf.Clamp01(s / Mathf.Max(_avg * 2f, 0.0001f)), dt * 12f);
                // порог высок — иначе любой вдох мелодии долетает до ушей ударом
                beat = s > _avg * 1.5f && s > 0.005f && Time.time - _lastBeat > 0.28f;
            }
            else
            {
                // час музыки ещё идёт — подиум не замирает немой кровелью
                _breath = Mathf.Lerp(_breath, 0.4f, dt * 2f);
                // Without music, a beat comes about every half second, roughly 120 per minute.
                beat = Time.time - _lastBeat > 0.5f;
            }
            if (beat)
            {
                _lastBeat = Time.time;
                _pulse = 1f;
                _beats++;
                if (_ownLasers)
                    _lasers.Flash(_beats % 4 == 1 ? 1.9f : 1.3f);
                // Every 16 beats the colour and the laser look advance together.
                if (_beats % 16 == 0)
                {
                    _paint = (_paint + 1) % Paint.Length;
                    if (_ownLasers) _lasers.NextLook();
                }
                _spin += 25f;
            }
            // A pulse decays from 1 to 0 in 0.25 s.
            _pulse = Mathf.Max(0f, _pulse - dt * 4f);
            _spin += dt * 12f;
            _top.localRotation = Quaternion.Euler(0f, _spin, 0f);
            var c = Paint[_paint];
            // Ranges from 0.7 up to 3.8 at full breath and pulse. The wall goes from 0.6 to 2.2.
            float hot = 0.7f + 0.9f * _breath + 2.2f * _pulse;
            _topMat.SetColor("_BaseColor", c * hot);
            _wallMat.SetColor("_BaseColor", c * (0.6f + 1.6f * _pulse));
        }

        void Build()
        {
            // Shader.Find only finds shaders that are included in the build.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            _root = new GameObject("BreakStage").transform;
            _root.SetParent(transform, false);
            var top = new GameObject("Верх");
            top.transform.SetParent(_root, false);
            // A slight lift keeps the disc from z-fighting with a floor at ankle height.
            top.transform.localPosition = Vector3.up * 0.002f;
            _top = top.transform;
            top.AddComponent<MeshFilter>().sharedMesh = Disc(96);
            _topMat = new Material(unlit) { name = "BreakStageTop" };
            _topMat.SetTexture("_BaseMap", TopTex(512));
            Finish(top, _topMat);
            var wall = new GameObject("Борт");
            wall.transform.SetParent(_root, false);
            wall.AddComponent<MeshFilter>().sharedMesh = Ring(96);
            _wallMat = new Material(unlit) { name = "BreakStageWall" };
            _wallMat.SetTexture("_BaseMap", WallTex());
            Finish(wall, _wallMat);
        }

        static void Finish(GameObject go, Material m)
        {
            m.SetFloat("_Cull", 0f); // двухсторонний
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Vertex 0 is the centre and 1…n the rim; (i+1)%n+1 closes the last wedge back onto vertex
        /// 1.
        /// </summary>
        static Mesh Disc(int n)
        {
            var v = new Vector3[n + 1];
            var uv = new Vector2[n + 1];
            var tri = new int[n * 3];
            v[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                v[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                uv[i + 1] = new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a));
                tri[i * 3] = 0;
                tri[i * 3 + 1] = (i + 1) % n + 1;
                tri[i * 3 + 2] = i + 1;
            }
            var mesh = new Mesh { name = "BreakDisc", vertices = v, uv = uv, triangles = tri };
            mesh.RecalculateNormals();
            return mesh;
        }

        static Mesh Ring(int n)
        {
            // n+1 columns duplicate the seam so u runs 0→1 without wrapping; the break at i==n
            // stops triangles indexing past the end.
            var v = new Vector3[(n + 1) * 2];
            var uv = new Vector2[(n + 1) * 2];
            var tri = new int[n * 6];
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var p = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                v[i * 2] = p;
                v[i * 2 + 1] = p + Vector3.down * Wall;
                uv[i * 2] = new Vector2((float)i / n, 1f);
                uv[i * 2 + 1] = new Vector2((float)i / n, 0f);
                if (i == n) break;
                int k = i * 2;
                tri[i * 6] = k; tri[i * 6 + 1] = k + 1; tri[i * 6 + 2] = k + 2;
                tri[i * 6 + 3] = k + 2; tri[i * 6 + 4] = k + 1; tri[i * 6 + 5] = k + 3;
            }
            var mesh = new Mesh { name = "BreakWall", vertices = v, uv = uv, triangles = tri };
            mesh.RecalculateNormals();
            return mesh;
        }

        // Полосы кольцами — мóлния подкравшаяся сбоку тут же видна
        static Texture2D TopTex(int s)
        {
            var t = new Texture2D(s, s, TextureFormat.RGBA32, true)
            {
                name = "BreakStageTop", wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Pixel centres mapped to −1…1, so r is 1 at the disc rim. ang runs 0…1 around the
                // disc.
                float nx = (x + 0.5f) / s * 2f - 1f;
                float ny = (y + 0.5f) / s * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny); // среди кольца, к центру и к рёбрам
                float ang = Mathf.Atan2(ny, nx) / (Mathf.PI * 2f) + 0.5f;
                float v = 0.025f;
                // кольца
                if (Mathf.Abs(Mathf.Repeat(r * 6f, 1f) - 0.5f) > 0.47f && r < 0.86f) v += 0.1f;
                // лучи от центра
                if (Mathf.Abs(Mathf.Repeat(ang * 16f, 1f) - 0.5f) * r > 0.49f * r && r < 0.86f && r > 0.18f) v += 0.05f;
                // кайма, тёмно-светлым через два
                if (r > 0.88f && r < 0.97f)
                {
                    float a = Mathf.Repeat(ang * 24f, 1f);
                    bool dash = a > 0.08f && a < 0.92f;
                    // 24 dashes that alternate between 1.0 and 0.45, with dark gaps at each end.
                    v = dash ? (Mathf.FloorToInt(ang * 24f) % 2 == 0 ? 1.0f : 0.45f) : 0.03f;
                }
                // обод, перил нет — чулок не видно тёмный
                if (r > 0.985f) v = 0.8f;
                // центр не гаснет в яму — ничьи глаза кроме глаза что идёт сюда
                if (r < 0.06f) v = 0.35f;
                byte b = (byte)(Mathf.Clamp01(v) * 255f);
                // The texture is grayscale; the colour comes only from _BaseColor.
                px[y * s + x] = new Color32(b, b, b, 255);
            }
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        static Texture2D WallTex()
        {
            var t = new Texture2D(1, 32, TextureFormat.RGBA32, false)
            {
                name = "BreakStageWall", wrapMode = TextureWrapMode.Clamp
            };
            for (int y = 0; y < 32; y++)
            {
                // тонкий светящийся обод сверху, остальное темнота — борт не
                // толпа всеми столбцами скобы; ход у края плиты
                float v = y > 28 ? 1f : y > 25 ? 0.3f : 0.04f;
                t.SetPixel(0, y, new Color(v, v, v, 1f));
            }
            t.Apply();
            return t;
        }
    }
}
