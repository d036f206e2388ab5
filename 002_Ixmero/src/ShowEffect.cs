/*
 * Plays full-screen particle effects named "лепестки", "салют" and "монеты" from an object
 * attached to the main camera. Play looks up a Recipe by name and calls Ensure, which creates the
 * single instance once and has Build set up four particle-system lanes. Run then picks a lane,
 * rewrites the particle modules it uses from the recipe, and restarts the lane. Each lane stores
 * in freeAt the time its particles should be gone, and Pick uses that to hand out a free lane or
 * the one that frees soonest. Emitter sizes and positions come from the camera's field of view, so
 * they follow the visible frame.
 */
using System.Collections.Generic;
using UnityEngine;

// Спецэффекты перед камерой: лепестки, салют, монеты.
// Несколько дорожек (систем частиц) переиспользуются по очереди: свободная, а если все заняты — самая старая.

namespace Ixmero
{
    public class ShowEffect : MonoBehaviour
    {
        /// <summary>
        /// One reusable emitter with its renderer and materials; Run overwrites all of its settings
        /// on each use.
        /// </summary>
        private class Lane
        {
            public ParticleSystem ps;
            public ParticleSystemRenderer rend;
            /// <summary>
            /// Sprite material for billboard particles; Run writes the recipe's _Shape value into
            /// it on every use.
            /// </summary>
            public Material mat;
            /// <summary>
            /// Material for mesh coins; null when the Ixmero/Coin shader is missing, and Run then
            /// draws coins as flat billboards.
            /// </summary>
            public Material coinMat;
            /// <summary>
            /// Time.time after which the lane counts as idle; it starts at 0, so every lane is free
            /// at first.
            /// </summary>
            public float freeAt;
        }

        /// <summary>
        /// Settings for one named effect; a zero or false field turns its feature off in Run.
        /// </summary>
        private struct Recipe
        {
            public Color color;             // первый цвет; второй — разброс между ними
            public Color color2;            // второй цвет; если нулевой — только первый
            public float rate;              // сколько листиков в секунду (или в первом залпе)
            public float size;              // размер листика
            public float life;              // сколько листик живёт
            public float gravity;           // падение вниз
            public float spin;              // кувыркание
            public float alpha;             // прозрачность
            public bool burst;              // разлёт из одной точки, как салют
            public bool popper;             // выброс снизу вверх, как хлопушка
            public float drag;              // предел скорости (торможение)
            public float dampen;            // насколько резко тормозит
            public float dragBurst;         // предел скорости в начале жизни
            public bool solid;              // объёмная монета на 3 оси
            public float flutter;           // блуждание в стороны
            public float flutterFreq;       // его частота
            public float seconds;           // сколько по умолчанию
            public int shape;               // форма листика в шейдере
        }

        /// <summary>
        /// The names Of recognises and Play accepts.
        /// </summary>
        private static readonly string[] Names = new string[] { "лепестки", "салют", "монеты" };
        public static string[] All { get { return Names; } }

        /// <summary>
        /// Unknown names return a zeroed Recipe; its rate of 0 is what Play uses to reject the
        /// name.
        /// </summary>
        private static Recipe Of(string name)
        {
            switch (name)
            {
                case "лепестки":
                    return new Recipe { color = new Color(0.95f, 0.25f, 0.42f),
                                        rate = 60f, size = 0.09f, life = 15f, gravity = 0.14f, spin = 1.1f, alpha = 0.95f, popper = true,
                                        drag = 0.5f, dragBurst = 6f, dampen = 0.14f, flutter = 0.25f, flutterFreq = 0.35f, seconds = 1f, shape = 0 };
                case "салют":
                    return new Recipe { color = new Color(1f, 0.85f, 0.35f), color2 = new Color(0.45f, 0.8f, 1f),
                                        rate = 120f, size = 0.09f, life = 4.2f, gravity = 0.26f, spin = 1.2f, alpha = 1f, burst = true,
                                        drag = 0.7f, dragBurst = 5f, dampen = 0.2f, seconds = 2f, shape = 3 };
                case "монеты":
                    return new Recipe { color = new Color(1f, 0.84f, 0.32f), color2 = new Color(0.98f, 0.66f, 0.16f),
                                        rate = 18f, size = 0.13f, life = 12f, gravity = 0.22f, spin = 1.6f, alpha = 1f,
                                        solid = true, drag = 0.45f, dampen = 0.08f, flutter = 0.18f, flutterFreq = 0.4f, seconds = 4f, shape = 4 };
                default:
                    return new Recipe();
            }
        }

