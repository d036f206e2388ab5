// Stand-in for Unity's GameObject and Component: the component list, activation and the GetComponent family.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        /// <summary>Made by an importer (a prefab or model asset): it gets no messages and is not found by searches.</summary>
        internal bool m_asset;
        /// <summary>
        /// Any int is kept, while Unity accepts only layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be assigned, while Unity throws when a tag that is not defined in the
        /// project is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            m_asset = Host.CreatingAssets;
            AddComponentInternal(typeof(Transform));
            Host.Register(this);
            foreach (var t in components) AddComponent(t);
        }
        /// <summary>A bare object for Instantiate: no transform yet, not in the scene until Host.Enter.</summary>
        internal GameObject(string name, bool bare)
        {
            base.name = name;
            m_asset = true;
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform?.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = Host.ActiveStates(this);
            m_activeSelf = value;
            Host.ActiveChanged(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && m_transform != null && type.IsInstanceOfType(m_transform)) return m_transform;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            var c = AddComponentInternal(type);
            Host.Added(c);
            return c;
        }

        internal Component AddComponentInternal(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            if (c is Transform nt)
            {
                var old = m_transform;
                m_transform = nt;
                if (old != null) { old.MoveTo(nt); m_components[m_components.IndexOf(old)] = nt; old.m_destroyed = true; }
                else m_components.Insert(0, nt);
            }
            else m_components.Add(c);
            c.OnAdded();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in m_components) if (!c.m_destroyed && c is T t) l.Add(t);
            return l.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Gather(this, includeInactive, l);
            return l.ToArray();
        }
        static void Gather<T>(GameObject go, bool inactive, List<T> into)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (!c.m_destroyed && c is T t) into.Add(t);
            var tr = go.m_transform;
            for (int i = 0; i < tr.childCount; i++) Gather(tr.GetChild(i).gameObject, inactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Host.MakePrimitive(type);
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; } }
        /// <summary>
        /// This is a plain string comparison, while Unity reports an error when the tag is not
        /// defined in the project.
        /// </summary>
        public bool CompareTag(string t) => m_go.tag == t;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);

        /// <summary>Clears the lifecycle state a copy must not inherit (Instantiate).</summary>
        internal virtual void ResetLifecycle() { }
        /// <summary>Called when the component is added to its object (not for Instantiate copies).</summary>
        internal virtual void OnAdded() { }
        /// <summary>Called on a copy after its references were remapped; deep state is copied here.</summary>
        internal virtual void OnCloned() { }
        /// <summary>Called by the host when the component leaves the world (destroyed).</summary>
        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_go != null && m_go.activeInHierarchy && !m_go.m_asset) Host.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy && !m_destroyed;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type constructor exists, while Unity's RequireComponent also takes two or
        /// three types and stores them in m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
