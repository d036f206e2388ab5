// Stand-in for Unity's Resources: assets are files in the Resources/ folders beside the assemblies
// (Host.ResourceFolders), found by path without extension and imported by the asked type. A missing path
// gives null, as in Unity. Loaded assets are cached, so a path gives the same object each time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, assets are read from files on disk whenever the cache misses. The importers in
    /// Assets choose by the requested type and the file extension, so a pair they do not handle
    /// gives null.
    /// </summary>
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_asset;
        public Object asset => m_asset;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();
        static Resources() { Host.Resetting += () => s_cache.Clear(); }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            foreach (var file in Files(path))
            {
                var key = (file, type);
                if (s_cache.TryGetValue(key, out var hit) && hit) return hit;
                var o = Assets.Import(file, type);
                if (o == null) continue;
                s_cache[key] = o;
                return o;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var seen = new HashSet<string>();
            var list = new List<T>();
            foreach (var root in Host.ResourceFolders)
            {
                var dir = Path.Combine(root, path);
                // Only folders are searched. In Unity a path naming a single file returns that
                // asset, but here it returns an empty array.
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var rel = Path.GetRelativePath(root, f);
                    rel = Path.ChangeExtension(rel, null).Replace('\\', '/');
                    if (!seen.Add(rel)) continue;
                    if (Load(rel, typeof(T)) is T t) list.Add(t);
                }
            }
            return list.ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var r = new ResourceRequest { m_asset = Load(path, typeof(T)) };
            // The load runs at once and the request is finished on return. Unity's ResourceRequest
            // loads in the background and reports done later.
            r.Finish();
            return r;
        }

        static IEnumerable<string> Files(string path)
        {
            foreach (var root in Host.ResourceFolders)
            {
                var full = Path.Combine(root, path);
                var dir = Path.GetDirectoryName(full);
                if (!Directory.Exists(dir)) continue;
                var stem = Path.GetFileName(full);
                foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                    if (Path.GetFileNameWithoutExtension(f) == stem) yield return f;
            }
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Turns a file into the asset type asked for; each part of the stand-in adds its types here.</summary>
    internal static class Assets
    {
        internal static Object Import(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object o = null;
            if (type.IsAssignableFrom(typeof(GameObject)) && ext == ".prefab") o = Prefab(file, name);
            else if ((type == typeof(AudioClip) || type == typeof(Object)) && (ext == ".wav" || ext == ".mp3" || ext == ".ogg")) o = AudioClip.Import(file);
            else if ((type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Object)) && (ext == ".png" || ext == ".jpg" || ext == ".jpeg")) o = Texture2D.Import(file);
            else if (type.IsAssignableFrom(typeof(GameObject)) && (ext == ".glb" || ext == ".gltf")) o = Gltf.Import(file);
            else if (type.IsAssignableFrom(typeof(Material)) && ext == ".mat") o = Material.Import(file);
            else if ((type == typeof(AnimationClip) || type == typeof(Object)) && ext == ".anim") o = AnimationClip.Import(file);
            if (o != null) o.name = name;
            return o;
        }

        /// <summary>
        /// A placeholder prefab: an empty object named after its file. A file holding JSON such as
        /// {"components":{"Ns.Type":{serialized fields}},"children":[{"name":"…","components":{…},"children":[…]}]}
        /// gets those components, their field values (JsonUtility's rules) and those children.
        /// </summary>
        static GameObject Prefab(string file, string name)
        {
            Host.CreatingAssets = true;
            try
            {
                var go = new GameObject(name);
                string text = File.ReadAllText(file).Trim();
                if (text.StartsWith("{")) Fill(go, Newtonsoft.Json.Linq.JObject.Parse(text));
                return go;
            }
            finally { Host.CreatingAssets = false; }
        }

        static void Fill(GameObject go, Newtonsoft.Json.Linq.JObject j)
        {
            if (j["components"] is Newtonsoft.Json.Linq.JObject comps)
                foreach (var p in comps.Properties())
                {
                    var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(p.Name)).FirstOrDefault(t => t != null);
                    if (type == null) { Debug.LogWarning("[Resources] prefab " + go.name + ": no component type " + p.Name); continue; }
                    var c = go.GetComponent(type) ?? go.AddComponent(type);
                    if (p.Value is Newtonsoft.Json.Linq.JObject fields) JsonUtility.FromJsonOverwrite(fields, c);
                }
            if (j["children"] is Newtonsoft.Json.Linq.JArray kids)
                foreach (var k in kids.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var child = new GameObject((string)k["name"] ?? "GameObject");
                    child.transform.SetParent(go.transform, false);
                    Fill(child, k);
                }
        }
    }
}