        // Объёмная монетка: два диска и ребро обода.
        private static Mesh _coinMesh;
        /// <summary>
        /// Built on first call and cached in _coinMesh, so every lane shares one mesh; radius 0.5
        /// makes its diameter 1, so particle size sets the coin width.
        /// </summary>
        private static Mesh CoinMesh()
        {
            if (_coinMesh != null) return _coinMesh;

            const int n = 24;
            const float r = 0.5f, h = 0.045f;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();

            // два диска: центр + окружность
            for (int side = 0; side < 2; side++)
            {
                float z = side == 0 ? -h : h;
                Vector3 nrm = side == 0 ? Vector3.back : Vector3.forward;
                // Disc vertices start at this index: a centre, then n+1 rim points, where the last
                // repeats the first angle to close the fan.
                int start = verts.Count;
                verts.Add(new Vector3(0, 0, z));
                norms.Add(nrm);
                for (int i = 0; i <= n; i++)
                {
                    float a = i / (float)n * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z));
                    norms.Add(nrm);
                }
                for (int i = 0; i < n; i++)
                {
                    tris.Add(start);
                    // The last two indices swap between the discs, so the back disc winds the
                    // other way and each disc faces along its own normal.
                    tris.Add(start + i + 1 + (side == 0 ? 0 : 1));
                    tris.Add(start + i + 1 + (side == 0 ? 1 : 0));
                }
            }

            // ребро обода
            int ringStart = verts.Count;
            // The rim gets a back/front vertex pair per angle with radial normals: 2×25 = 50
            // vertices on top of the discs' 2×26, so 102 in all.
            for (int i = 0; i <= n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                verts.Add(dir * r + Vector3.back * h); norms.Add(dir);
                verts.Add(dir * r + Vector3.forward * h); norms.Add(dir);
            }
            for (int i = 0; i < n; i++)
            {
                // Pairs sit two apart, so k, k+1 are this angle's back and front and k+2, k+3 are
                // the next angle's; two triangles close each quad.
                int k = ringStart + i * 2;
                tris.Add(k); tris.Add(k + 2); tris.Add(k + 1);
                tris.Add(k + 1); tris.Add(k + 2); tris.Add(k + 3);
            }

