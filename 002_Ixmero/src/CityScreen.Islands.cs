/*
 * Regenerates a floating-island city scene under a fresh root and supplies the cached materials it
 * is drawn with. Rebuild lays out islands as a tree, where each island after the first hangs off a
 * parent. It records each parent-child direction as a spoke on both islands, fits a view centre
 * and radius around them, then dresses every island through Island and Pond. Those calls fill the
 * shared _nav, _keepOut and _beds lists that later steps read. Reseeding _rng on each rebuild
 * makes the random choices repeat whenever the same calls run in the same order. Textured
 * materials are built once and cached in statics so that every surface of one kind shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Ixmero
{
    public partial class CityScreen : MonoBehaviour
    {
        void Rebuild()
        {
            // Everything from the previous build is destroyed and every per-build list is emptied
            // first, so nothing accumulates across rebuilds.
            if (_content != null) Kill(_content.gameObject);
            foreach (var l in _labels) Kill(l.rt.gameObject);
            _labels.Clear(); _anim.Clear(); _walkers.Clear(); _idlers.Clear(); _pick.Clear(); _nav.Clear(); _layout.Clear(); _keepOut.Clear(); _beds.Clear();
            _content = new GameObject("CityContent").transform; _content.SetParent(_world, false);
            // A fixed seed makes ivy, stone heights and plant choices come out the same on every
            // rebuild with the same offices.
            _rng = new System.Random(7);
            int n = _offices.Count;
            for (int j = 0; j < IslesFor(n); j++)
            {
                var isle = IsleAt(j); int rings = RingsOn(j, n);
                var root = G(_content, "Isle" + j); root.localPosition = new Vector3(isle.x, 0, isle.z);
                _layout.Add(new Layout
                {
                    x = isle.x,
                    z = isle.z,
                    R = IsleR(rings),
                    rings = rings,
                    parent = isle.parent,
                    g = root
                });
            }
            // каждый мостик растёт из своего берега
            for (int j = 1; j < _layout.Count; j++)
            {
                var L = _layout[j]; var P = _layout[L.parent];
                // The angle points from parent to child; the child stores the opposite direction,
                // so both spokes aim at each other and a bridge can meet both rims.
                float a0 = Mathf.Atan2(L.z - P.z, L.x - P.x);
                P.spokes.Add(a0); L.spokes.Add(a0 + Mathf.PI);
            }
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var L in _layout)
            {
                minX = Mathf.Min(minX, L.x - L.R); maxX = Mathf.Max(maxX, L.x + L.R);
                minZ = Mathf.Min(minZ, L.z - L.R); maxZ = Mathf.Max(maxZ, L.z + L.R);
            }
            // The view centre is the middle of the bounding box of all island discs. The radius is
            // the farthest island edge from that centre, so every island fits inside it.
            _viewC = new Vector3((minX + maxX) / 2, 0, (minZ + maxZ) / 2); _viewR = 0;
            foreach (var L in _layout) _viewR = Mathf.Max(_viewR, Vector2.Distance(new Vector2(L.x, L.z), new Vector2(_viewC.x, _viewC.z)) + L.R);
            for (int j = 0; j < _layout.Count; j++) Island(j, _layout[j]);
            Bridges();
            SkyBits();
            Castle();
            for (int i = 0; i < _offices.Count; i++) OfficeAt(_offices[i], i);

            // Nature runs after offices and islands, once ponds and beds have already been
            // recorded in _keepOut and _beds.
            for (int j = 0; j < _layout.Count; j++) Nature(j, _layout[j]);

            SetLayer(_content);
            BuildNav();
            PlacePlayer();

            // pane mode: city exists but is invisible
            if (_inside)
            {
                _content.gameObject.SetActive(false);
                _labelRoot.gameObject.SetActive(false);
            }
        }

        void Island(int j, Layout L)
        {
            float R = L.R;
            var g = L.g;

            // Draws a grass band between two radii with a kerb torus on each edge. Bands narrower
            // than 0.8 are skipped.
            void Lawn(float r0, float r1)
            {
                if (r1 - r0 < 0.8f) return;
                Mk(CityGeo.Ring(r0, r1, 128, 3), GrassMat(), parent: g, pos: new Vector3(0, 0.14f, 0));
                foreach (float r in new float[] { r0, r1 })
                    Mk(CityGeo.Torus(r, 0.13f, 128, 6), Mat(H(0xE3D3C2), 0.08f),
                        parent: g, pos: new Vector3(0, 0.10f, 0));
            }

            // луч дорожки из центра
            void Spoke(float ang, float from, float to)
            {
                // The slab is centred halfway along the path and turned so its length runs along
                // the angle ang.
                float mid = (from + to) / 2;
                Mk(CityGeo.Slab(2.4f, to - from, 0.2f, 4), PaveMat(), parent: g,
                   pos: new Vector3(Mathf.Cos(ang) * mid, 0.1f, Mathf.Sin(ang) * mid),
                   euler: new Vector3(0, (-ang + Mathf.PI / 2) * Deg, 0));
            }

            Mk(CityGeo.Disc(R, 96, tile: 4f), PaveMat(), parent: g, pos: new Vector3(0, 0.02f, 0));
            // Rounding the segment count up and then widening each segment to fit closes the rim
            // with no gap. For example, R=30 has circumference 188.5, which gives 82 segments of
            // width 2.299.
            int segs = Mathf.CeilToInt(2 * Mathf.PI * R / 2.3f);
            float sw = 2 * Mathf.PI * R / segs;
            // обод из каменных плит, поверху карниз
            var hueS = new[] { Mat(H(0xD2C3B3), 0.05f), Mat(H(0xC3B2A2), 0.05f), Mat(H(0xDDCFBF), 0.05f), Mat(H(0xB9A898), 0.05f) };
            var capS = Mat(H(0xEEE3D6), 0.08f);
            var muralS = Glow(H(0x7FE6FF), 2.4f);
            var ivyD = Mat(H(0x3E8A35), 0.15f);
            var ivyL = Mat(H(0x5AA646), 0.15f);
            var bloomP = Mat(H(0xF27DB0), 0.35f);
            var bloomW = Mat(H(0xFFF4F8), 0.35f);
            for (int T = 0; T < segs; T++)
            {
                // Each block is centred at 0.24 - ty/2, so all tops sit at 0.24 while depths vary
                // between 2.1 and 2.8.
                float a = (T + 0.5f) / segs * Mathf.PI * 2, ty = 2.1f + Rnd() * 0.7f;
                var rot = new Vector3(0, -a * Deg, 0);
                Box(new Vector3(0.95f, ty, sw - 0.07f), hueS[_rng.Next(0, hueS.Length)], g, P(R - 0.42f, a, 0.24f - ty / 2), rot, true);
                Box(new Vector3(1.15f, 0.22f, sw + 0.01f), capS, g, P(R - 0.45f, a, 0.35f), rot, true);
                // A glowing strip goes on the outer face of every third block (T%3==1).
                if (T % 3 == 1) Box(new Vector3(0.06f, 0.16f, sw * 0.5f), muralS, g, P(R + 0.07f, a, -1.25f), rot, false);
                // плющ свисает с обода наружу
                if (Rnd() < 0.45f)
                {
                    float len = 0.7f + Rnd() * 1.6f;
                    float off = (Rnd() - 0.5f) * sw * 0.6f;
                    // side is the tangent to the rim at angle a, so off shifts the ivy along the
                    // wall rather than outward.
                    var side = new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a));
                    var top = P(R + 0.2f, a, 0.42f) + side * off;
                    Ball(0.34f, ivyL, g, top + new Vector3(0, 0.05f, 0), true);
                    for (int z = 0; z < 2; z++)
                    {
                        var sideOff = side * ((z - 0.5f) * 0.45f);
                        // Each of the two strands hangs 0.45 apart and steps down 0.17 at a time
                        // until it reaches 60–100% of len, swaying by a sine of depth and segment
                        // index.
                        for (float end = len * (0.6f + 0.4f * Rnd()), dy = 0.2f; dy < end; dy += 0.17f)
                        {
                            var at = top + sideOff + new Vector3(0, -dy, 0) + side * (Mathf.Sin(dy * 4 + T + z) * 0.1f) + P(Rnd() * 0.06f, a, 0);
                            Ball(0.11f + Rnd() * 0.08f, Rnd() > 0.45f ? ivyD : ivyL, g, at, false);
                            if (Rnd() < 0.3f) Ball(0.1f, Rnd() > 0.25f ? bloomP : bloomW, g, at + P(0.13f, a, 0), false);
                        }
                    }
                }
            }

            // скала под островом и водопады с края
            Mk(CityGeo.RockyCone(R - 0.2f, R * 0.85f, 26, 11 + j), RockMat(), g, new Vector3(0, -1.9f, 0), null, null, true);
            Mk(CityGeo.RockyCone(R * 0.55f, R * 0.5f, 14, 23 + j), Mat(RockDark, 0), g,
                new Vector3(R * 0.2f, -1.9f - R * 0.55f, -R * 0.1f), null, null, true);
            for (int k = 0; k < 3; k++)
            {
                // The three waterfalls sit about 2.2 rad apart, and the island index shifts their
                // start so neighbouring islands differ.
                float fa = k * 2.2f + 0.6f + j;
                Rnd();
                Mk(CityGeo.Card(2.6f, 16f), FallMat(), parent: g,
                   pos: new Vector3(Mathf.Cos(fa) * (R + 0.6f), -7.8f, Mathf.Sin(fa) * (R + 0.6f)),
                   euler: new Vector3(0, (Mathf.PI / 2 - fa) * Deg, 0));
            }

            // площадь в центре с кольцом воды
            Mk(CityGeo.Cyl(8f, 8.2f, 0.2f, 64, false, false), Mat(H(0xE8D6C4), 0.1f), parent: g, pos: new Vector3(0, 0.1f, 0));
            Mk(CityGeo.Disc(8f, 64, tile: 3f), PaveMat(), parent: g, pos: new Vector3(0, 0.205f, 0));
            // Shore gives this water ring its own inner and outer radii, 5.2 and 6.6, through a
            // property block.
            Shore(Mk(CityGeo.Ring(5.2f, 6.6f, 64, 3), WaterMat(), parent: g, pos: new Vector3(0, 0.23f, 0)), 5.2f, 6.6f);
            Mk(CityGeo.Torus(6.6f, 0.18f, 64, 6), Mat(Curb, 0.1f), parent: g, pos: new Vector3(0, 0.24f, 0));
            Lawn(9.6f, PathR(1) - 1.7f);

            // фонари вдоль колец дорог
            for (int r = 1; r <= L.rings; r++)
            {
                float pr = PathR(r);
                // Outer rings get more lamps: 10 + 8r, so ring 2 has 26, spaced evenly at 2.1
                // outside the path radius.
                int n = 10 + r * 8;
                for (int i = 0; i < n; i++)
                {
                    float ang = i / (float)n * Mathf.PI * 2 + 0.13f;
                    var m = Place("streetlight", 0.7f, Mathf.Cos(ang) * (pr + 2.1f), Mathf.Sin(ang) * (pr + 2.1f), -ang, g);
                    Ball(0.16f, Glow(Bulb, 2.2f), g, new Vector3(Mathf.Cos(ang) * (pr + 2.1f), Top(m) - 0.15f, Mathf.Sin(ang) * (pr + 2.1f)), false);
                }
            }

            // дорожки к домам этого острова и к мостам
            var spokes = new List<float>(L.spokes);
            for (int i = 0; i < _offices.Count; i++)
            {
                var s = SlotOf(i);
                if (s.j != j) continue;
                // A first-ring path starts at the plaza edge (7.5). Deeper rings start from the
                // previous ring's path radius, and every path stops 4 short of the slot.
                Spoke(s.ang, s.ring == 1 ? 7.5f : PathR(s.ring - 1), s.r - 4f);
                spokes.Add(s.ang);
            }
            // Bridge paths run from just outside the outermost ring to the rim.
            foreach (float a in L.spokes) Spoke(a, PathR(L.rings) + 1.4f, R - 0.2f);

            for (int t = 0; t < 4; t++)
            {
                float a = t * Mathf.PI / 2 + Mathf.PI / 4 + 0.35f;
                Place("bench", 1.6f, Mathf.Cos(a) * 7f, Mathf.Sin(a) * 7f, -a + Mathf.PI / 2, g);
            }

            if (j > 0)
            {
                Plant("nature/Blossom_4", 7.5f, 0, 0, Rnd() * 6, g);
                NavBlock(g, Vector3.zero, new Vector3(1.6f, 4.0f, 1.6f));
            }

            // кусты по краю, кроме мостов
            for (float a = 0; a < Mathf.PI * 2; a += 4.5f / R)
            {
                if (L.spokes.Any(b => Mathf.Abs(Mathf.DeltaAngle(b * Deg, a * Deg)) < 7)) continue;
                var p = P(R - 1.55f, a, 0);
                Plant(Rnd() > 0.35f ? "nature/Bush_Common_Flowers" : "nature/Bush_Common", 1f + Rnd() * 0.3f, p.x, p.z, Rnd() * 6, g);
                NavBlock(g, new Vector3(p.x, 1f, p.z), new Vector3(1.1f, 2f, 1.1f));
            }

            // пруд на главном острове — в первом секторе, свободном от дорожек
            if (j == 0)
            {
                // Candidate angles in degrees are tried in this order. The first with no path or
                // bridge within 22° gets the pond, and if all are taken the main island has none.
                var cand = new[] { 75f, 135f, 195f, 255f, 315f, 15f };
                for (int k = 0; k < cand.Length; k++)
                {
                    float d = cand[k];
                    if (!spokes.Any(b => Mathf.Abs(Mathf.DeltaAngle(b * Deg, d)) < 22f))
                    {
                        Pond(g, P(19.5f, d * Mathf.Deg2Rad, 0), 3.4f, d + 90);
                        break;
                    }
                }
            }

            // The walkable surface is a disc 0.7 inside the rim, positioned with the island's
            // layout coordinates rather than its root transform.
            _nav.Add(new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.Mesh,
                sourceObject = CityGeo.Disc(R - 0.7f, 72, tile: 0),
                transform = Matrix4x4.TRS(new Vector3(L.x, 0.12f, L.z),
                    Quaternion.identity, Vector3.one),
                area = 0
            });
        }

        /// <summary>
        /// Converts polar to local coordinates, with a in radians measured from +x toward +z.
        /// </summary>
        static Vector3 P(float r, float a, float y) =>
            new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));

        // пруд: вода в каменном кольце, кувшинки и мостик
        void Pond(Transform g, Vector3 c, float r, float degYaw)
        {
            // Height of the pond bridge deck along its length, u from 0 to 1: 0.28 at both ends
            // rising to 1.13 in the middle.
            float Yat(float u) => 0.28f + Mathf.Sin(u * Mathf.PI) * 0.85f;
            // The pond's radius plus a 1.6 margin is recorded so later placement can keep clear of
            // it.
            _keepOut.Add((g, c, r + 1.6f));
            Shore(Mk(CityGeo.Disc(r, 48, tile: 3), WaterMat(), pos: c + new Vector3(0, 0.17f, 0), parent: g), 0, r);
            Mk(CityGeo.Torus(r, 0.24f, 48, 6), Mat(H(0xD2C6B8), 0.06f),
                g, c + new Vector3(0, 0.16f, 0), null, null, true);
            for (int t = 0; t < 11; t++)
            {
                float a = t / 11f * Mathf.PI * 2 + Rnd() * 0.3f, rr = r + 0.15f;
                var p = c + P(rr, a, 0);
                // Around the rim, every third point gets a rock, the next a flower group, and the
                // third stays empty.
                if (t % 3 == 0) Plant(Rnd() > 0.5f ? "nature/Rock_Medium_1" : "nature/Rock_Medium_2",
                    0.6f + Rnd() * 0.5f, p.x, p.z, Rnd() * 6, g);
                else if (t % 3 == 1) Plant("nature/Flower_3_Group", 0.5f, p.x, p.z, a, g);
            }
            var lily = Mat(H(0x4C9A3A), 0.25f);
            var pet = Mat(H(0xF6A6C8), 0.35f);
            var petA = Glow(H(0xFFD35A), 1.2f);
            for (int t = 0; t < 8; t++)
            {
                // Lilies stay between 0.8 and r-0.5 from the centre, inside the stone ring.
                float a = Rnd() * Mathf.PI * 2, rr = 0.8f + Rnd() * (r - 1.3f);
                var p = c + P(rr, a, 0.2f);
                Mk(CityGeo.Cyl(0.36f, 0.36f, 0.03f, 10, false, false), lily, parent: g, pos: p);
                if (t % 2 == 0)
                {
                    // Five petals 1.256 rad apart (about a fifth of a turn) ring every other lily,
                    // with a glowing centre.
                    for (int k = 0; k < 5; k++) Ball(0.11f, pet, g, p + P(0.09f, k * 1.256f, 0.08f), false);
                    Ball(0.06f, petA, g, p + new Vector3(0, 0.13f, 0), false);
                }
            }
            var pondG = G(g, "PondBridge");
            pondG.transform.localPosition = c;
            pondG.transform.localRotation = Quaternion.Euler(0, degYaw, 0);
            var plankP = Mat(Wood, 0.08f);
            var railP = Mat(Wood2, 0.08f);
            // span is the pond diameter plus 1.8. sag is the slope factor of Yat over that span,
            // so each plank tilts by the deck's local slope. For r=3.4: span 8.6, sag≈0.31, end
            // planks tilt about 17°.
            float span = r * 2 + 0.6f * 3, sag = 0.85f * Mathf.PI / span;
            for (int i = 0; i < 14; i++)
            {
                float u2 = (i + 0.5f) / 14f;
                float x = -span / 2 + u2 * span;
                float rot = Mathf.Atan(sag * Mathf.Cos(u2 * Mathf.PI)) * Deg;
                // Each plank is 0.03 wider than its share of the span, so neighbours overlap
                // instead of leaving cracks.
                Box(new Vector3(span / 14f + 0.03f, 0.1f, 1.5f), plankP, pondG.transform,
                    new Vector3(x, Yat(u2), 0), new Vector3(0, 0, rot));
            }
            foreach (float side in new[] { -0.72f, 0.72f })
            {
                for (int i = 0; i <= 14; i += 2)
                {
                    // Posts stand at every second of the 15 stations (8 per side), rising 0.62
                    // above the deck.
                    float u3 = i / 14f, x = -span / 2 + u3 * span;
                    Box(new Vector3(0.09f, 0.62f, 0.09f), railP, pondG.transform, new Vector3(x, Yat(u3) + 0.31f, side));
                    // The last post has no following rail.
                    if (i + 2 > 14) continue;
                    float u4 = (i + 2) / 14f, x4 = -span / 2 + u4 * span;
                    Vector3 pA = new Vector3(x, Yat(u3) + 0.62f, side), pB = new Vector3(x4, Yat(u4) + 0.62f, side);
                    Box(new Vector3((pB - pA).magnitude, 0.07f, 0.07f), railP, pondG.transform,
                        (pA + pB) / 2, new Vector3(0, 0, Mathf.Atan2(pB.y - pA.y, pB.x - pA.x) * Deg));
                }
            }
            // в пруд не заходят
            NavBlock(g, c, new Vector3(r * 2 + 0.6f, 2f, r * 2 + 0.6f));
        }
        /// <summary>
        /// Beds are only compared with earlier beds on the same island root.
        /// </summary>
        void Bed(Transform g, float x, float z, float r, int k)
        {
            // клумба не сливается с соседней: ужимается к свободному зазору, а вплотную — исчезает
            foreach (var (og, ox, oz, oR) in _beds)
            {
                if (og != g) continue;
                float dd = Vector2.Distance(new Vector2(x, z), new Vector2(ox, oz));
                // A centre inside a neighbour (within 0.2 of its edge) means no bed at all.
                // Otherwise the radius shrinks to leave a 0.35 gap. For example, a neighbour of
                // radius 2 at distance 3.5 caps r at 1.15.
                if (dd < oR + 0.2f) return;
                r = Mathf.Min(r, dd - oR - 0.35f);
            }
            // A bed squeezed under 1.1 is dropped, so it never overlaps its neighbour.
            if (r < 1.1f) return;
            _beds.Add((g, x, z, r));
            // k%7 gives beds up to seven slightly different heights between 0.12 and 0.144.
            float bgY = 0.12f + (k % 7) * 0.004f;
            Mk(CityGeo.Disc(r, 32, tile: 3), GrassMat(), pos: new Vector3(x, bgY, z), parent: g);
            Mk(CityGeo.Torus(r, 0.14f, 32, 6), Mat(H(0xE3D3C2), 0.08f),
                pos: new Vector3(x, 0.10f, z), parent: g);
        }

        static Texture2D CityTex(ref Texture2D t, string name)
        {
            // Loads once into the caller's static field. A missing resource leaves it null, and
            // the warning repeats on every later call.
            if (t == null) t = Resources.Load<Texture2D>("City/tex/" + name);
            if (t == null) Debug.LogWarning("Город: нет текстуры " + name);
            return t;
        }
        static Texture2D PaveTex() => CityTex(ref _pave, "pave_albedo");

        static Texture2D GrassTex() => CityTex(ref _grass, "grass_albedo");
        // общий материал по текстуре: все тротуары и поля города делят один
        static Material TexMat(string key, Texture2D tex, float smooth, float emis = 0, Texture2D bump = null)
        {
            // The key alone selects the cached material, so a later call with the same key but
            // different texture or settings gets the first one. A destroyed material compares
            // equal to null and is rebuilt.
            if (Mats.TryGetValue(key, out var m) && m != null) return m;
            // Emission takes priority over a normal map when choosing the base material to copy.
            m = new Material(emis > 0 ? Base(ref _glow, "Glow") : bump != null ? Base(ref _bump, "LitBump") : Base(ref _lit, "Lit"));
            m.SetTexture("_BaseMap", tex); m.SetColor("_BaseColor", Color.white);
            if (bump != null) { m.SetTexture("_BumpMap", bump); m.SetFloat("_BumpScale", 1f); m.EnableKeyword("_NORMALMAP"); }
            m.SetFloat("_Smoothness", smooth); m.SetFloat("_Metallic", 0);
            if (emis > 0) { m.SetTexture("_EmissionMap", tex); m.SetColor("_EmissionColor", Color.white * emis); }
            return Mats[key] = m;
        }

        static Material PaveMat() => TexMat("pave", PaveTex(), 0.12f, bump: CityTex(ref _paveN, "pave_normal"));
        static Material GrassMat() => TexMat("grass", GrassTex(), 0.04f, bump: CityTex(ref _grassN, "grass_normal"));
        static Material RockMat() => TexMat("rock", CityTex(ref _rock, "rock_albedo"), 0.05f, bump: CityTex(ref _rockN, "rock_normal"));

        static Material WaterMat() => Base(ref _waterM, "Water");
        static Material FallMat() => Base(ref _fallM, "Fall");

        static void RestyleWater(GameObject model)
        {
            // At most one waterfall material copy is made per call and shared by every matching
            // slot in the model.
            Material fall = null;
            foreach (var mr in model.GetComponentsInChildren<MeshRenderer>())
            {
                var m = mr.sharedMaterials;
                bool dirty = false;
                for (int i = 0; i < m.Length; i++)
                {
                    if (m[i] == null) continue;
                    if (m[i].name.StartsWith("Waterfall"))
                    {
                        if (fall == null) { fall = new Material(FallMat()); fall.SetFloat("_EdgeFade", 0); fall.SetFloat("_Ends", 0); fall.SetFloat("_Len", 2); fall.SetFloat("_Speed", 1.2f); }
                        m[i] = fall;
                        dirty = true;
                    }
                    else if (m[i].name.StartsWith("Pool")) { m[i] = WaterMat(); dirty = true; }
                }
                // sharedMaterials returns an array, so edits only take effect when it is assigned
                // back. Untouched renderers are left alone.
                if (!dirty) continue;
                mr.sharedMaterials = m;
                // These are the same two values Shore sets, with an outer value of 1000 so the
                // whole surface counts as inside.
                var pb = new MaterialPropertyBlock(); pb.SetFloat("_Inner", 0); pb.SetFloat("_Outer", 1000f);
                mr.SetPropertyBlock(pb);
            }
        }

        static void Shore(GameObject water, float inner, float outer)
        {
            // A property block sets the radii per renderer while the water material itself stays
            // shared. It replaces any block already on the renderer.
            var pb = new MaterialPropertyBlock(); pb.SetFloat("_Inner", inner); pb.SetFloat("_Outer", outer);
            water.GetComponent<MeshRenderer>().SetPropertyBlock(pb);
        }
    }
}
