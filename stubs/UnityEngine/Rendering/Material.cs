// Stand-in for Unity's Material, Shader and MaterialPropertyBlock: a material is a property bag; Shader.Find answers any
// name (no renderer compiles shaders) and shader globals are kept in a dictionary.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        static Shader() { Host.Resetting += () => { s_shaders.Clear(); s_globals.Clear(); }; }

        Shader(string name) { base.name = name; }
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports false when the shader cannot run
        /// on the current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                return s_ids[name] = s_ids.Count;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_globals.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public static void SetGlobalVector(string name, Vector4 value) => s_globals[PropertyToID(name)] = value;
    }

    public partial class Material
    {
        internal Dictionary<string, object> m_props = new Dictionary<string, object>();
        internal HashSet<string> m_keywords = new HashSet<string>();
        Shader m_shader;
        /// <summary>The renderer that made this copy through Renderer.material.</summary>
        internal object m_owner;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material: shader is null");
            m_shader = shader;
            if (Urp) m_props["_BaseColor"] = Color.white;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        /// <summary>A .mat file holds the shader's name; an empty one means URP's Lit.</summary>
        internal static Material Import(string file)
        {
            var s = System.IO.File.ReadAllText(file).Trim();
            return new Material(Shader.Find(s.Length > 0 ? s : "Universal Render Pipeline/Lit"));
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        bool Urp => m_shader != null && m_shader.name.StartsWith("Universal Render Pipeline");
        public Texture mainTexture { get => GetTexture(Urp ? "_BaseMap" : "_MainTex"); set => SetTexture(Urp ? "_BaseMap" : "_MainTex", value); }

        /// <summary>
        /// True only for names that were set on this material, or for _BaseColor, which the
        /// constructor seeds for URP shaders. Unity instead answers from the properties the shader
        /// declares, so a declared property that nothing has set reads false here but true in
        /// Unity.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);

        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetVector(string name, Vector4 value) => m_props[name] = value;
        public Vector4 GetVector(string name) => m_props.TryGetValue(name, out var v) && v is Vector4 c ? c : default;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out var v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_shader = mat.m_shader;
            m_props = new Dictionary<string, object>(mat.m_props);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }

        internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.CopyPropertiesFromMaterial(this);
            m.m_owner = null;
            return m;
        }
    }

    /// <summary>Per-renderer overrides: a property bag (nothing is drawn, so no renderer reads it).</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public void SetFloat(string name, float value) => m_props[name] = value;
    }
}
