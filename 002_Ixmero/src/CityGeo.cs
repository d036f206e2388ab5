/*
 * Builds flat-shaded scenery meshes from size parameters and memoises each result in a static
 * dictionary keyed by shape name plus parameters, so repeated requests return the same Mesh
 * instance. Each public shape method forms its key, and on a cache miss it fills a MeshBuilder
 * with triangles or quads, passing an outward hint, then calls Mesh(name). MeshBuilder gives every
 * triangle its own three vertices, flips winding to match the hint, and can project UVs from world
 * position. The Cube, Sphere and Capsule properties instead take Unity's primitive meshes, cached
 * in separate fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixmero
{
    /// <summary>
    /// Hand-built, shareable meshes for scenery geometry.
    ///
    /// Everything is memoised by parameter key: identical shapes share one mesh instance.
    /// Faces are shaded flat, each triangle carrying its own normal.
    /// </summary>
    internal static class CityGeo
    {
        /// <summary>
        /// Shared by every shape method; keys embed the shape prefix so different shapes with equal
        /// numbers never collide.
        /// </summary>
        static readonly Dictionary<string, Mesh> Cache = new Dictionary<string, Mesh>();

        /// <summary>
        /// Returns the mesh cached under key, building it with make when it is missing
        /// or has been destroyed.
        /// </summary>
        static Mesh Keep(string key, System.Func<Mesh> make)
        {
            // Unity's overloaded null check makes a destroyed mesh compare equal to null, so a
            // destroyed entry is rebuilt and overwritten instead of being returned.
            if (!Cache.TryGetValue(key, out var m) || m == null) Cache[key] = m = make();
            return m;
        }
        /// <summary>
        /// Polar to XZ at height y: angle a runs from +X toward +Z, so P(2, π/2, 1) is about (0, 1,
        /// 2).
        /// </summary>
        static Vector3 P(float r, float a, float y) => new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));
        static Mesh Builtin(PrimitiveType t)
        {
            // A temporary GameObject is created only to read its MeshFilter's sharedMesh; the
            // object is destroyed at once and only the mesh reference is kept.
            var go = GameObject.CreatePrimitive(t);
            var m = go.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(go);
            return m;
        }
        /// <summary>
        /// Lazy and re-created if the cached mesh was destroyed, using the same Unity null
        /// semantics as Keep.
        /// </summary>
        public static Mesh Cube    => _cube    != null ? _cube    : (_cube    = Builtin(PrimitiveType.Cube));
        static Mesh _cube;
        public static Mesh Sphere  => _sphere  != null ? _sphere  : (_sphere  = Builtin(PrimitiveType.Sphere));
        static Mesh _sphere;
        public static Mesh Capsule => _capsule != null ? _capsule : (_capsule = Builtin(PrimitiveType.Capsule));
        static Mesh _capsule;
        /// <summary>
        /// Cylinder (or cone when one radius is zero) along Y, centred at the origin,
        /// with top and bottom caps unless open.
        /// </summary>
        public static Mesh Cyl(float rt, float rb, float h, int seg, bool open = false, bool both = false)
        {
            // The key lists every parameter, so Cyl(1,1,2,8) and Cyl(1,1,2,8,open:true) are cached
            // separately.
            return Keep($"cyl{rt}:{rb}:{h}:{seg}:{open}:{both}", () =>
            {
                var b = new MeshBuilder();
                float y0 = -h / 2, y1 = h / 2;
                for (int i = 0; i < seg; i++)
                {
                    // am is the segment's mid-angle; with seg = 4 the first segment spans 0 to π/2
                    // and am = π/4.
                    float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg, am = (a0 + a1) / 2;
                    // The Y part tilts the hint by the side slope: rb = 1, rt = 0, h = 2 gives y =
                    // 0.5, pointing up and out like a cone's surface. Max guards h = 0 from
                    // dividing by zero. Tri recomputes the true normal from the cross product, so
                    // this vector only selects winding.
                    var n = new Vector3(Mathf.Cos(am), (rb - rt) / Mathf.Max(h, .001f), Mathf.Sin(am));
                    var p0 = P(rb, a0, y0); var p1 = P(rb, a1, y0);
                    var p2 = P(rt, a0, y1); var p3 = P(rt, a1, y1);
                    // A zero top radius collapses p2 and p3 onto the axis, so each segment is one
                    // triangle; the same holds for the bottom in the next branch.
                    if (rt <= 0)
                    {
                        b.Tri(p0, p1, p2, n, both);
                    }
                    else if (rb <= 0)
                    {
                        b.Tri(p2, p3, p0, n, both);
                    }
                    else
                    {
                        b.Quad(p0, p1, p3, p2, n, both);
                    }
                    // Open cylinders skip the caps. Each cap is a triangle fan from the axis
                    // point, added only on a side whose radius is positive.
                    if (open) continue;
                    if (rt > 0)
                    {
                        b.Tri(new Vector3(0, y1, 0), p2, p3, Vector3.up);
                    }
                    if (rb > 0)
                    {
                        b.Tri(new Vector3(0, y0, 0), p0, p1, Vector3.down);
                    }
                }
                return b.Mesh("cyl");
            });
        }

        /// <summary>
        /// Flat annulus in XZ at y = 0 between radii r0 and r1. If r0 equals r1, every triangle is
        /// degenerate and Tri drops it.
        /// </summary>
        public static Mesh Ring(float r0, float r1, int seg = 128, float tile = 0f)
        {
            return Keep($"ring{r0}:{r1}:{seg}:{tile}", () =>
            {
                // A nonzero tile gives UVs from world XZ divided by tile, so neighbouring ground
                // pieces line up.
                var b = new MeshBuilder { Planar = tile };
                for (int i = 0; i < seg; i++)
                {
                    float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                    b.Quad(P(r0, a0, 0), P(r1, a0, 0), P(r1, a1, 0), P(r0, a1, 0), Vector3.up);
                }
                return b.Mesh("ring");
            });
        }

        /// <summary>
        /// Triangle fan from the origin; seg sets how closely the rim follows a circle.
        /// </summary>
        public static Mesh Disc(float r, int seg = 72, float tile = 0f)
        {
            return Keep($"disc{r}:{seg}:{tile}", () =>
            {
                var b = new MeshBuilder { Planar = tile };
                for (int i = 0; i < seg; i++)
                {
                    float a0 = i * Mathf.PI * 2 / seg, a1 = (i + 1) * Mathf.PI * 2 / seg;
                    b.Tri(Vector3.zero, P(r, a0, 0), P(r, a1, 0), Vector3.up);
                }
                return b.Mesh("disc");
            });
        }

        /// <summary>Axis-aligned box with center at origin, sides (w,d,h).</summary>
        public static Mesh Slab(float w, float d, float h, float tile)
        {
            // Arguments map as w to X, h to Y and d to Z. Quad corner order does not matter here
            // because Tri flips each triangle to face its normal argument.
            return Keep($"slab{w}:{d}:{h}:{tile}", () =>
            {
                var b = new MeshBuilder { Planar = tile };
                var hw = w / 2; var hh = h / 2; var hd = d / 2;
                Vector3 v(int sx, int sy, int sz) => new Vector3(sx * hw, sy * hh, sz * hd);
                b.Quad(v(-1, 1, -1), v(1, 1, -1), v(1, 1, 1), v(-1, 1, 1), Vector3.up);
                b.Quad(v(-1, -1, -1), v(1, -1, -1), v(1, -1, 1), v(-1, -1, 1), Vector3.down);
                b.Quad(v(1, -1, -1), v(1, 1, -1), v(1, 1, 1), v(1, -1, 1), Vector3.right);
                b.Quad(v(-1, -1, -1), v(-1, 1, -1), v(-1, 1, 1), v(-1, -1, 1), Vector3.left);
                b.Quad(v(-1, -1, 1), v(1, -1, 1), v(1, 1, 1), v(-1, 1, 1), Vector3.forward);
                b.Quad(v(-1, -1, -1), v(1, -1, -1), v(1, 1, -1), v(-1, 1, -1), Vector3.back);
                return b.Mesh("slab");
            });
        }

        /// <summary>A torus, flat in XZ (default) or vertical in XY.</summary>
        public static Mesh Torus(float R, float r, int seg, int tube, bool flat = true)
        {
            return Keep($"torus{R}:{r}:{seg}:{tube}:{flat}", () =>
            {
                var b = new MeshBuilder();
                // Shadows the outer P. u goes around the main ring and v around the tube; flat
                // lays the ring in XZ, otherwise in XY with the tube reaching into Z.
                Vector3 P(float u, float v)
                {
                    float cv = R + r * Mathf.Cos(v);
                    return flat
                        ? new Vector3(cv * Mathf.Cos(u), r * Mathf.Sin(v), cv * Mathf.Sin(u))
                        : new Vector3(cv * Mathf.Cos(u), cv * Mathf.Sin(u), r * Mathf.Sin(v));
                }
                // Centre of the tube circle at angle u; subtracting it from a surface point gives
                // that point's outward direction from the tube.
                Vector3 C(float u) => flat
                    ? new Vector3(R * Mathf.Cos(u), 0, R * Mathf.Sin(u))
                    : new Vector3(R * Mathf.Cos(u), R * Mathf.Sin(u), 0);
                for (int i = 0; i < seg; i++)
                {
                    float u0 = i * Mathf.PI * 2 / seg, u1 = (i + 1) * Mathf.PI * 2 / seg;
                    for (int j = 0; j < tube; j++)
                    {
                        float v0 = j * Mathf.PI * 2 / tube, v1 = (j + 1) * Mathf.PI * 2 / tube;
                        var vertex = P(u0, v0);
                        // The hint is taken at the quad's first corner only; a whole quad faces
                        // roughly one way, so this is enough to choose winding.
                        b.Quad(vertex, P(u1, v0), P(u1, v1), P(u0, v1), vertex - C(u0));
                    }
                }
                return b.Mesh("torus");
            });
        }

        /// <summary>
        /// Sphere patch: phi is azimuth from +Z toward +X and th is the polar angle from +Y. phi0 =
        /// 0, phiLen = 2π, th0 = 0, thLen = π gives a full sphere; th0 = 0, thLen = π/2 gives the
        /// upper hemisphere.
        /// </summary>
        public static Mesh SpherePart(float r, int seg, int rings, float phi0, float phiLen, float th0, float thLen, bool both = false)
        {
            return Keep($"sph{r}:{seg}:{rings}:{phi0}:{phiLen}:{th0}:{thLen}:{both}", () =>
            {
                var b = new MeshBuilder();
                Vector3 P(float phi, float th) => new Vector3(
                    r * Mathf.Sin(th) * Mathf.Sin(phi), r * Mathf.Cos(th), r * Mathf.Sin(th) * Mathf.Cos(phi));
                for (int i = 0; i < seg; i++)
                {
                    for (int j = 0; j < rings; j++)
                    {
                        float a0 = phi0 + phiLen * i / seg, a1 = phi0 + phiLen * (i + 1) / seg;
                        float t0 = th0 + thLen * j / rings, t1 = th0 + thLen * (j + 1) / rings;
                        var v0 = P(a0, t0); var v1 = P(a1, t1);
                        // For a sphere centred at the origin, the midpoint of two opposite corners
                        // points outward. At a pole two corners coincide, so one of the quad's
                        // triangles is degenerate and skipped.
                        b.Quad(v0, P(a1, t0), v1, P(a0, t1), (v0 + v1) * 0.5f, both);
                    }
                }
                return b.Mesh("sphere");
            });
        }

        /// <summary>Arch, origin at its base center, extruded along Z.</summary>
        public static Mesh Arch(float w, float h, float d = 0.08f)
        {
            return Keep($"arch{w}:{h}:{d}", () =>
            {
                // Outline runs along the base from left to right, then up the right side, then
                // along a semicircle of radius w/2 centred at height h. The loop closes back to
                // the base start, so the total height is h + w/2.
                var pts = new List<Vector2>
                {
                    new Vector2(-w / 2, 0), new Vector2(w / 2, 0),
                };
                // k = 0 is the right shoulder (w/2, h) and k = 10 the left shoulder (-w/2, h); 11
                // points in all.
                for (int k = 0; k <= 10; k++)
                {
                    float a = Mathf.PI * k / 10f;
                    pts.Add(new Vector2(Mathf.Cos(a) * w / 2, h + Mathf.Sin(a) * w / 2));
                }
                // Fan centre inside the outline, as Extrude's caps need. The extrusion spans z
                // from 0 to d.
                return Extrude(pts, new Vector2(0, (h + w / 4) / 2), d, 0, "arch");
            });
        }

        /// <summary>Gable roof prism, apex at (0,ht). z in [-D/2,+D/2].</summary>
        public static Mesh Gable(float a, float ht, float D)
        {
            return Keep($"gable{a}:{ht}:{D}", () =>
            {
                var pts = new List<Vector2> { new Vector2(-a, 0), new Vector2(a, 0), new Vector2(0, ht) };
                // The fan centre (0, ht/3) is the triangle's centroid. Starting z at -D/2 centres
                // the prism on the origin.
                return Extrude(pts, new Vector2(0, ht / 3f), D, -D / 2f, "gable");
            });
        }

        /// <summary>
        /// Caps are fans from mid to each outline edge, so the outline must be visible from mid, as
        /// any convex outline is. Each side quad joins one edge at z0 to the same edge at z1.
        /// </summary>
        static Mesh Extrude(List<Vector2> pts, Vector2 mid, float d, float z0, string name)
        {
            Vector3 F(Vector2 p, float z) => new Vector3(p.x, p.y, z);
            var b = new MeshBuilder();
            float z1 = z0 + d;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var c = pts[(i + 1) % pts.Count];
                b.Tri(F(mid, z1), F(a, z1), F(c, z1), Vector3.forward);
                b.Tri(F(mid, z0), F(a, z0), F(c, z0), Vector3.back);
                // Direction from mid to the edge's midpoint, used as that side's outward hint.
                var nn = (a + c) * 0.5f - mid;
                b.Quad(F(a, z0), F(c, z0), F(c, z1), F(a, z1), new Vector3(nn.x, nn.y, 0));
            }
            return b.Mesh(name);
        }

        /// <summary>Low, broad rocky cone pointing down from its top rim, jagged by a
        /// seeded random walk.</summary>
        public static Mesh RockyCone(float rTop, float depth, int seg, int seed)
        {
            return Keep($"rock{rTop}:{depth}:{seg}:{seed}", () =>
            {
                int s = seed;
                // Park–Miller generator: multiplier 16807 modulo 2^31 − 1, done in long to avoid
                // overflow, giving values in [0,1). A seed of 0 stays 0, so every jitter factor
                // becomes a constant 0.825 for radius and 0.875 for depth.
                float R() { s = (int)((long)s * 16807 % 2147483647); return s / 2147483647f; }
                const int rings = 4;
                var ring = new Vector3[rings + 1, seg];
                // Row 0 is the un-jittered top rim at y = 0. Row 4 has radius 0 at about -depth,
                // so it stays a point even after jitter.
                for (int rr = 0; rr <= rings; rr++)
                {
                    for (int i = 0; i < seg; i++)
                    {
                        float a = i * Mathf.PI * 2 / seg;
                        float rad = rTop * (1f - (float)rr / rings);
                        float dep = -depth * rr / rings;
                        // Random numbers are drawn in loop order, radius then depth per vertex, so
                        // reordering these loops changes the shape for a given seed.
                        if (rr > 0) { rad *= 1f + (R() - 0.5f) * 0.35f; dep *= 1f + (R() - 0.5f) * 0.25f; }
                        ring[rr, i] = P(rad, a, dep);
                    }
                }
                // Box projection at 3 world units per UV unit, because the sides are neither flat
                // nor level.
                var b = new MeshBuilder { Box = 3f };
                for (int rr = 0; rr < rings; rr++)
                {
                    for (int i = 0; i < seg; i++)
                    {
                        int n = (i + 1) % seg;
                        // The -0.3 Y part tilts the hint downward to match the sides narrowing
                        // toward the tip.
                        var nrm = new Vector3(Mathf.Cos((i + .5f) * Mathf.PI * 2 / seg), -0.3f, Mathf.Sin((i + .5f) * Mathf.PI * 2 / seg));
                        b.Quad(ring[rr, i], ring[rr, n], ring[rr + 1, n], ring[rr + 1, i], nrm);
                    }
                }
                return b.Mesh("rock");
            });
        }

        /// <summary>
        /// Upright rectangle in XY centred on the origin, with 0 to 1 UVs on both faces.
        /// </summary>
        public static Mesh Card(float w, float h)
        {
            return Keep($"card{w}:{h}", () =>
            {
                var b = new MeshBuilder();
                b.Card(w, h);
                return b.Mesh("card");
            });
        }

        /// <summary>
        /// Triangle builder: every triangle gets its own three vertices sharing its face
        /// normal, wound to face the given outward direction.
        /// </summary>
        class MeshBuilder
        {
            /// <summary>
            /// _v, _n and _uv grow together by three entries per triangle, so index i in each
            /// refers to the same vertex.
            /// </summary>
            readonly List<Vector3> _v = new List<Vector3>();
            /// <summary>World units per u/v unit, projected on XZ (0 = off).</summary>
            public float Planar = 0f;
            /// <summary>Box projection along the face's dominant normal axis, world units
            /// per u/v unit (0 = off).</summary>
            public float Box = 0f;
            readonly List<Vector3> _n = new List<Vector3>();
            readonly List<Vector2> _uv = new List<Vector2>();
            readonly List<int> _t = new List<int>();
            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, bool both = false)
            {
                // Cross-product length is twice the triangle's area; triangles too small to give a
                // usable normal, such as collapsed pole or apex quads, are dropped.
                var n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-12f) return;
                // Swapping b and c reverses the winding so the face and its normal agree with the
                // outward hint.
                if (Vector3.Dot(n, outward) < 0)
                {
                    var tmp = c; c = b; b = tmp; n = -n;
                }
                n.Normalize();
                var u0 = Vector2.zero; var u1 = Vector2.zero; var u2 = Vector2.zero;
                if (Planar > 0)
                {
                    // Planar projection ignores Y, so it suits level faces such as rings, discs
                    // and slab tops.
                    u0 = new Vector2(a.x, a.z) / Planar; u1 = new Vector2(b.x, b.z) / Planar; u2 = new Vector2(c.x, c.z) / Planar;
                }
                else if (Box > 0)
                {
                    var ax = Mathf.Abs(n.x); var ay = Mathf.Abs(n.y); var az = Mathf.Abs(n.z);
                    // Chooses the plane across the dominant normal axis; ties prefer Y, then X. A
                    // wall with normal (0.2, 0.1, 0.9) uses (x, y).
                    Vector2 uv(Vector3 p) => (ay >= ax && ay >= az ? new Vector2(p.x, p.z) : (ax >= az ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y))) / Box;
                    u0 = uv(a); u1 = uv(b); u2 = uv(c);
                }
                Add(a, b, c, n, u0, u1, u2);
                // Double-sided faces add a reversed copy with negated normal and swapped UVs to
                // keep each UV on its vertex.
                if (both) Add(a, c, b, -n, u0, u2, u1);
            }
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, bool both = false)
            {
                Tri(a, b, c, outward, both);
                // Splits along the a–c diagonal, so corners must be passed in order around the
                // quad.
                Tri(a, c, d, outward, both);
            }
            public void Card(float w, float h)
            {
                var a = new Vector3(-w / 2, -h / 2, 0); var b = new Vector3(w / 2, -h / 2, 0);
                var c = new Vector3(w / 2, h / 2, 0); var d = new Vector3(-w / 2, h / 2, 0);
                // Added directly without Tri's winding check; each pair of triangles covers one
                // side of the card, with a normal fixed along -Z or +Z.
                Add(a, d, c, Vector3.back, new Vector2(0,0), new Vector2(0,1), new Vector2(1,1));
                Add(a, c, b, Vector3.back, new Vector2(0,0), new Vector2(1,1), new Vector2(1,0));
                Add(a, c, d, Vector3.forward, new Vector2(0,0), new Vector2(1,1), new Vector2(0,1));
                Add(a, b, c, Vector3.forward, new Vector2(0,0), new Vector2(1,0), new Vector2(1,1));
            }
            void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 n, Vector2 ua, Vector2 ub, Vector2 uc)
            {
                // Each triangle gets three fresh vertices and never shares them, which keeps
                // normals flat per face.
                int t = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c);
                _n.Add(n); _n.Add(n); _n.Add(n);
                _uv.Add(ua); _uv.Add(ub); _uv.Add(uc);
                _t.Add(t); _t.Add(t + 1); _t.Add(t + 2);
            }
            /// <summary>Builds the mesh: 32-bit indices for large vertex counts, tangents
            /// when UVs were projected, and bounds.</summary>
            public Mesh Mesh(string name)
            {
                var m = new Mesh { name = name };
                // 16-bit indices cannot address more than 65535 vertices, so large meshes switch
                // to 32-bit.
                if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                // Tangents are computed only when a projection filled in UVs; otherwise every UV
                // is zero.
                if (Planar > 0 || Box > 0) m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
