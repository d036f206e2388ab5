// Stand-in for Unity's runtime navigation (UnityEngine.AI): plain but real. Built data keeps the walkable
// surfaces of its sources (box tops and mesh triangles, within the slope limit) and the not-walkable boxes
// (area 1) as holes widened by the agent radius; SamplePosition finds the nearest walkable point.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform;
        public Vector3 size;
        public NavMeshBuildSourceShape shape;
        public int area;
        public Object sourceObject;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
        public float agentRadius, agentHeight, agentSlope, agentClimb, voxelSize;
        public bool overrideVoxelSize;
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public class NavMeshData : Object
    {
        internal readonly List<(Vector3 a, Vector3 b, Vector3 c, int area)> m_tris = new List<(Vector3, Vector3, Vector3, int)>();
        internal readonly List<(Matrix4x4 toWorld, Matrix4x4 toLocal, Vector3 half, float bottom, float top)> m_holes = new List<(Matrix4x4, Matrix4x4, Vector3, float, float)>();
        internal NavMeshBuildSettings m_settings;
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData m_data;
        public bool valid => m_data != null && NavMesh.s_loaded.Contains(m_data);
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    public static class NavMeshBuilder
    {
        /// <summary>Keeps the walkable triangles of the sources inside <paramref name="localBounds"/> and the area-1 boxes as holes.</summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { m_settings = buildSettings };
            var place = Matrix4x4.TRS(position, rotation, Vector3.one);
            float minUp = Mathf.Cos(Mathf.Clamp(buildSettings.agentSlope, 0f, 89.9f) * Mathf.Deg2Rad);
            // Only Box and Mesh sources are read here, so Terrain, Sphere, Capsule and ModifierBox
            // sources add nothing. The settings' agentClimb and voxelSize have no effect on the
            // result either. Unity bakes all of these shapes and uses both settings.
            foreach (var s in sources)
            {
                var m = place * s.transform;
                if (s.shape == NavMeshBuildSourceShape.Box)
                {
                    var h = s.size * 0.5f;
                    if (s.area == 1)
                    {
                        float lo = float.MaxValue, hi = float.MinValue;
                        for (int i = 0; i < 8; i++)
                        {
                            float y = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).y;
                            lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                        }
                        data.m_holes.Add((m, m.inverse, h, lo, hi));
                        continue;
                    }
                    Vector3 p00 = m.MultiplyPoint3x4(new Vector3(-h.x, h.y, -h.z)), p01 = m.MultiplyPoint3x4(new Vector3(-h.x, h.y, h.z));
                    Vector3 p10 = m.MultiplyPoint3x4(new Vector3(h.x, h.y, -h.z)), p11 = m.MultiplyPoint3x4(new Vector3(h.x, h.y, h.z));
                    Add(data, p00, p01, p11, s.area, minUp, localBounds);
                    Add(data, p00, p11, p10, s.area, minUp, localBounds);
                }
                else if (s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh mesh && s.area != 1)
                {
                    var v = mesh.vertices;
                    var t = mesh.triangles;
                    for (int i = 0; i + 2 < t.Length; i += 3)
                        Add(data, m.MultiplyPoint3x4(v[t[i]]), m.MultiplyPoint3x4(v[t[i + 1]]), m.MultiplyPoint3x4(v[t[i + 2]]), s.area, minUp, localBounds);
                }
            }
            return data;
        }

        static void Add(NavMeshData d, Vector3 a, Vector3 b, Vector3 c, int area, float minUp, Bounds bounds)
        {
            var n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude < 1e-12f) return;
            // either winding counts; the surface must face up within the slope limit
            if (Mathf.Abs(n.normalized.y) < minUp) return;
            Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c)), bl = bounds.min, bh = bounds.max;
            if (hi.x < bl.x || hi.y < bl.y || hi.z < bl.z || lo.x > bh.x || lo.y > bh.y || lo.z > bh.z) return;
            d.m_tris.Add((a, b, c, area));
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> s_loaded = new List<NavMeshData>();
        static NavMesh() { Host.Resetting += () => s_loaded.Clear(); }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            if (!s_loaded.Contains(navMeshData)) s_loaded.Add(navMeshData);
            return new NavMeshDataInstance { m_data = navMeshData };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle)
        {
            if (handle.m_data != null) s_loaded.Remove(handle.m_data);
        }

        /// <summary>Unity's default humanoid agent: radius 0.5, height 2, slope 45°, step 0.75.</summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, voxelSize = 0.1666667f
        };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            float best = maxDistance;
            foreach (var d in s_loaded)
                foreach (var (a, b, c, area) in d.m_tris)
                {
                    if ((areaMask & (1 << area)) == 0) continue;
                    var p = Closest(sourcePosition, a, b, c);
                    // the nearest point of the triangle bounds any pushed-out point from below
                    if (Vector3.Distance(p, sourcePosition) > best) continue;
                    // a point inside a hole is pushed out to the hole's rim on this surface
                    for (int k = 0; k < 4; k++)
                    {
                        if (!Blocked(d, p, out var rim)) break;
                        p = Closest(rim, a, b, c);
                        if (k == 3 && Blocked(d, p, out _)) p = new Vector3(float.NaN, 0, 0);
                    }
                    if (float.IsNaN(p.x)) continue;
                    float dist = Vector3.Distance(p, sourcePosition);
                    if (dist > best) continue;
                    best = dist;
                    hit = new NavMeshHit { position = p, distance = dist, hit = true };
                }
            return hit.hit;
        }

        /// <summary>Inside a hole's footprint (widened by the agent radius) with the agent's height overlapping it; <paramref name="rim"/> is the nearest point outside.</summary>
        static bool Blocked(NavMeshData d, Vector3 p, out Vector3 rim)
        {
            rim = p;
            float r = d.m_settings.agentRadius, hgt = Mathf.Max(0.1f, d.m_settings.agentHeight);
            foreach (var (toWorld, toLocal, half, bottom, top) in d.m_holes)
            {
                if (top < p.y - 0.01f || bottom > p.y + hgt) continue;
                var l = toLocal.MultiplyPoint3x4(p);
                float ex = half.x + r, ez = half.z + r;
                if (Mathf.Abs(l.x) >= ex || Mathf.Abs(l.z) >= ez) continue;
                // leave by the nearer side, a hair beyond the rim
                if (ex - Mathf.Abs(l.x) < ez - Mathf.Abs(l.z)) l.x = Mathf.Sign(l.x == 0f ? 1f : l.x) * (ex + 0.01f);
                else l.z = Mathf.Sign(l.z == 0f ? 1f : l.z) * (ez + 0.01f);
                rim = toWorld.MultiplyPoint3x4(l);
                rim.y = p.y;
                return true;
            }
            return false;
        }

        /// <summary>The point of triangle abc nearest to p.</summary>
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    /// <summary>Walks straight to its destination at its speed (acceleration and braking included), kept on the nav mesh.</summary>
    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_live = new List<NavMeshAgent>();
        static NavMeshAgent()
        {
            Host.Ticks += () => { foreach (var a in s_live.ToArray()) a.Tick(Time.deltaTime); };
            Host.Resetting += () => s_live.Clear();
        }
        public NavMeshAgent() { s_live.Add(this); }
        internal override void OnCloned() { s_live.Add(this); }
        internal override void OnRemoved() => s_live.Remove(this);

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        /// <summary>
        /// The value is kept, but agents in this stub never steer around one another, whereas
        /// Unity's agents do local avoidance at this quality level.
        /// </summary>
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        Vector3 m_dest;
        float m_remaining;
        public bool hasPath { get; private set; }
        /// <summary>
        /// This is always false here because SetDestination sets the path at once. In Unity, path
        /// requests are computed asynchronously, and pathPending stays true until the result
        /// arrives.
        /// </summary>
        public bool pathPending => false;
        /// <summary>
        /// Velocity can only be read here, whereas Unity's NavMeshAgent also lets a script set it.
        /// </summary>
        public Vector3 velocity { get; private set; }
        /// <summary>
        /// While a path is set, this is the straight horizontal distance to the destination,
        /// whereas Unity measures it along the corners of the computed path.
        /// </summary>
        public float remainingDistance => hasPath ? Flat(m_dest - transform.position).magnitude : m_remaining;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out var h, 0.25f + height * 0.25f, NavMesh.AllAreas)
            && Flat(h.position - transform.position).magnitude < 0.05f + radius * 0.1f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var h, float.MaxValue, NavMesh.AllAreas)) return false;
            m_dest = h.position;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; m_remaining = 0f; velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var h, 0.25f + height * 0.25f + radius, NavMesh.AllAreas)) return false;
            transform.position = h.position;
            ResetPath();
            return true;
        }

        /// <summary>Moves by an offset, sliding along the edges of the nav mesh.</summary>
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh) return;
            if (NavMesh.SamplePosition(transform.position + offset, out var h, offset.magnitude + height, NavMesh.AllAreas)) transform.position = h.position;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        void Tick(float dt)
        {
            if (!isActiveAndEnabled || m_go.m_asset || dt <= 0f) return;
            if (!hasPath || !isOnNavMesh) { velocity = Vector3.zero; return; }
            var pos = transform.position;
            var to = Flat(m_dest - pos);
            float left = to.magnitude;
            if (left <= Mathf.Max(stoppingDistance, 1e-3f))
            {
                velocity = Vector3.zero; m_remaining = left; hasPath = false;
                return;
            }
            // speed up by acceleration; brake so as to stop at the stopping distance
            float want = speed;
            if (autoBraking) want = Mathf.Min(want, Mathf.Sqrt(2f * acceleration * Mathf.Max(0f, left - stoppingDistance)) + acceleration * dt);
            float sp = Mathf.MoveTowards(velocity.magnitude, want, acceleration * dt);
            float step = Mathf.Min(sp * dt, left);
            var dir = to / left;
            if (NavMesh.SamplePosition(pos + dir * step, out var h, step + height, NavMesh.AllAreas)) transform.position = h.position;
            velocity = (transform.position - pos) / dt;
            // turn about the vertical toward the way ahead at angularSpeed degrees a second
            float yaw = transform.eulerAngles.y, turn = Mathf.DeltaAngle(yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
            transform.rotation = Quaternion.Euler(0f, yaw + Mathf.Clamp(turn, -angularSpeed * dt, angularSpeed * dt), 0f);
        }
    }
}