            _coinMesh = new Mesh();
            _coinMesh.name = "Монета";
            _coinMesh.SetVertices(verts);
            _coinMesh.SetNormals(norms);
            _coinMesh.SetTriangles(tris, 0);
            _coinMesh.RecalculateBounds();
            return _coinMesh;
        }

        private static ShowEffect _me;

        /// <summary>
        /// Returns null while there is no main camera; otherwise it creates the object and lanes
        /// once and returns the cached instance.
        /// </summary>
        public static ShowEffect Ensure()
        {
            if (_me != null) return _me;
            Camera cam = Camera.main;
            if (cam == null) return null;
            GameObject go = new GameObject("ShowEffect");
            // Parenting with a local offset keeps the effect a fixed distance in front of the
            // camera as it moves; Run reads this z as the viewing distance.
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 1.2f); // 1.2 м перед камерой
            _me = go.AddComponent<ShowEffect>();
            _me.Build();
            return _me;
        }

        // amount — сколько листиков выпустить волнами (для потока, не для салюта и хлопушки). 0 — как в рецепте.
        public static void Play(string name, float seconds = 0f, int amount = 0)
        {
            // A zero seconds value falls back to the recipe's own duration, and amount is passed
            // through unchanged.
            ShowEffect f = Ensure();
            if (f == null) return;
            Recipe r = Of(name);
            if (r.rate <= 0f) { Debug.LogWarning("[Эффект] нет такого: " + name); return; }
            f.Run(r, seconds > 0f ? seconds : r.seconds, amount);
        }

        private const int Lanes = 4;               // столько независимых потоков
        private const float CoinWaveGap = 0.22f;
        private Lane[] _lane;

        /// <summary>
        /// If the sprite shader is missing it returns before creating _lane, and Run then does
        /// nothing because _lane stays null.
        /// </summary>
        private void Build()
        {
            Shader spriteShader = Shader.Find("Ixmero/Sprite");
            if (spriteShader == null) { Debug.LogError("[Эффект] нет шейдера Ixmero/Sprite"); return; }
            Shader coinShader = Shader.Find("Ixmero/Coin");
            if (coinShader == null) Debug.LogWarning("[Эффект] нет шейдера Ixmero/Coin — монеты будут плоскими");
            _lane = new Lane[Lanes];

            for (int i = 0; i < Lanes; i++)
            {
                GameObject go = new GameObject("Дорожка " + (i + 1));
                go.transform.SetParent(transform, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop();
                ParticleSystemRenderer ren = go.GetComponent<ParticleSystemRenderer>();
                Material mat = new Material(spriteShader);
                Material cmat = coinShader != null ? new Material(coinShader) : null;
                ren.material = mat;
                ren.sortingOrder = 6;
                var main = ps.main;
                // Local simulation space makes particles already emitted move with the camera
                // instead of staying behind in the world.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.playOnAwake = false;
                main.maxParticles = 900;
                _lane[i] = new Lane { ps = ps, rend = ren, mat = mat, coinMat = cmat };
            }
        }

        // свободная дорожка, а если все заняты — самая старая
        private Lane Pick()
        {
            // First lane whose freeAt has passed wins; otherwise the loop keeps the one with the
            // earliest freeAt.
            Lane oldest = _lane[0];
            for (int i = 0; i < _lane.Length; i++)
            {
                if (_lane[i].freeAt <= Time.time) return _lane[i];
                if (_lane[i].freeAt < oldest.freeAt) oldest = _lane[i];
            }
            return oldest;
        }

        private void Run(Recipe r, float seconds, int amount)
        {
            Camera cam = Camera.main;
            if (cam == null || _lane == null) return;
            Lane l = Pick();
            // Default busy time is emission time (at least 0.5 s) plus one particle lifetime; the
            // amount and popper branches replace it.
            l.freeAt = Time.time + Mathf.Max(0.5f, seconds) + r.life;

            // форму листика задаём прямо в материале
            l.mat.SetFloat("_Shape", r.shape);

            float camZ = transform.localPosition.z;
            // Half-height of the frame at the emitter's distance: with a 60° field of view and z
            // 1.2, tan 30° × 1.2 ≈ 0.69, and at 16:9 aspect halfW ≈ 1.23.
            float halfH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * camZ;   // полувысота кадра в мире
            float halfW = halfH * cam.aspect;                                          // полуширина кадра в мире

            // Emission stops before the modules are rewritten; particles still alive stay until
            // Clear below.
            l.ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            var m = l.ps.main;
            m.startLifetime = r.life;
            m.startSize = new ParticleSystem.MinMaxCurve(r.size * 0.7f, r.size * 1.3f);
            if (r.burst) m.startSpeed = new ParticleSystem.MinMaxCurve(1.8f, 3.6f);
            else if (r.popper) m.startSpeed = new ParticleSystem.MinMaxCurve(2.4f, 4.2f);
            else m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.35f);
            Color c1 = new Color(r.color.r, r.color.g, r.color.b, r.alpha);
            // A default Color is all zeros, so a recipe without color2, such as the petals, gets
            // one fixed colour instead of a random blend between two.
            if (r.color2.a > 0f || r.color2.r + r.color2.g + r.color2.b > 0f)
            {
                Color c2 = new Color(r.color2.r, r.color2.g, r.color2.b, r.alpha);
                m.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            }
            else m.startColor = c1;
            m.gravityModifier = r.gravity;

            // монета поворачивается кувырком: объёмную крутят на 3 оси
            bool tumble = r.solid && l.coinMat != null;
            // Start rotations range 0 to 6.28 radians, one full turn; coins get all three axes,
            // flat sprites only their screen-plane angle.
            m.startRotation3D = tumble;
            if (tumble)
            {
                m.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                m.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                m.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            }
            else m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);

            m.duration = Mathf.Max(0.5f, seconds);
            m.loop = false;
            var emission = l.ps.emission;
            var shape = l.ps.shape;
            shape.enabled = true;
            // Only the popper turns its cone; a lane it used before must not keep the turn.
            shape.rotation = Vector3.zero;
            // The amount is used only for the stream style; fireworks and the popper ignore it.
            if (amount > 0 && !r.burst && !r.popper)
            {
                // заданное число листиков — несколькими волнами сверху кадра
                int n = Mathf.Clamp(amount, 1, 500);
                // About one wave per 8 particles, from 1 to 6 waves; the 500 cap keeps each wave
                // count within the short cast.
                int waves = Mathf.Clamp(Mathf.CeilToInt(n / 8f), 1, 6);
                var bursts = new ParticleSystem.Burst[waves];
                int left = n;
                for (int i = 0; i < waves; i++)
                {
                    // Each wave takes the rounded-up share of what remains, so the counts add to
                    // n: for 20 that is 3 waves of 7, 7 and 6 at 0, 0.22 and 0.44 s.
                    int at = Mathf.CeilToInt((float)left / (waves - i));
                    left -= at;
                    bursts[i] = new ParticleSystem.Burst(i * CoinWaveGap, (short)at);
                }
                emission.rateOverTime = 0f;
                emission.SetBursts(bursts);
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(halfW * 2.2f, 0.9f, 0.1f);
                shape.position = new Vector3(0f, halfH * 1.05f, 0f);
                // Emission ends 0.3 s after the last wave (0.74 s for three waves), and the lane
                // stays busy for that plus one lifetime.
                float arrive = (waves - 1) * CoinWaveGap + 0.3f;
                m.duration = arrive;
                l.freeAt = Time.time + r.life + arrive;
            }
            else if (r.burst)
            {
                // салют: три затухающих залпа из одной точки
                emission.rateOverTime = 0f;
                // Volley counts fall with each volley: for rate 120 they are 120, 90 and 69,
                // because the cast cuts off the fraction.
                emission.SetBursts(new ParticleSystem.Burst[] {
                    new ParticleSystem.Burst(0f, (short)r.rate),
                    new ParticleSystem.Burst(0.75f, (short)(r.rate * 0.75f)),
                    new ParticleSystem.Burst(1.5f, (short)(r.rate * 0.58f)) });
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.12f;
                // The burst point sits a quarter of the half-height above the frame centre.
                shape.position = new Vector3(0f, halfH * 0.25f, 0f);
                // The system must still run at the last volley's 1.5 s.
                m.duration = Mathf.Max(1.6f, seconds);
            }
            else if (r.popper)
            {
                // хлопушка: конус из-под нижней кромки вверх, два залпа
                emission.rateOverTime = 0f;
                emission.SetBursts(new ParticleSystem.Burst[] {
                    new ParticleSystem.Burst(0f, (short)r.rate),
                    new ParticleSystem.Burst(0.18f, (short)(r.rate * 0.6f)) });
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 42f;
                shape.radius = halfW * 0.3f;
                shape.rotation = new Vector3(-90f, 0f, 0f);
                // The cone base sits on the bottom edge of the frame, and its radius covers 30% of
                // the half-width.
                shape.position = new Vector3(0f, -halfH * 1f, 0f);
                m.duration = Mathf.Max(0.5f, seconds);
                // Both volleys end by 0.18 s, so the lane is held for one lifetime plus a
                // one-second margin.
                l.freeAt = Time.time + r.life + 1f;
            }
            else
            {
                // поток сверху кадра
                emission.rateOverTime = r.rate;
                // An empty burst list removes volleys left from an earlier burst-style effect on
                // this lane.
                emission.SetBursts(new ParticleSystem.Burst[0]);
                shape.shapeType = ParticleSystemShapeType.Box;
                // A thin box 2.2 frame-widths wide just above the top edge, so particles enter
                // from outside the frame and spread past its sides.
                shape.scale = new Vector3(halfW * 2.2f, 0.1f, 0.1f);
                shape.position = new Vector3(0f, halfH * 1.05f, 0f);
            }

            // торможение: в начале жизни предел выше, потом листики плавно замедляются
            var limit = l.ps.limitVelocityOverLifetime;
            // Each module is switched on or off on every run, so settings from the lane's previous
            // effect don't carry over.
            limit.enabled = r.drag > 0f;
            if (r.drag > 0f)
            {
                limit.separateAxes = false;
                if (r.dragBurst > r.drag)
                {
                    // The curve is used with multiplier 1: for petals the limit falls from 6 at
                    // birth to 0.5 a quarter of the way through life (3.75 s of 15) and then
                    // holds.
                    AnimationCurve curve = new AnimationCurve(new Keyframe(0f, r.dragBurst), new Keyframe(0.25f, r.drag), new Keyframe(1f, r.drag));
                    limit.limit = new ParticleSystem.MinMaxCurve(1f, curve);
                }
                else limit.limit = new ParticleSystem.MinMaxCurve(r.drag);
                limit.dampen = r.dampen;
            }

            ParticleSystem.NoiseModule noise = l.ps.noise;
            noise.enabled = r.flutter > 0f;
            if (r.flutter > 0f)
            {
                noise.strength = r.flutter;
                noise.frequency = r.flutterFreq;
                noise.scrollSpeed = 0.2f;
                noise.damping = true;
            }

            // объёмная монета кувыркается на 3 оси, плоский листик — одной осью
            ParticleSystem.RotationOverLifetimeModule spin = l.ps.rotationOverLifetime;
            spin.enabled = r.spin > 0f;
            // Per-axis rotation is on only for coins; flat sprites spin around z alone.
            spin.separateAxes = tumble;
            if (r.spin > 0f)
            {
                if (tumble)
                {
                    // Rates are radians per second: coin spin 1.6 gives ±3.84 on x, ±5.12 on y and
                    // a slower ±0.64 on z.
                    spin.x = new ParticleSystem.MinMaxCurve(-r.spin * 2.4f, r.spin * 2.4f);
                    spin.y = new ParticleSystem.MinMaxCurve(-r.spin * 3.2f, r.spin * 3.2f);
                    spin.z = new ParticleSystem.MinMaxCurve(-r.spin * 0.4f, r.spin * 0.4f);
                }
                else spin.z = new ParticleSystem.MinMaxCurve(-r.spin, r.spin);
            }

            ParticleSystem.ColorOverLifetimeModule col = l.ps.colorOverLifetime;
            // White colour keys keep each particle's start colour; only the alpha changes.
            col.enabled = true;
            // альфа плавно появляется и плавно сходит в ноль
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            if (tumble)
            {
                // Coins render as the shared 3D mesh with the coin material; any other effect
                // switches the lane back to billboards, because the renderer keeps its last mode.
                l.rend.renderMode = ParticleSystemRenderMode.Mesh;
                l.rend.mesh = CoinMesh();
                l.rend.material = l.coinMat;
            }
            else
            {
                l.rend.renderMode = ParticleSystemRenderMode.Billboard;
                l.rend.material = l.mat;
            }

            // диагностика: какой шейдер реально горит и какой размер на экране
            float pxPerUnit = r.size / (halfH * 2f) * Screen.height;
            Material used = l.rend.sharedMaterial;
            Debug.Log(string.Format("[Эффект] {0}: шейдер «{1}», ", r.shape, used.shader.name) +
                      string.Format("поддержан={0}, ", used.shader.isSupported) +
                      (tumble ? "объёмный меш" : "форма №" + r.shape) + ", " +
                      string.Format("на экране ≈{0:0} пикселей, прозрачность {1:0.00}", pxPerUnit, r.alpha));
            // Clear removes particles left from the lane's last effect, and Play restarts the
            // timeline so bursts fire from time 0.
            l.ps.Clear();
            l.ps.Play();
        }
    }
}
