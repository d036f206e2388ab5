// Stand-in for Unity's Renderer, MeshRenderer, MeshFilter and SkinnedMeshRenderer: they hold state and answer bounds
// from the real mesh; nothing is drawn. SkinnedMeshRenderer keeps its blend-shape weights and bakes real skinned meshes.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public partial class Renderer
    {
        internal Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        /// <summary>This renderer's own copy of its first material, made on first access as in Unity.</summary>
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Own(i); return (Material[])m_materials.Clone(); }
        }
        Material Own(int i)
        {
            if (i >= m_materials.Length || m_materials[i] == null) return null;
            var m = m_materials[i];
            if (!ReferenceEquals(m.m_owner, this))
            {
                var copy = (Material)m.CloneObject();
                copy.name = m.name + " (Instance)";
                copy.m_owner = this;
                m_materials[i] = m = copy;
            }
            return m;
        }

        /// <summary>Nothing is drawn, so the overrides are not kept.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }

        /// <summary>The world-space box around what this renderer would draw.</summary>
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds()
        {
            var mf = GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            return mesh != null ? ToWorld(transform.localToWorldMatrix, mesh.bounds) : new Bounds(transform.position, Vector3.zero);
        }

        /// <summary>The axis-aligned box around a local box moved by a matrix.</summary>
        internal static Bounds ToWorld(Matrix4x4 m, Bounds b)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var x = new Vector3(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, x * 2f);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh m_mesh;
        Transform[] m_bones = new Transform[0];
        Transform m_rootBone;
        float[] m_weights = new float[0];
        Bounds? m_localBounds;

        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_rootBone; set => m_rootBone = value; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>The box in the root bone's space (the renderer's own when there is no root bone); the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get => m_localBounds ?? (m_mesh != null ? m_mesh.bounds : default);
            set => m_localBounds = value;
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_weights.Length ? m_weights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (m_mesh == null || index < 0 || index >= m_mesh.blendShapeCount) return;
            if (m_weights.Length < m_mesh.blendShapeCount) Array.Resize(ref m_weights, m_mesh.blendShapeCount);
            m_weights[index] = value;
        }

        /// <summary>The current shape (blend shapes, then skinning by the bones) in the renderer's space.</summary>
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (mesh == null || m_mesh == null) return;
            // Only positions and normals are posed here, and tangents are not, unlike Unity's
            // BakeMesh, which also bakes skinned tangents.
            Pose(out var v, out var n);
            var t = transform;
            var inv = useScale ? t.worldToLocalMatrix : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            for (int i = 0; i < v.Length; i++) v[i] = inv.MultiplyPoint3x4(v[i]);
            for (int i = 0; i < n.Length; i++) n[i] = inv.MultiplyVector(n[i]).normalized;
            mesh.CopyFrom(m_mesh);
            mesh.ClearBlendShapes();
            mesh.vertices = v;
            mesh.normals = n;
            mesh.RecalculateBounds();
        }

        internal override Bounds WorldBounds()
        {
            if (m_mesh == null) return new Bounds(transform.position, Vector3.zero);
            if (updateWhenOffscreen)
            {
                Pose(out var v, out _);
                if (v.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(v[0], Vector3.zero);
                foreach (var p in v) b.Encapsulate(p);
                return b;
            }
            return ToWorld((m_rootBone != null ? m_rootBone : transform).localToWorldMatrix, localBounds);
        }

        /// <summary>World positions and normals after blend shapes and linear skinning.</summary>
        internal void Pose(out Vector3[] positions, out Vector3[] normals)
        {
            var v = positions = m_mesh.vertices;
            var n = normals = m_mesh.normals;
            m_mesh.ApplyBlendShapes(m_weights, v, n);
            var bw = m_mesh.boneWeights;
            var bp = m_mesh.bindposes;
            var l2w = transform.localToWorldMatrix;
            if (m_bones.Length == 0 || bw.Length != v.Length || bp.Length == 0)
            {
                for (int i = 0; i < v.Length; i++) v[i] = l2w.MultiplyPoint3x4(v[i]);
                for (int i = 0; i < n.Length; i++) n[i] = l2w.MultiplyVector(n[i]).normalized;
                return;
            }
            var skin = new Matrix4x4[m_bones.Length];
            var ok = new bool[m_bones.Length];
            for (int b = 0; b < skin.Length && b < bp.Length; b++)
                if (m_bones[b] != null) { skin[b] = m_bones[b].localToWorldMatrix * bp[b]; ok[b] = true; }
            for (int i = 0; i < v.Length; i++)
            {
                var w = bw[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                float sum = 0f;
                void Add(int bi, float wt)
                {
                    if (wt <= 0f || bi < 0 || bi >= skin.Length || !ok[bi]) return;
                    p += skin[bi].MultiplyPoint3x4(v[i]) * wt;
                    if (i < n.Length) q += skin[bi].MultiplyVector(n[i]) * wt;
                    sum += wt;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                if (sum <= 1e-6f) { p = l2w.MultiplyPoint3x4(v[i]); if (i < n.Length) q = l2w.MultiplyVector(n[i]); sum = 1f; }
                v[i] = p / sum;
                if (i < n.Length) n[i] = q.normalized;
            }
        }
    }
}
