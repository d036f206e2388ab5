// Stand-in for Unity's Mesh: keeps real vertex arrays, sub-meshes, skin data and blend shapes; nothing is uploaded anywhere.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public partial class Mesh
    {
        sealed class SubMesh { public int[] indices = new int[0]; public MeshTopology topology; }
        sealed class Frame { public float weight; public Vector3[] dv, dn, dt; }
        sealed class Shape { public string name; public List<Frame> frames = new List<Frame>(); }

        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        Vector4[][] m_uv = new Vector4[8][];
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        List<SubMesh> m_subMeshes = new List<SubMesh> { new SubMesh() };
        List<Shape> m_shapes = new List<Shape>();
        Bounds m_bounds;

        public Mesh() { }

        /// <summary>
        /// Only stored in this stub: nothing reads it, so a UInt16 mesh may hold more than 65535
        /// vertices here. In Unity, the UInt16 format supports at most 65535 vertices per mesh.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Fixed at true in this stub, unlike Unity, which reports false for a mesh imported
        /// without read/write enabled.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = Copy(value); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = Copy(value); }

        public Vector2[] uv { get => Uv2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => Uv2(1); set => SetUVs(1, value); }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        Vector2[] Uv2(int ch)
        {
            var s = m_uv[ch] ?? new Vector4[0];
            var r = new Vector2[s.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(s[i].x, s[i].y);
            return r;
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => m_uv[channel] = Map(uvs, v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, Vector3[] uvs) => m_uv[channel] = Map(uvs, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, Vector4[] uvs) => m_uv[channel] = Copy(uvs);
        static Vector4[] Map<T>(T[] a, Func<T, Vector4> f)
        {
            if (a == null) return null;
            var r = new Vector4[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = f(a[i]);
            return r;
        }

        // --- index data ----------------------------------------------------------------------

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count > Math.Max(0, value)) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < value) m_subMeshes.Add(new SubMesh());
            }
        }

        /// <summary>All triangles of all sub-meshes; setting makes a single sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_subMeshes) if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh)
            => m_subMeshes[submesh].topology == MeshTopology.Triangles ? (int[])m_subMeshes[submesh].indices.Clone() : new int[0];

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var idx = Copy(indices);
            for (int i = 0; i < idx.Length; i++)
                if ((idx[i] += baseVertex) < 0 || idx[i] >= m_vertices.Length)
                {
                    // Unity logs this and leaves the mesh as it was.
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + idx.Length + ", VertexCount: " + m_vertices.Length);
                    return;
                }
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = new SubMesh { indices = idx, topology = topology };
            if (calculateBounds) RecalculateBounds();
        }

        // --- recalculation ----------------------------------------------------------------------

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex (front faces wind clockwise, as in Unity).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var (a, b, c) in Triangles())
            {
                var f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        /// <summary>Tangents from positions, normals and uv0 (per-triangle UV gradients, Gram-Schmidt, handedness in w).</summary>
        public void RecalculateTangents()
        {
            int count = m_vertices.Length;
            var uv = m_uv[0];
            var tan = new Vector3[count]; var bit = new Vector3[count];
            if (uv != null && uv.Length == count)
                foreach (var (a, b, c) in Triangles())
                {
                    Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                    float s1 = uv[b].x - uv[a].x, t1 = uv[b].y - uv[a].y, s2 = uv[c].x - uv[a].x, t2 = uv[c].y - uv[a].y;
                    float d = s1 * t2 - s2 * t1;
                    if (Mathf.Abs(d) < 1e-12f) continue;
                    float r = 1f / d;
                    var sdir = (e1 * t2 - e2 * t1) * r;
                    var tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            var res = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = i < m_normals.Length ? m_normals[i] : Vector3.up;
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = res;
        }

        IEnumerable<(int, int, int)> Triangles()
        {
            foreach (var s in m_subMeshes)
                if (s.topology == MeshTopology.Triangles)
                    for (int i = 0; i + 2 < s.indices.Length; i += 3) yield return (s.indices[i], s.indices[i + 1], s.indices[i + 2]);
        }

        // --- blend shapes ----------------------------------------------------------------------

        public int blendShapeCount => m_shapes.Count;
        public string GetBlendShapeName(int shapeIndex) => m_shapes[shapeIndex].name;
        public int GetBlendShapeIndex(string blendShapeName) => m_shapes.FindIndex(s => s.name == blendShapeName);
        public int GetBlendShapeFrameCount(int shapeIndex) => m_shapes[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => m_shapes[shapeIndex].frames[frameIndex].weight;
        public void ClearBlendShapes() => m_shapes.Clear();

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != m_vertices.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: delta arrays must match the vertex count.");
            var s = m_shapes.Find(x => x.name == shapeName);
            if (s == null) m_shapes.Add(s = new Shape { name = shapeName });
            else if (s.frames.Count > 0 && frameWeight <= s.frames[s.frames.Count - 1].weight)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weights must grow.");
            s.frames.Add(new Frame { weight = frameWeight, dv = Copy(deltaVertices), dn = deltaNormals == null ? null : Copy(deltaNormals), dt = deltaTangents == null ? null : Copy(deltaTangents) });
        }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = m_shapes[shapeIndex].frames[frameIndex];
            void Fill(Vector3[] src, Vector3[] dst)
            {
                if (dst == null) return;
                for (int i = 0; i < dst.Length && i < m_vertices.Length; i++) dst[i] = src != null && i < src.Length ? src[i] : Vector3.zero;
            }
            Fill(f.dv, deltaVertices); Fill(f.dn, deltaNormals); Fill(f.dt, deltaTangents);
        }

        /// <summary>Adds the blend shapes at the given weights (0..100 per frame weight, frames interpolated) to positions and normals.</summary>
        internal void ApplyBlendShapes(float[] weights, Vector3[] v, Vector3[] n)
        {
            for (int s = 0; s < m_shapes.Count && weights != null && s < weights.Length; s++)
            {
                float w = weights[s];
                var fr = m_shapes[s].frames;
                if (Mathf.Abs(w) < 1e-6f || fr.Count == 0) continue;
                int k = 0;
                while (k < fr.Count - 1 && w > fr[k].weight) k++;
                // Between frame k-1 (or the rest shape) and frame k.
                float w0 = k == 0 ? 0f : fr[k - 1].weight, w1 = fr[k].weight;
                float t = Mathf.Abs(w1 - w0) < 1e-6f ? 1f : (w - w0) / (w1 - w0);
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 a = k == 0 ? Vector3.zero : fr[k - 1].dv[i];
                    v[i] += a + (fr[k].dv[i] - a) * t;
                    if (n != null && i < n.Length && fr[k].dn != null)
                    {
                        Vector3 an = k == 0 || fr[k - 1].dn == null ? Vector3.zero : fr[k - 1].dn[i];
                        n[i] += an + (fr[k].dn[i] - an) * t;
                    }
                }
            }
        }

        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.CopyFrom(this);
            return m;
        }

        /// <summary>Deep copy of every array of another mesh into this one.</summary>
        internal void CopyFrom(Mesh src)
        {
            m_vertices = Copy(src.m_vertices); m_normals = Copy(src.m_normals); m_tangents = Copy(src.m_tangents);
            m_colors = Copy(src.m_colors); m_boneWeights = Copy(src.m_boneWeights); m_bindposes = Copy(src.m_bindposes);
            m_uv = new Vector4[8][];
            for (int i = 0; i < 8; i++) m_uv[i] = src.m_uv[i] == null ? null : Copy(src.m_uv[i]);
            m_subMeshes = src.m_subMeshes.ConvertAll(s => new SubMesh { indices = Copy(s.indices), topology = s.topology });
            m_shapes = src.m_shapes.ConvertAll(s => new Shape { name = s.name, frames = new List<Frame>(s.frames) });
            m_bounds = src.m_bounds; indexFormat = src.indexFormat;
        }
    }
}
