// Stand-in for a Unity model importer: builds GameObjects from glTF 2.0 (.glb/.gltf) through SharpGLTF, converted to
// Unity's left-handed space as glTF importers do (X flipped, triangle winding reversed, V flipped). Not part of Unity's API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using GMaterial = SharpGLTF.Schema2.Material;
using GMesh = SharpGLTF.Schema2.Mesh;
using GPrim = SharpGLTF.Schema2.PrimitiveType;
using N = System.Numerics;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// One GameObject per glTF node, named after it; meshes become MeshFilter + MeshRenderer, or a SkinnedMeshRenderer when
    /// skinned or morphed (bones, bindposes, bone weights, blend shapes in the file's order with frame weight 100, named from
    /// extras.targetNames or "blendShape{i}"); each primitive is a sub-mesh with a Material named after the glTF material
    /// holding its base colour.
    /// </summary>
    public static class Gltf
    {
        static readonly ReadSettings s_read = new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip };

        /// <summary>Reads .glb bytes (throws when SharpGLTF cannot read them).</summary>
        public static ModelRoot Parse(byte[] glb) => ModelRoot.ParseGLB(new ArraySegment<byte>(glb), s_read);

        /// <summary>A model asset for Resources: a root named after the file holding the scene's root nodes.</summary>
        internal static GameObject Import(string file)
        {
            // Only the scene tree, meshes, skins, morph targets and base colours are taken from
            // the file. Animations, cameras, lights and textures are left out, though Unity's glTF
            // importers bring in animation clips and textures.
            var model = ModelRoot.Load(file, s_read);
            bool was = Host.CreatingAssets;
            Host.CreatingAssets = true;
            try
            {
                var root = new GameObject(Path.GetFileNameWithoutExtension(file));
                Build(model, root.transform, true);
                // Unity's model importer (Generic rig by default) gives the model an Animator at its root.
                root.AddComponent<Animator>();
                return root;
            }
            finally { Host.CreatingAssets = was; }
        }

        /// <summary>Builds the default scene under parent (may be null) and returns the scene's root-node objects.
        /// With asset set they are assets (no messages, not in the world until Instantiate); otherwise live scene objects.</summary>
        public static GameObject[] Build(ModelRoot model, Transform parent, bool asset)
        {
            bool was = Host.CreatingAssets;
            Host.CreatingAssets = asset;
            try
            {
                var map = new Dictionary<Node, Transform>();
                var scene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
                var roots = scene == null ? new GameObject[0] : scene.VisualChildren.Select(n => MakeNode(n, parent, map)).ToArray();
                var meshes = new Dictionary<(int, int), Mesh>();
                var mats = new Dictionary<int, Material>();
                foreach (var kv in map) if (kv.Key.Mesh != null) Attach(kv.Key, kv.Value.gameObject, map, meshes, mats);
                return roots;
            }
            finally { Host.CreatingAssets = was; }
        }

        static GameObject MakeNode(Node node, Transform parent, Dictionary<Node, Transform> map)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" + node.LogicalIndex : node.Name);
            var t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            var lt = node.LocalTransform;
            if (!lt.IsSRT) lt = lt.GetDecomposed();
            t.localPosition = new Vector3(-lt.Translation.X, lt.Translation.Y, lt.Translation.Z);
            t.localRotation = new Quaternion(lt.Rotation.X, -lt.Rotation.Y, -lt.Rotation.Z, lt.Rotation.W);
            t.localScale = new Vector3(lt.Scale.X, lt.Scale.Y, lt.Scale.Z);
            map[node] = t;
            foreach (var c in node.VisualChildren) MakeNode(c, t, map);
            return go;
        }

        static void Attach(Node node, GameObject go, Dictionary<Node, Transform> map, Dictionary<(int, int), Mesh> meshes, Dictionary<int, Material> mats)
        {
            var gm = node.Mesh;
            var skin = node.Skin;
            var key = (gm.LogicalIndex, skin?.LogicalIndex ?? -1);
            if (!meshes.TryGetValue(key, out var mesh)) meshes[key] = mesh = MakeMesh(gm, skin);
            var prims = gm.Primitives.Where(Triangles).ToList();
            var materials = prims.Select(p => MakeMaterial(p.Material, mats)).ToArray();
            if (skin == null && mesh.blendShapeCount == 0)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = materials;
                return;
            }
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterials = materials;
            if (skin != null)
            {
                smr.bones = skin.Joints.Select(j => map.TryGetValue(j, out var bt) ? bt : null).ToArray();
                var root = skin.Skeleton != null && map.TryGetValue(skin.Skeleton, out var st) ? st : smr.bones.FirstOrDefault();
                smr.rootBone = root;
            }
            var w = node.MorphWeights ?? gm.MorphWeights;
            for (int i = 0; w != null && i < w.Count && i < mesh.blendShapeCount; i++) smr.SetBlendShapeWeight(i, w[i] * 100f);
            // The box in the root bone's space around the mesh as posed now (the rest pose).
            smr.Pose(out var v, out _);
            var space = smr.rootBone != null ? smr.rootBone : go.transform;
            var b = new Bounds(v.Length > 0 ? space.InverseTransformPoint(v[0]) : Vector3.zero, Vector3.zero);
            foreach (var p in v) b.Encapsulate(space.InverseTransformPoint(p));
            smr.localBounds = b;
        }

        /// <summary>
        /// Point and line primitives are dropped and get no sub-mesh or material. Unity's glTF
        /// importers keep them with a point or line topology.
        /// </summary>
        static bool Triangles(MeshPrimitive p) => p.DrawPrimitiveType == GPrim.TRIANGLES
            || p.DrawPrimitiveType == GPrim.TRIANGLE_STRIP || p.DrawPrimitiveType == GPrim.TRIANGLE_FAN;

        static Material MakeMaterial(GMaterial m, Dictionary<int, Material> mats)
        {
            int key = m?.LogicalIndex ?? -1;
            if (mats.TryGetValue(key, out var mat)) return mat;
            mat = new Material(Shader.Find(m != null && m.Unlit ? "Universal Render Pipeline/Unlit" : "Universal Render Pipeline/Lit"))
            { name = m == null ? "Default" : string.IsNullOrEmpty(m.Name) ? "material" + key : m.Name };
            var c = m?.FindChannel("BaseColor")?.Color ?? N.Vector4.One;
            mat.SetColor("_BaseColor", new Color(c.X, c.Y, c.Z, c.W));
            return mats[key] = mat;
        }

        static Vector3 Flip(N.Vector3 v) => new Vector3(-v.X, v.Y, v.Z);

        static Mesh MakeMesh(GMesh gm, Skin skin)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var tan = new List<Vector4>();
            var uv0 = new List<Vector2>(); var uv1 = new List<Vector2>(); var col = new List<Color>();
            var bw = new List<BoneWeight>();
            var subs = new List<int[]>();
            var prims = gm.Primitives.Where(Triangles).ToList();
            int shapes = prims.Count == 0 ? 0 : prims.Max(p => p.MorphTargetsCount);
            var dv = new List<Vector3>[shapes]; var dn = new List<Vector3>[shapes];
            for (int s = 0; s < shapes; s++) { dv[s] = new List<Vector3>(); dn[s] = new List<Vector3>(); }
            bool hasN = prims.Any(p => p.GetVertexAccessor("NORMAL") != null), hasT = prims.Any(p => p.GetVertexAccessor("TANGENT") != null);
            bool hasUv0 = prims.Any(p => p.GetVertexAccessor("TEXCOORD_0") != null), hasUv1 = prims.Any(p => p.GetVertexAccessor("TEXCOORD_1") != null);
            bool hasC = prims.Any(p => p.GetVertexAccessor("COLOR_0") != null);
            bool skinned = skin != null && prims.Any(p => p.GetVertexAccessor("JOINTS_0") != null);

            foreach (var p in prims)
            {
                int start = v.Count;
                var pos = p.GetVertexAccessor("POSITION").AsVector3Array();
                int count = pos.Count;
                foreach (var x in pos) v.Add(Flip(x));
                var a = p.GetVertexAccessor("NORMAL")?.AsVector3Array();
                if (hasN) for (int i = 0; i < count; i++) n.Add(a != null ? Flip(a[i]) : Vector3.zero);
                var ta = p.GetVertexAccessor("TANGENT")?.AsVector4Array();
                if (hasT) for (int i = 0; i < count; i++) tan.Add(ta != null ? new Vector4(-ta[i].X, ta[i].Y, ta[i].Z, -ta[i].W) : new Vector4(1, 0, 0, 1));
                var u0 = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                if (hasUv0) for (int i = 0; i < count; i++) uv0.Add(u0 != null ? new Vector2(u0[i].X, 1f - u0[i].Y) : Vector2.zero);
                var u1 = p.GetVertexAccessor("TEXCOORD_1")?.AsVector2Array();
                if (hasUv1) for (int i = 0; i < count; i++) uv1.Add(u1 != null ? new Vector2(u1[i].X, 1f - u1[i].Y) : Vector2.zero);
                var ca = p.GetVertexAccessor("COLOR_0")?.AsColorArray(1f);
                if (hasC) for (int i = 0; i < count; i++) col.Add(ca != null ? new Color(ca[i].X, ca[i].Y, ca[i].Z, ca[i].W) : Color.white);
                if (skinned)
                {
                    var j = p.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                    var w = p.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
                    for (int i = 0; i < count; i++)
                        bw.Add(j == null || w == null ? new BoneWeight { weight0 = 1f } : new BoneWeight
                        {
                            boneIndex0 = (int)j[i].X, boneIndex1 = (int)j[i].Y, boneIndex2 = (int)j[i].Z, boneIndex3 = (int)j[i].W,
                            weight0 = w[i].X, weight1 = w[i].Y, weight2 = w[i].Z, weight3 = w[i].W,
                        });
                }
                for (int s = 0; s < shapes; s++)
                {
                    var t = s < p.MorphTargetsCount ? p.GetMorphTargetAccessors(s) : null;
                    var tp = t != null && t.TryGetValue("POSITION", out var ap) ? ap.AsVector3Array() : null;
                    var tn = t != null && t.TryGetValue("NORMAL", out var an) ? an.AsVector3Array() : null;
                    for (int i = 0; i < count; i++)
                    {
                        dv[s].Add(tp != null ? Flip(tp[i]) : Vector3.zero);
                        dn[s].Add(tn != null ? Flip(tn[i]) : Vector3.zero);
                    }
                }
                // Reversed winding: glTF fronts are counter-clockwise, Unity's clockwise once X is flipped.
                var idx = new List<int>();
                foreach (var (i0, i1, i2) in p.GetTriangleIndices()) { idx.Add(start + i0); idx.Add(start + i2); idx.Add(start + i1); }
                subs.Add(idx.ToArray());
            }

            var mesh = new Mesh { name = string.IsNullOrEmpty(gm.Name) ? "mesh" + gm.LogicalIndex : gm.Name };
            if (v.Count > 65535) mesh.indexFormat = Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v);
            if (hasN) mesh.SetNormals(n);
            if (hasT) mesh.tangents = tan.ToArray();
            if (hasUv0) mesh.SetUVs(0, uv0);
            if (hasUv1) mesh.SetUVs(1, uv1);
            if (hasC) mesh.colors = col.ToArray();
            mesh.subMeshCount = Math.Max(1, subs.Count);
            for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s, false);
            mesh.RecalculateBounds();
            if (!hasN) mesh.RecalculateNormals();
            if (skinned)
            {
                mesh.boneWeights = bw.ToArray();
                mesh.bindposes = skin.InverseBindMatrices.Select(ToUnity).ToArray();
            }
            var names = TargetNames(gm.Extras) ?? prims.Select(p => TargetNames(p.Extras)).FirstOrDefault(x => x != null);
            for (int s = 0; s < shapes; s++)
            {
                string name = names != null && s < names.Length && !string.IsNullOrEmpty(names[s]) ? names[s] : "blendShape" + s;
                if (mesh.GetBlendShapeIndex(name) >= 0) name += "_" + s;
                mesh.AddBlendShapeFrame(name, 100f, dv[s].ToArray(), dn[s].ToArray(), null);
            }
            return mesh;
        }

        static string[] TargetNames(JsonNode extras)
            => extras?["targetNames"] is JsonArray a ? a.Select(x => x?.ToString()).ToArray() : null;

        /// <summary>A System.Numerics matrix (row vectors) as a Unity matrix (column vectors), mirrored in X on both sides.</summary>
        static Matrix4x4 ToUnity(N.Matrix4x4 m) => new Matrix4x4
        {
            m00 = m.M11, m01 = -m.M21, m02 = -m.M31, m03 = -m.M41,
            m10 = -m.M12, m11 = m.M22, m12 = m.M32, m13 = m.M42,
            m20 = -m.M13, m21 = m.M23, m22 = m.M33, m23 = m.M43,
            m30 = -m.M14, m31 = m.M24, m32 = m.M34, m33 = m.M44,
        };
    }
}
