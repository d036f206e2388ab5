/*
 * Puts a glowing trail and a flat sole marker under each foot of every model passed to Show, and
 * fades them all in and out together. Attach runs once per model: it finds the toe bone, or the
 * foot bone if there is none, for each side, then parents a TrailRenderer and a sole quad to it,
 * each with its own Ixmero/Trail material. Show and Hide only set a target level. LateUpdate moves
 * the shared level toward that target, writes it into every material's _Intensity, and switches
 * all trails and soles off once the fade-out ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Неоновые следы за пятками Мии, пока танец под заказ.
    /// На каждую ногу вешается светящийся хвост: его двигает сама нога,
    /// ему не нужна ни скорость, ни направление. Подошву держим вторым, плоским маркером внизу.
    /// </summary>
    public sealed class DanceFeet : MonoBehaviour
    {
        const float TrailSeconds = 0.28f;
        const float TrailWidth = 0.085f;
        const float SoleSize = 0.17f;

        /// <summary>
        /// Shared by every DanceFeet instance and built only on the first successful Attach.
        /// </summary>
        static Mesh _sole;

        // Кости, с пяток каждой запускаем след
        static readonly string[] Bones = { "CC_Base_L_ToeBase", "CC_Base_R_ToeBase" };
        /// <summary>
        /// Index-aligned with Bones, so the same index b is the same side in both arrays: 0 is
        /// left, 1 is right.
        /// </summary>
        static readonly string[] Fallback = { "CC_Base_L_Foot", "CC_Base_R_Foot" };

        class Foot
        {
            public Transform bone;
            public TrailRenderer trail;
            public Transform sole;
            public Material trailMat, soleMat;
            public float dim = 1f;   // Компактная Мия вдвое меньше, и неизменный след режет глаза
        }

        /// <summary>
        /// Feet from every attached model pile up here, so Show, Hide and the fade act on all of
        /// them at once.
        /// </summary>
        readonly List<Foot> _feet = new List<Foot>();
        /// <summary>
        /// Add returns false for a model seen before, so each model gets its feet only once.
        /// </summary>
        readonly HashSet<GameObject> _known = new HashSet<GameObject>();

        /// <summary>
        /// Stays true through most of a fade-out, not just while the target is 1.
        /// </summary>
        public bool Lit => _level > 0.01f;
        float _level, _levelWant;

        /// <summary>
        /// Switching this on does not show anything by itself; the next Show call does. Switching
        /// it off starts a fade through Hide.
        /// </summary>
        public bool On { get => PlayerPrefs.GetInt("feet.neon", 1) == 1; set { PlayerPrefs.SetInt("feet.neon", value ? 1 : 0); if (!value) Hide(); } }

        Color _colour = Color.cyan;

        /// <summary>
        /// colour and dim reach the materials only the first time this model is attached. For a
        /// model already seen, the existing materials keep their first values.
        /// </summary>
        public void Show(GameObject model, Color colour, float dim = 1f)
        {
            if (!On || model == null) return;
            _colour = colour;
            Attach(model, colour, dim);
            foreach (var f in _feet)
            {
                // Clear drops old trail points, so the trail does not streak from wherever the
                // foot stood when it was last shown.
                if (f.trail != null) { f.trail.Clear(); f.trail.emitting = true; f.trail.gameObject.SetActive(true); }
                if (f.sole != null)  f.sole.gameObject.SetActive(true);
            }
            _levelWant = 1f;
        }

        public void Hide() { _levelWant = 0f; }

        void Attach(GameObject model, Color colour, float dim)
        {
            if (model == null || !_known.Add(model)) return;
            var shader = Shader.Find("Ixmero/Trail");
            if (shader == null)
            {
                Debug.LogError("[Ноги] нет шейдера Ixmero/Trail — проверь Always Included Shaders (Build.EnsureShaders)");
                return;
            }
            if (_sole == null) _sole = SoleMesh();

            int feet = 0;
            for (int b = 0; b < Bones.Length; b++)
            {
                // Searches the whole hierarchy, inactive objects included, and tries the toe bone
                // before the foot bone.
                var bone = Find(model.transform, Bones[b]) ?? Find(model.transform, Fallback[b]);
                if (bone == null)
                {
                    Debug.LogWarning($"[Ноги] в скелете нет кости {Bones[b]} — след для этой ноги не появится");
                    continue;
                }

                // След хвостиком за пяткой: время жизни и ширина своими, цвет общий с подошвой
                var trailGo = new GameObject("След");
                trailGo.transform.SetParent(bone, false);
                var tr = trailGo.AddComponent<TrailRenderer>();
                tr.time = TrailSeconds;
                tr.startWidth = TrailWidth;
                tr.endWidth = 0f;                       // На конце — в пустоту, без складки сзади
                tr.minVertexDistance = 0.012f;          // След должен помнить широкие шаги любого ритма
                tr.autodestruct = false;
                tr.emitting = false;
                tr.alignment = LineAlignment.View;      // На экран — узкой полосой, не гранью куба
                tr.numCapVertices = 2;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                // A separate material for each foot lets LateUpdate set that foot's intensity
                // using its own dim.
                var mat = new Material(shader) { name = "IxmeroTrailMat" };
                mat.SetColor("_Color", colour);
                mat.SetFloat("_Shape", 0f);
                // Starts at zero, so nothing shows until LateUpdate raises the level.
                mat.SetFloat("_Intensity", 0f);
                tr.sharedMaterial = mat;
                tr.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) },
                };
                trailGo.SetActive(false);

                // Подошва маркером: освещает место, без которого след смотрелся бы висящим в воздухе
                var soleGo = new GameObject("Подошва");
                soleGo.transform.SetParent(bone, false);
                soleGo.AddComponent<MeshFilter>().sharedMesh = _sole;
                var msr = soleGo.AddComponent<MeshRenderer>();
                msr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                msr.receiveShadows = false;
                var soleMat = new Material(shader) { name = "IxmeroSoleMat" };
                soleMat.SetColor("_Color", colour);
                soleMat.SetFloat("_Shape", 1f);
                soleMat.SetFloat("_Intensity", 0f);
                soleMat.SetFloat("_Core", 1.1f);
                msr.sharedMaterial = soleMat;
                soleGo.SetActive(false);

                _feet.Add(new Foot { bone = bone, trail = tr, sole = soleGo.transform, trailMat = mat, soleMat = soleMat, dim = dim });
                feet++;
            }
            Debug.Log($"[Ноги] неон на «{model.name}»: ног {feet}, след "
                + $"{TrailSeconds:0.00} с, подошва {SoleSize * 100:0} см, "
                + $"яркость ×{dim:0.00}");
        }

        // Плоский квадрат подошвы, лицом вверх
        static Mesh SoleMesh()
        {
            // Half-size 0.085, so the square is 2 × 0.085 = 0.17 m wide, the same as
            // SoleSize.
            float r = 0.085f;
            var m = new Mesh { name = "Подошва" };
            // A square in the XZ plane at y = 0. The triangles 0,2,1 and 2,3,1 wind clockwise when
            // seen from above, which Unity renders as the front, matching the up normals.
            m.vertices = new[] { new Vector3(-r, 0, -r), new Vector3(r, 0, -r), new Vector3(-r, 0, r), new Vector3(r, 0, r) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            m.RecalculateBounds();
            return m;
        }

        static Transform Find(Transform root, string name)
        {
            // A linear scan that returns the first match in GetComponentsInChildren order, or
            // null.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        void LateUpdate()
        {
            if (_feet.Count == 0) return;
            // The rise runs at 4 per second and the fall at 2.5 per second. From 0 to 1 takes 0.25
            // s; from 1 to 0 takes 0.4 s.
            _level = Mathf.MoveTowards(_level, _levelWant, (_levelWant > _level ? 4f : 2.5f) * Time.deltaTime);
            // True only once a fade-out has finished. Showing again sets the target to 1 first, so
            // a new Show is never cut off here.
            bool gone = _level <= 0.001f && _levelWant <= 0f;

            foreach (var f in _feet)
            {
                if (f.bone == null) continue;
                // Подошва следует за костью, но, в отличие от следа, не вращается за ней
                if (f.sole != null) { f.sole.position = new Vector3(f.bone.position.x, f.bone.position.y - 0.02f, f.bone.position.z); f.sole.rotation = Quaternion.identity; }
                // At level 1 with dim 0.5, the trail gets 0.8 and the sole gets 0.6.
                if (f.trailMat != null) f.trailMat.SetFloat("_Intensity", _level * 1.6f * f.dim);  // Цвет не трогаем: общий с остальным
                if (f.soleMat  != null) f.soleMat .SetFloat("_Intensity", _level * 1.2f * f.dim);

                if (gone)   // Потух — и подошва, и хвост: никакого остывающего остатка
                {
                    // Show reactivates these objects and turns emitting back on.
                    if (f.trail != null) { f.trail.emitting = false; f.trail.gameObject.SetActive(false); }
                    if (f.sole  != null) f.sole.gameObject.SetActive(false);
                }
            }
        }
    }
}
