// Stand-in for Unity's built-in primitives (GameObject.CreatePrimitive): real meshes of Unity's sizes, shared per type,
// with a MeshFilter, a MeshRenderer holding the default material, and the matching collider.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.StandIn
{
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_default;

#pragma warning disable CA2255 // the stand-in wires itself into the host when the assembly loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => Host.PrimitiveMaker = Make;
#pragma warning restore CA2255

        internal static GameObject Make(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = SharedMesh(type);
            if (s_default == null) s_default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = SharedMesh(type); break;
            }
            return go;
        }

        static Mesh SharedMesh(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out var m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var v = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                        var u = Vector3.Cross(n, v);
                        b.Face(n * 0.5f, u, v, n);
                    }
                    break;
                // The sphere, capsule and cylinder are built with 24 segments around (and 16 rings
                // for the round ones), so their vertex counts and vertex order differ from Unity's
                // built-in meshes; their radius of 0.5 and height of 2 match Unity's.
                case PrimitiveType.Sphere: b.Round(0f, 0f); break;
                case PrimitiveType.Capsule: b.Round(0.5f, 0.5f); break;
                case PrimitiveType.Cylinder: b.Cylinder(); break;
                case PrimitiveType.Plane: b.Grid(); break;
                default: b.Face(Vector3.zero, Vector3.right, Vector3.up, Vector3.back); break;
            }
            return s_meshes[type] = b.Build(type.ToString());
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 nrm, float s, float tt) { v.Add(p); n.Add(nrm); uv.Add(new Vector2(s, tt)); return v.Count - 1; }
            /// <summary>A triangle wound so that its front (clockwise, Unity's) faces along the vertex normals.</summary>
            void Tri(int a, int b, int c)
            {
                var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f) { var x = b; b = c; c = x; }
                t.Add(a); t.Add(b); t.Add(c);
            }
            void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            /// <summary>A unit square around centre spanned by u and v, facing normal.</summary>
            internal void Face(Vector3 c, Vector3 u, Vector3 vv, Vector3 normal)
            {
                int a = Add(c - u * 0.5f - vv * 0.5f, normal, 0, 0), b = Add(c + u * 0.5f - vv * 0.5f, normal, 1, 0);
                int d = Add(c + u * 0.5f + vv * 0.5f, normal, 1, 1), e = Add(c - u * 0.5f + vv * 0.5f, normal, 0, 1);
                Quad(a, b, d, e);
            }

            /// <summary>A sphere of radius 0.5; the upper half raised by up and the lower lowered by down (a capsule).</summary>
            internal void Round(float up, float down)
            {
                const int seg = 24, rings = 16;
                var rows = new List<(float th, float dy)>();
                for (int i = 0; i <= rings / 2; i++) rows.Add((Mathf.PI * i / rings, up));
                for (int i = rings / 2; i <= rings; i++) rows.Add((Mathf.PI * i / rings, -down));
                if (up == 0f && down == 0f) rows.RemoveAt(rings / 2);
                int start = v.Count;
                for (int r = 0; r < rows.Count; r++)
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg, th = rows[r].th;
                        var dir = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        Add(dir * 0.5f + new Vector3(0, rows[r].dy, 0), dir, (float)j / seg, 1f - (float)r / (rows.Count - 1));
                    }
                for (int r = 0; r + 1 < rows.Count; r++)
                    for (int j = 0; j < seg; j++)
                    {
                        int a = start + r * (seg + 1) + j, c = a + seg + 1;
                        Quad(a, a + 1, c + 1, c);
                    }
            }

            /// <summary>Radius 0.5, height 2, with caps.</summary>
            internal void Cylinder()
            {
                const int seg = 24;
                int start = v.Count;
                for (int j = 0; j <= seg; j++)
                {
                    float ph = 2f * Mathf.PI * j / seg;
                    var d = new Vector3(Mathf.Cos(ph), 0, Mathf.Sin(ph));
                    Add(d * 0.5f + Vector3.up, d, (float)j / seg, 1); Add(d * 0.5f + Vector3.down, d, (float)j / seg, 0);
                }
                for (int j = 0; j < seg; j++) { int a = start + 2 * j; Quad(a, a + 2, a + 3, a + 1); }
                foreach (var y in new[] { 1f, -1f })
                {
                    var nrm = new Vector3(0, y, 0);
                    int c = Add(nrm, nrm, 0.5f, 0.5f), first = v.Count;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        Add(new Vector3(Mathf.Cos(ph) * 0.5f, y, Mathf.Sin(ph) * 0.5f), nrm, 0.5f + Mathf.Cos(ph) * 0.5f, 0.5f + Mathf.Sin(ph) * 0.5f);
                    }
                    for (int j = 0; j < seg; j++) Tri(c, first + j, first + j + 1);
                }
            }

            /// <summary>10 x 10 units in the XZ plane, facing up, 10 x 10 cells.</summary>
            internal void Grid()
            {
                for (int z = 0; z <= 10; z++)
                    for (int x = 0; x <= 10; x++) Add(new Vector3(5f - x, 0, 5f - z), Vector3.up, x / 10f, z / 10f);
                for (int z = 0; z < 10; z++)
                    for (int x = 0; x < 10; x++) { int a = z * 11 + x; Quad(a, a + 1, a + 12, a + 11); }
            }

            internal Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateTangents();
                return m;
            }
        }
    }
}
