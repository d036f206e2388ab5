using UnityEngine;

namespace Ixmero.Vrm
{
    /// <summary>
    /// Пол под чужим телом: круг сцены и лента посередине, которая едет под ногами, пока тело идёт на месте.
    /// Show may be called every frame: the floor is built once and then only moved. Speed is the belt's
    /// speed in m/s; Dim is the floor's brightness (1 full, 0.16 during a show).
    /// </summary>
    public class StageWorld : MonoBehaviour
    {
        const float Radius = 1.6f, BeltWide = 0.7f, BeltLong = 3.2f, Stripe = 0.4f;
        static readonly Color FloorCol = new Color(0.16f, 0.17f, 0.22f), BeltCol = new Color(0.34f, 0.36f, 0.44f);

        Transform _root;
        Material _floor, _belt;
        float _speed, _dim = 1f, _run;

        public void Show(float floorY)
        {
            if (_root == null) Build();
            _root.position = new Vector3(transform.position.x, floorY, transform.position.z);
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        }

        public void Hide() { if (_root != null) _root.gameObject.SetActive(false); }
        public void Speed(float metersPerSecond) { _speed = metersPerSecond; }
        public void Dim(float k) { _dim = Mathf.Clamp01(k); Paint(); }

        void Build()
        {
            _root = new GameObject("StageWorld").transform;
            _root.SetParent(transform, false);
            _floor = Part(PrimitiveType.Cylinder, "Floor", new Vector3(Radius * 2f, 0.005f, Radius * 2f), Quaternion.identity, -0.005f);
            // Квад лежит лицом вверх, его V идёт вдоль Z — вдоль хода ленты.
            _belt = Part(PrimitiveType.Quad, "Belt", new Vector3(BeltWide, BeltLong, 1f), Quaternion.Euler(90f, 0f, 0f), 0.002f);
            var stripes = new Texture2D(1, 2) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            stripes.SetPixels32(new[] { new Color32(255, 255, 255, 255), new Color32(110, 110, 110, 255) });
            stripes.Apply();
            _belt.SetTexture("_BaseMap", stripes);
            _belt.SetVector("_BaseMap_ST", new Vector4(1f, BeltLong / Stripe, 0f, 0f));
            Paint();
        }

        Material Part(PrimitiveType kind, string name, Vector3 size, Quaternion turn, float y)
        {
            var go = GameObject.CreatePrimitive(kind);
            go.name = name;
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(_root, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            go.transform.localRotation = turn;
            go.transform.localScale = size;
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            go.GetComponent<Renderer>().sharedMaterial = m;
            return m;
        }

        void Paint()
        {
            if (_floor == null) return;
            _floor.SetColor("_BaseColor", Scale(FloorCol, _dim));
            _belt.SetColor("_BaseColor", Scale(BeltCol, _dim));
        }

        static Color Scale(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        void Update()
        {
            if (_belt == null || !_root.gameObject.activeSelf) return;
            // Growing offset carries the stripes toward -Z: backwards under a body that faces +Z and walks on the spot.
            _run = (_run + _speed * Time.deltaTime / Stripe) % 1f;
            _belt.SetVector("_BaseMap_ST", new Vector4(1f, BeltLong / Stripe, 0f, _run));
        }
    }
}
