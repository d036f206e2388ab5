// Stand-in for Unity's Object and ScriptableObject: identity, names, the "destroyed equals null" rule,
// Instantiate (deep copy of a GameObject hierarchy), Destroy and the Find*ByType searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Identity is an id from a counter plus a destroyed flag, not a native object, so equality,
    /// hashing and the bool conversion rest on m_destroyed. Instantiate copies with MemberwiseClone
    /// and reflection instead of Unity's serialization.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        int m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        internal static bool Alive(Object o) => (object)o != null && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null && (object)b == null) return true;
            if ((object)b == null) return !Alive(a);
            if ((object)a == null) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj, float t = 0f) => Host.Destroy(obj, t);
        /// <summary>
        /// allowDestroyingAssets is ignored, so an asset is destroyed like any object. Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Host.DestroyNow(obj);
        /// <summary>
        /// Does nothing, while Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>A copy of a non-GameObject object (a material, a mesh). Types with deep state override it.</summary>
        internal virtual Object CloneObject()
        {
            var c = (Object)MemberwiseClone();
            c.m_id = System.Threading.Interlocked.Increment(ref s_nextId);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays);

        static T Clone<T>(T original, Transform parent, bool stays) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var c = original.CloneObject();
                c.name = original.name + "(Clone)";
                return (T)c;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component comp) Remap(comp, map);
            copy.transform.SetParent(parent, stays);
            Host.Enter(copy);
            if (original is GameObject) return (T)(Object)copy;
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true);
            map[src] = go;
            go.layer = src.layer; go.tag = src.tag; go.m_activeSelf = src.m_activeSelf;
            var st = src.transform;
            go.AddComponentInternal(st.GetType());
            var gt = go.transform;
            gt.localPosition = st.localPosition; gt.localRotation = st.localRotation; gt.localScale = st.localScale;
            st.CopyTo(gt);
            map[st] = gt;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)c.CloneObject();
                cc.m_go = go;
                cc.ResetLifecycle();
                go.m_components.Add(cc);
                map[c] = cc;
            }
            for (int i = 0; i < st.childCount; i++)
            {
                var child = CopyTree(st.GetChild(i).gameObject, map);
                child.transform.SetParent(gt, false);
            }
            return go;
        }

        /// <summary>Points object references inside the copied hierarchy at the copies, as Unity does.</summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v == null) continue;
                    // Only fields holding an Object or an array are remapped. Lists and
                    // serializable class fields stay as CloneObject left them, while Unity copies
                    // them and points references inside them at the copies.
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var na = (Array)arr.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out var n)) na.SetValue(n, i);
                        f.SetValue(c, na);
                    }
                    else if (v is Array plain && plain.GetType().GetElementType().IsValueType) f.SetValue(c, plain.Clone());
                }
            }
            c.OnCloned();
        }

        public static T[] FindObjectsByType<T>() where T : Object => Host.Find<T>(false).ToArray();
        /// <summary>
        /// sortMode is ignored, so InstanceID gives no sorting here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Host.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => Host.Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Host.Find<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Host.Find<T>(false).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
