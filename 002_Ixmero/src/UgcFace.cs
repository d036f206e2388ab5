/*
 * Builds a simple cartoon face from child primitives on the body it sits on, then reshapes it
 * every frame from public knob fields that other code sets. Build runs once from Start and puts
 * the eyes, pupils, brows and a ribbon mouth mesh under one root at socket. Apply then squashes
 * the eyes to blink, moves and tilts the brows, and rewrites the mouth vertices. When wrapRadius
 * is positive, Sink pushes each feature back along Z so it sits on a sphere rather than a flat
 * plane.
 */
using System;
using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Лицо ИИ для кубов из UGC-пака: глаза, зрачки, брови и рот из простых примитивов.
    /// Ручки открыты, их двигает речь.
    /// </summary>
    public class UgcFace : MonoBehaviour
    {
        /// <summary>
        /// socket and size are read only in Build, so changing them later does not move the face.
        /// The eyes also keep the eyeSpacing they were built with, while the brows re-read
        /// eyeSpacing every frame.
        /// </summary>
        [Header("Куда сажать лицо (в локальных координатах тела)")]
        public Vector3 socket = new Vector3(0f, 0.15f, -0.95f);
        public float size = 1f;
        public float eyeSpacing = 0.42f;
        public float mouthDrop = 0.44f;
        /// <summary>Радиус округлой головы, если лицо полое (ваза): глаза должны глядеть из её
        /// стенки, иначе уходят внутрь и куб-тело их перекрывает. 0 — лицо на плоскости.</summary>
        public float wrapRadius = 0f;

        [Header("Ручки (их дёргает речь)")]
        [Range(0f, 1f)] public float mouthOpen;
        [Range(-1f, 1f)] public float mouthWide;
        [Range(0f, 1f)] public float blink;
        [Range(-1f, 1f)] public float browRaise;
        [Range(0f, 1f)] public float browKnit;
        [Range(-1f, 1f)] public float smile;

        [Header("Проба глазами: прогон поз речи по кругу")]
        public bool demo;

        Transform _root, _eyeL, _eyeR, _pupL, _pupR, _browL, _browR;
        Mesh _mouthMesh;
        /// <summary>
        /// The mouth's shared vertex buffer holds the upper lip in the first MouthSegs entries and
        /// the lower lip in the next MouthSegs. It is refilled and reassigned to _mouthMesh every
        /// frame.
        /// </summary>
        Vector3[] _mouthV;
        const int MouthSegs = 18;
        const float MinLip = 0.016f;

        void Start() => Build();

        void Build()
        {
            // This guard stops a second call from building a second face.
            if (_root != null) return;
            _root = new GameObject("UgcFace").transform;
            _root.SetParent(transform, false);
            _root.localPosition = socket;
            _root.localScale = Vector3.one * size;

            var white = Flat(new Color(0.96f, 0.96f, 0.98f));
            var ink = Flat(new Color(0.05f, 0.05f, 0.07f));

            float ex = eyeSpacing * 0.5f;
            // The eyes sit at plus or minus eyeSpacing / 2, which is 0.21 face units with the
            // default 0.42, and each is 0.30 across.
            _eyeL = Ball("ГлазЛ", white, new Vector3(-ex, 0f, Sink(ex, 0f)), 0.30f);
            _eyeR = Ball("ГлазП", white, new Vector3(ex, 0f, Sink(ex, 0f)), 0.30f);
            // The offset is in face units, the pupils hang in the eye (0.30): it is scaled to eye units.
            _pupL = Ball("ЗрачокЛ", ink, new Vector3(0, 0, -0.11f / 0.30f), 0.44f, _eyeL);
            _pupR = Ball("ЗрачокП", ink, new Vector3(0, 0, -0.11f / 0.30f), 0.44f, _eyeR);
            _browL = Bar("БровьЛ", ink, new Vector3(-ex, 0.26f, -0.04f + Sink(ex, 0.26f)));
            _browR = Bar("БровьП", ink, new Vector3(ex, 0.26f, -0.04f + Sink(ex, 0.26f)));

            BuildMouth(ink);
            // Apply runs once here so the face, including its mouth vertices, has a pose before
            // the first frame.
            Apply();
        }

        /// <summary>Где на сфере радиуса wrapRadius сидит точка (x, y) локального лица.</summary>
        float Sink(float x, float y)
        {
            // A radius of 0 or less means a flat face, so no feature moves in depth.
            if (wrapRadius <= 0) return 0f;
            // The result is R minus the sphere's depth at (x, y). With R = 1 and an eye at x =
            // 0.21, d is 0.9559 and its root about 0.978, so the eye moves back about 0.022. A
            // point outside the sphere's outline (d ≤ 0) gets the full R.
            float d = wrapRadius * wrapRadius - x * x - y * y;
            return wrapRadius - (d > 0 ? Mathf.Sqrt(d) : 0f);
        }

        static Material Flat(Color c)
        {
            // This tries the URP unlit shader and falls back to the built-in unlit one. The colour
            // is written under both property names, so either shader shows it.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color"));
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            return mat;
        }

        Transform Ball(string name, Material mat, Vector3 pos, float d, Transform parent = null)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name;
            // The colliders are removed, so the face parts add no colliders to the body.
            Destroy(go.GetComponent<Collider>());
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            var t = go.transform;
            // Without an explicit parent, a ball hangs under the face root; the pupils pass their
            // eye instead.
            t.SetParent(parent ?? _root, false);
            t.localPosition = pos;
            t.localScale = Vector3.one * d;
            return t;
        }

        Transform Bar(string name, Material mat, Vector3 pos)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            Destroy(go.GetComponent<Collider>());
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            var t = go.transform;
            t.SetParent(_root, false);
            t.localPosition = pos;
            // The brows are thin bars, 0.26 wide and 0.045 high and deep.
            t.localScale = new Vector3(0.26f, 0.045f, 0.045f);
            return t;
        }

        // Лента вместо эллипса: верхняя и нижняя губа по MouthSegs точек в одной плоскости,
        // между ними — полоса треугольников.
        void BuildMouth(Material mat)
        {
            var go = new GameObject("Рот");
            go.transform.SetParent(_root, false);
            // Like the other features, the mouth sits mouthDrop below the face centre and is
            // pushed back by the sphere depth at that point.
            go.transform.localPosition = new Vector3(0, -mouthDrop, -0.06f + Sink(0, mouthDrop));
            _mouthMesh = new Mesh { name = "UgcMouth" };
            // The vertices start at zero and are filled by MouthShape when Apply runs right after
            // Build.
            _mouthV = new Vector3[MouthSegs * 2];
            // Each gap between neighbouring points becomes a quad of two triangles joining upper
            // points a0, a1 to lower points b0, b1. That makes 17 quads and 102 indices.
            var tris = new int[(MouthSegs - 1) * 6];
            int t = 0;
            for (int i = 0; i < MouthSegs - 1; i++)
            {
                int a0 = i, a1 = i + 1, b0 = MouthSegs + i, b1 = MouthSegs + i + 1;
                // Clockwise seen from the face's front (-Z), which Unity draws.
                tris[t++] = a0; tris[t++] = a1; tris[t++] = b0;
                tris[t++] = a1; tris[t++] = b1; tris[t++] = b0;
            }
            // The vertices are assigned before the triangles, because Unity rejects indices beyond
            // the current vertex count.
            _mouthMesh.vertices = _mouthV;
            _mouthMesh.triangles = tris;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<MeshFilter>().sharedMesh = _mouthMesh;
        }

        void Update()
        {
            if (_root == null) return;
            Apply();
        }

        void Apply()
        {
            // At blink 0 the eye stays round. At blink 1 its height drops to 7%, from 0.30 to
            // 0.021.
            float lid = Mathf.Lerp(1f, 0.07f, Mathf.Clamp01(blink));
            _eyeL.localScale = new Vector3(0.30f, 0.30f * lid, 0.30f);
            _eyeR.localScale = new Vector3(0.30f, 0.30f * lid, 0.30f);

            // A browRaise of plus or minus 1 moves the brows up or down by 0.085. A browKnit of 1
            // tilts them 22 degrees, in mirrored directions.
            float raise = browRaise * 0.085f;
            float knit = browKnit * 22f; // к переносице
            float ex = eyeSpacing * 0.5f;
            float by = 0.26f + raise;
            // The depth is recomputed because the brows' height changes, and on a curved face
            // their Sink changes with it.
            float bz = -0.04f + Sink(ex, by);
            _browL.localPosition = new Vector3(-ex, by, bz);
            _browR.localPosition = new Vector3(ex, by, bz);
            _browL.localRotation = Quaternion.Euler(0, 0, -knit);
            _browR.localRotation = Quaternion.Euler(0, 0, knit);

            MouthShape();
        }

        void MouthShape()
        {
            float t = Mathf.Clamp01(mouthOpen);
            // mouthWide scales the half-width by up to 42%: -1 gives 0.174, 0 gives 0.30 and 1
            // gives 0.426.
            float half = 0.30f * (1f + 0.42f * Mathf.Clamp(mouthWide, -1f, 1f));
            // в молчании рот почти смыкается, но не в ноль: остаётся тонкая линия губ
            float room = 0.012f + 0.20f * t;
            // A smile of 1 lifts the corners by 0.075 and -1 lowers them by the same amount, while
            // the centre, where u is 0, does not move.
            float curve = smile * 0.075f;
            for (int i = 0; i < MouthSegs; i++)
            {
                // u runs from -1 at one corner to 1 at the other. bulge is 1 at the centre and 0
                // at the corners, so the lips part most in the middle, and the 0.008 offsets keep
                // a 0.016 gap at the corners.
                float u = (i / (MouthSegs - 1f)) * 2f - 1f;
                float xx = u * half;
                float bulge = 1f - u * u;
                float bend = curve * (u * u); // уголки рта вверх при улыбке
                // The upper lip rises by 0.42 of the opening and the lower lip drops by all of it.
                // At mouthOpen 0.5, room is 0.112, so the centre spans from 0.055 down to -0.120.
                _mouthV[i] = new Vector3(xx, bend + room * bulge * 0.42f + 0.008f, 0f);
                _mouthV[MouthSegs + i] = new Vector3(xx, bend - room * bulge - 0.008f, 0f);
            }
            _mouthMesh.vertices = _mouthV;
            // The bounds are recomputed so culling follows the new mouth shape.
            _mouthMesh.RecalculateBounds();
        }
    }
}
