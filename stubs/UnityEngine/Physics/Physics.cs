// Stand-in for Unity's colliders and Physics.Raycast: no simulation; a ray is tested against each collider's
// shape (a box in the collider's own space, or a sphere) and the nearest hit is answered.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    /// <summary>What the scripts read of a hit: the collider (and the distance, to keep the nearest).</summary>
    public struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        /// <summary>The collider's box in its transform's space; the default test uses it.</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>Ray against the local box: slab test in the collider's space, distances measured in the world.</summary>
        internal virtual bool Hit(Ray ray, out float distance)
        {
            distance = 0f;
            var w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            var box = LocalBox;
            Vector3 min = box.min, max = box.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float lo = a == 0 ? min.x : a == 1 ? min.y : min.z, hi = a == 0 ? max.x : a == 1 ? max.y : max.z;
                if (Mathf.Abs(da) < 1e-12f) { if (oa < lo || oa > hi) return false; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // As in Unity, a ray that starts inside the collider does not hit it.
            if (tmin < 0f) return false;
            distance = (transform.localToWorldMatrix.MultiplyPoint3x4(o + d * tmin) - ray.origin).magnitude;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one * (2f * radius));
        internal override bool Hit(Ray ray, out float distance)
        {
            distance = 0f;
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var oc = ray.origin - transform.position;
            float b = Vector3.Dot(oc, ray.direction.normalized), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f) return false;
            distance = t;
            return true;
        }
    }

    /// <summary>Unity's default capsule (radius 0.5, height 2, along Y), tested as its box.</summary>
    public class CapsuleCollider : Collider
    {
        internal override Bounds LocalBox => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        /// <summary>The nearest collider on the given layers that the ray meets within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool any = false;
            foreach (var c in Host.Find<Collider>(false))
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.Hit(ray, out float d) || d > maxDistance || (any && d >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { distance = d, collider = c };
                any = true;
            }
            return any;
        }
    }
}
