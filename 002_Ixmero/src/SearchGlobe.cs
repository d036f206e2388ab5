/*
 * Shows a globe above a hand and provides static helpers that pose the arm carrying it.
 * SearchGlobe is not a component: the owner calls Build once, Tick every frame with the want flag
 * and palm point, and Dispose to destroy what Build made. If Build fails, Ready is false and Tick
 * does nothing. Tick drives a single weight _w that scales the globe, its line intensity and its
 * spark rate together. PoseHand and RestHand place a target relative to the midpoint of both
 * shoulders, blend it in from the current hand position by w and pass it to a two-bone solver;
 * PalmUp separately turns the hand so the palm faces up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixmero
{
    /// <summary>Глобус над ладонью: прозрачная сфера с тёмным ядром, линиями сетки
    /// и редкими искрами. Пока его показывают, он медленно крутится; потом тает и выключается.
    ///
    /// Тут же позы руки: подъём кисти к месту глобуса через две кости, опускание в покой
    /// и поворот ладони вверх.</summary>
    public class SearchGlobe
    {
        public static readonly Color GlobeColor = new Color32(0x1F, 0xB4, 0xFF, 0xFF);
        public const float GlobeGlow = 1f;
        const int Meridians = 12;
        const int Parallels = 8;
        public const float RadiusOfHeight = 0.07f;
        /// <summary>
        /// At 165° per second one full turn takes about 2.2 s.
        /// </summary>
        const float SpinDegrees = 165f;
        const float TiltDegrees = 23.4f;
        /// <summary>
        /// Used for both directions: Tick steps _w by dt/FadeSeconds, about 0.048 per frame at 60
        /// fps.
        /// </summary>
        const float FadeSeconds = 0.35f;
        const float SparkRate = 6f;

        Transform _root;
        Material _wire;
        ParticleSystem _spark;
        /// <summary>
        /// _w is the 0..1 visibility exposed as Visible; _spin is the accumulated yaw in degrees
        /// and is reset whenever the globe hides.
        /// </summary>
        float _w;
        float _spin;

        public bool Ready => _root != null;
        public float Visible => _w;

        public void Build(Transform parent, float radius)
        {
            Shader wire = Shader.Find("Ixmero/Wire");
            // Without the wire shader nothing is created and _root stays null, so Tick keeps the
            // globe off.
            if (wire == null)
            {
                Debug.LogError("[Глобус] шейдер Ixmero/Wire не найден — глобус выключен");
                return;
            }
            var root = new GameObject("IxmeroSearchGlobe");
            root.transform.SetParent(parent, false);
            _root = root.transform;
            // Zero scale keeps the globe invisible until the first Tick sets its scale from _w.
            _root.localScale = Vector3.zero;

            // BuildCore and BuildSparks parent their objects to _root, so it must be set before
            // they run.
            BuildCore(radius);

            root.AddComponent<MeshFilter>().sharedMesh = BuildSphere(radius);
            var rend = root.AddComponent<MeshRenderer>();
            _wire = new Material(wire) { name = "IxmeroGlobeWire" };
            _wire.SetColor("_Color", GlobeColor);
            _wire.SetFloat("_Intensity", GlobeGlow);
            _wire.SetFloat("_LineWidthPx", 1.1f);
            _wire.SetFloat("_Bias", radius * 0.012f);
            _wire.SetFloat("_ClipMinY", -100000f);
            rend.sharedMaterial = _wire;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            BuildSparks(radius);
        }

        void BuildCore(float radius)
        {
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (unlit == null)
            {
                // A missing unlit shader only drops the dark core; the wire sphere and sparks are
                // still made.
                return;
            }
            var go = new GameObject("Core");
            go.transform.SetParent(_root, false);
            // Scale 0.97 keeps the core just inside the wire shell, using the same sphere mesh.
            go.transform.localScale = Vector3.one * 0.97f;
            go.AddComponent<MeshFilter>().sharedMesh = BuildSphere(radius);
            var rend = go.AddComponent<MeshRenderer>();
            var mat = new Material(unlit) { name = "IxmeroGlobeCore" };
            mat.SetColor("_BaseColor", new Color(0.015f, 0.05f, 0.09f, 1f));
            mat.SetFloat("_Cull", (float)CullMode.Off);
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        void BuildSparks(float radius)
        {
            Shader dust = Shader.Find("Ixmero/Dust");
            if (dust == null)
            {
                return;
            }
            var go = new GameObject("Sparks");
            go.transform.SetParent(_root, false);
            _spark = go.AddComponent<ParticleSystem>();
            var main = _spark.main;
            main.loop = true;
            // With a 0.75 s lifetime and 6 sparks per second, about 4 or 5 are alive at once, well
            // under the cap of 16.
            main.startLifetime = 0.75f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.05f, radius * 0.11f);
            main.startColor = GlobeColor;
            // Local simulation keeps live sparks attached to the moving, spinning globe.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 16;
            main.playOnAwake = false;
            var emission = _spark.emission;
            emission.rateOverTime = SparkRate;
            var shape = _spark.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // Zero thickness emits from the sphere's surface only.
            shape.radiusThickness = 0f;
            var size = _spark.sizeOverLifetime;
            size.enabled = true;
            // Sparks grow from 20% to full size over their life; the alpha keys fade them in to
            // full at 35% of life and out again by the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.2f, 1, 1));
            var color = _spark.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
            color.color = grad;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = new Material(dust) { name = "IxmeroGlobeSpark" };
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// want: глобус нужен; bodyVisible: тело в кадре. Глобус висит над точкой palm
        /// и проявляется или тает за FadeSeconds.
        public void Tick(float dt, bool want, Vector3 palm, float radius, bool bodyVisible)
        {
            if (_root == null)
            {
                return;
            }
            // Example: when want turns false at _w = 1, _w falls to 0 in 0.35 s, and the root is
            // deactivated once it reaches 0.001 or below.
            float target = (want && bodyVisible) ? 1f : 0f;
            _w = Mathf.MoveTowards(_w, target, dt / FadeSeconds);
            bool shown = _w > 0.001f;
            if (_root.gameObject.activeSelf != shown)
            {
                _root.gameObject.SetActive(shown);
            }
            if (!shown)
            {
                // Resetting the spin makes each new appearance start from the same orientation.
                _spin = 0f;
                return;
            }
            _root.localScale = Vector3.one * Mathf.SmoothStep(0f, 1f, _w);
            _root.position = palm + Vector3.up * radius * 0.85f;
            _spin += SpinDegrees * dt;
            // The globe spins about its own axis, which is then tilted 23.4° about world forward.
            _root.rotation = Quaternion.AngleAxis(TiltDegrees, Vector3.forward) * Quaternion.AngleAxis(_spin, Vector3.up);

            if (_wire != null)
            {
                _wire.SetFloat("_Intensity", GlobeGlow * _w);
            }
            if (_spark != null)
            {
                // Play is called once; after that only the emission rate follows _w, so sparks
                // thin out as the globe fades.
                if (!_spark.isPlaying)
                {
                    _spark.Play();
                }
                var emission = _spark.emission;
                emission.rateOverTime = SparkRate * _w;
            }
        }

        public void Dispose()
        {
            if (_root != null)
            {
                // The spheres and materials were made by Build and go with it.
                foreach (var r in _root.GetComponentsInChildren<Renderer>(true)) Object.Destroy(r.sharedMaterial);
                foreach (var f in _root.GetComponentsInChildren<MeshFilter>(true)) Object.Destroy(f.sharedMesh);
                Object.Destroy(_root.gameObject);
            }
            // Clearing _root makes Ready false, and a repeated Dispose does nothing.
            _root = null;
        }

        /// <summary>UV-сфера из отдельных треугольников: у каждой вершины своя барицентрика
        /// (1,0)/(0,1)/(0,0) в UV-канале 1, по ней wire рисует рёбра сетки.</summary>
        public static Mesh BuildSphere(float radius)
        {
            // Vertices are not shared: each triangle adds its own three, so each one can carry a
            // full barycentric set.
            var pos = new List<Vector3>();
            var bary = new List<Vector2>();
            var tri = new List<int>();
            // P maps lat 0..Parallels to the polar angle 0..π, with lat 0 at the +Y pole, and lon
            // 0..Meridians to a full turn around Y.
            Vector3 P(int lat, int lon)
            {
                float t = Mathf.PI * lat / Parallels;
                float p = 2f * Mathf.PI * lon / Meridians;
                return new Vector3(Mathf.Sin(t) * Mathf.Cos(p), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Sin(p)) * radius;
            }
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                int i = pos.Count;
                pos.Add(a); pos.Add(b); pos.Add(c);
                bary.Add(new Vector2(1f, 0f)); bary.Add(new Vector2(0f, 1f)); bary.Add(new Vector2(0f, 0f));
                tri.Add(i); tri.Add(i + 1); tri.Add(i + 2);
            }
            for (int lat = 0; lat < Parallels; lat++)
            {
                for (int lon = 0; lon < Meridians; lon++)
                {
                    Vector3 a = P(lat, lon), b = P(lat, lon + 1), c = P(lat + 1, lon + 1), d = P(lat + 1, lon);
                    // In the top band a and b sit on the pole, and in the bottom band c and d do,
                    // so the triangle that would collapse there is skipped; this gives 8·12·2 − 24
                    // = 168 triangles and 504 vertices.
                    if (lat > 0) Tri(a, b, c);
                    if (lat < Parallels - 1) Tri(a, c, d);
                }
            }
            var mesh = new Mesh { name = "IxmeroGlobe" };
            mesh.SetVertices(pos);
            mesh.SetTriangles(tri, 0);
            mesh.SetUVs(1, bary);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Куда ставится кисть с глобусом, в долях длины руки от середины плеч.</summary>
        const float TargetUp = -0.10f;
        /// <summary>
        /// Example with reach 0.6: the target lies 0.06 below, 0.348 forward and 0.276 to the side
        /// of the shoulder midpoint.
        /// </summary>
        const float TargetForward = 0.58f;
        const float TargetSide = 0.46f;

        static void SolveTwoBone(Transform upper, Transform fore, Transform hand,
                                 Vector3 target, Vector3 pole)
        {
            // Bends the shoulder and elbow to match the clamped target distance, swings the arm
            // toward the target, then turns it about the shoulder–target line so the elbow points
            // toward the pole.
            if (upper == null || fore == null || hand == null)
            {
                return;
            }
            Vector3 a = upper.position, b = fore.position, c = hand.position;
            float la = Vector3.Distance(a, b), lb = Vector3.Distance(b, c);
            if (la < 1e-5f || lb < 1e-5f)
            {
                return;
            }
            // Clamping inside (|la − lb|, la + lb) keeps the triangle solvable, so the arm is
            // never fully straight or folded shut.
            float reach = Mathf.Clamp(Vector3.Distance(a, target),
                                      Mathf.Abs(la - lb) + 1e-4f, la + lb - 1e-4f);
            float cur = Vector3.Angle(c - a, b - a);
            float curFore = Vector3.Angle(a - b, c - b);
            float curTotal = Vector3.Angle(c - a, target - a);
            // Law of cosines for the shoulder angle; the next line gives the elbow's inner angle.
            // Example: la = lb = 0.3 with reach 0.4 gives want ≈ 48.2° and wantFore ≈ 83.6°.
            float want = Mathf.Acos(Mathf.Clamp((lb * lb - la * la - reach * reach) /
                                                (-2 * la * reach), -1f, 1f)) * Mathf.Rad2Deg;
            float wantFore = Mathf.Acos(Mathf.Clamp((reach * reach - la * la - lb * lb) /
                                                    (-2 * la * lb), -1f, 1f)) * Mathf.Rad2Deg;
            // The bend axis is normal to the arm's plane; a straight arm has no such plane, so the
            // pole defines it, and if that is also degenerate the arm is left unchanged.
            Vector3 axis = Vector3.Cross(c - a, b - a);
            if (axis.sqrMagnitude < 1e-8f)
            {
                axis = Vector3.Cross(c - a, pole - a);
            }
            if (axis.sqrMagnitude < 1e-8f)
            {
                return;
            }
            axis.Normalize();
            upper.rotation = Quaternion.AngleAxis(want - cur, axis) * upper.rotation;
            fore.rotation = Quaternion.AngleAxis(wantFore - curFore, axis) * fore.rotation;

            // Swings the whole arm about the shoulder, around the axis from the current hand
            // direction to the target, by the angle measured before bending.
            Vector3 swing = Vector3.Cross(hand.position - a, target - a);
            if (swing.sqrMagnitude > 1e-8f)
            {
                upper.rotation = Quaternion.AngleAxis(curTotal, swing.normalized) * upper.rotation;
            }
            // Both vectors lie in the plane normal to the shoulder–target line, so the rotation
            // turns about that line and keeps the hand on it while the elbow moves toward the
            // pole.
            Vector3 t = (target - a).normalized;
            Vector3 elbowDir = Vector3.ProjectOnPlane(fore.position - a, t);
            Vector3 poleDir = Vector3.ProjectOnPlane(pole - a, t);
            if (elbowDir.sqrMagnitude > 1e-8f && poleDir.sqrMagnitude > 1e-8f)
            {
                upper.rotation = Quaternion.FromToRotation(elbowDir, poleDir) * upper.rotation;
            }
        }

        public static Vector3 PoseHand(Transform upper, Transform fore, Transform hand, Transform otherUpper,
                                       Vector3 faceFwd, Vector3 side, float w)
        {
            if (hand == null)
            {
                return Vector3.zero;
            }
            // With no hand the result is Vector3.zero; with a missing arm bone or w near 0, the
            // arm is left as it is and its hand position returned.
            if (upper == null || fore == null || w <= 0.001f)
            {
                return hand.position;
            }
            float reach = Vector3.Distance(upper.position, fore.position)
                        + Vector3.Distance(fore.position, hand.position);
            // Without the other shoulder, this arm's own shoulder serves as the chest point.
            Vector3 chest = otherUpper != null ? (upper.position + otherUpper.position) * 0.5f : upper.position;
            Vector3 from = hand.position;
            Vector3 target = chest + Vector3.up * reach * TargetUp
                                   + faceFwd * reach * TargetForward
                                   + side * reach * TargetSide;
            // SmoothStep on w eases the target away from the current hand position; at w = 0.5 it
            // is halfway there.
            target = Vector3.Lerp(from, target, Mathf.SmoothStep(0f, 1f, w));
            // The pole lies to the side, below and slightly behind the chest, pulling the elbow
            // down and outward.
            Vector3 pole = chest + side * reach * 0.9f - Vector3.up * reach * 0.75f - faceFwd * reach * 0.2f;
            SolveTwoBone(upper, fore, hand, target, pole);
            return hand.position;
        }

        public static void RestHand(Transform upper, Transform fore, Transform hand, Transform otherUpper,
                                    Vector3 faceFwd, Vector3 side, float w)
        {
            if (upper == null || fore == null || hand == null || w <= 0.001f)
            {
                return;
            }
            float reach = Vector3.Distance(upper.position, fore.position) + Vector3.Distance(fore.position, hand.position);
            Vector3 chest = otherUpper != null ? (upper.position + otherUpper.position) * 0.5f : upper.position;
            // Example with reach 0.6: the rest point is 0.552 below, 0.156 to the side and 0.036
            // ahead of the chest point.
            Vector3 restHand = chest - Vector3.up * reach * 0.92f + side * reach * 0.26f + faceFwd * reach * 0.06f;
            restHand = Vector3.Lerp(hand.position, restHand, Mathf.SmoothStep(0f, 1f, w));
            Vector3 pole = chest + side * reach * 0.8f - Vector3.up * reach * 0.5f - faceFwd * reach * 0.6f;
            SolveTwoBone(upper, fore, hand, restHand, pole);
        }

        /// <summary>Поворачивает кисть ладонью вверх с весом w: нормаль ладони — векторное
        /// произведение направления к среднему пальцу и направления от указательного к мизинцу,
        /// у правой руки обращённое (side — в сторону этой руки).</summary>
        public static void PalmUp(Transform hand, Transform mid, Transform index, Transform pinky,
                                  Vector3 faceFwd, Vector3 side, float w)
        {
            if (hand == null || mid == null || index == null || pinky == null)
            {
                return;
            }
            if (w <= 0.001f)
            {
                return;
            }
            Vector3 toMiddle = mid.position - hand.position;
            Vector3 indexToPinky = pinky.position - index.position;
            // The cross product points out of the palm of a left hand and out of the back of a
            // right one, whichever way the hand faces now. A hand on the side of Cross(faceFwd, up)
            // is the left one.
            Vector3 cross = Vector3.Cross(toMiddle, indexToPinky);
            if (cross.sqrMagnitude < 1e-8f)
            {
                return;
            }
            cross.Normalize();
            // A negative dot means the hand is on the right side, so the normal is flipped to
            // point out of the palm for either hand.
            if (Vector3.Dot(side, Vector3.Cross(faceFwd, Vector3.up)) < 0f)
            {
                cross = -cross;
            }
            Quaternion target = Quaternion.FromToRotation(cross, Vector3.up);
            // Slerp from identity gives a partial world-space turn: at w = 0.5 the palm normal
            // moves half the angle toward up, and at w = 1 it points straight up.
            hand.rotation = Quaternion.Slerp(Quaternion.identity, target, w) * hand.rotation;
        }
    }
}
