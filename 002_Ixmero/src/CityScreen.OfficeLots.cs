/*
 * Builds the 3D city: bridges between the districts in _layout, floating islets and clouds around
 * the view centre, the HQ castle, and one lot per office with its building, decorations, walkers
 * and label. Every method parents geometry under _content (or a child of it) and registers
 * per-frame motion as closures in _anim, which receive a time value t and a delta. Each closure
 * stores the animated part's starting pose and sets the part to that pose plus an offset computed
 * from t, so the motion never drifts. Walkable and blocked space is recorded through _nav and
 * NavBlock. Tap colliders go into _pick, mapped to the office index, or to -1 for the HQ. OfficeAt
 * picks either a themed building (Bank through Workshop), which animates named child parts when
 * the prefab has them, or a generic prefab with an added roof and facade.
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
        // ----- bridges between districts ----------------------------------------
        void Bridges()
        {
            // Entry 0 is skipped; every later layout entry gets one bridge back to the entry named
            // by its parent index.
            for (int i = 1; i < _layout.Count; i++)
            {
                var to = _layout[i];
                var from = _layout[to.parent];
                var dir = new Vector3(to.x - from.x, 0f, to.z - from.z).normalized;
                // Both ends are pulled inside each district by R - 1, so the span overlaps each
                // edge by one unit. For example, from at (0,0) with R 10 and to at (30,0) with R 8
                // give start (9,0,0), end (23,0,0) and len 14.
                var start = new Vector3(from.x, 0f, from.z) + dir * (from.R - 1f);
                var end = new Vector3(to.x, 0f, to.z) - dir * (to.R - 1f);
                float len = Vector3.Distance(start, end);
                var span = G(_content, "Bridge");
                span.localPosition = (start + end) / 2f;
                // Unity's positive Y rotation turns +x toward -z, so the Atan2 angle is negated to
                // make the span's local x axis lie along dir.
                span.localRotation = Quaternion.Euler(0f, -Mathf.Atan2(dir.z, dir.x) * Deg, 0f);
                Box(new Vector3(len, 0.3f, 3.2f), Mat(Wood, 0.05f, 0f), span, new Vector3(0f, -0.05f, 0f), null, true); // deck
                Box(new Vector3(len, 0.6f, 1.4f), Mat(Wood2, 0.05f, 0f), span, new Vector3(0f, -0.5f, 0f), null, true); // beam
                // Seams run every 0.8 from 0.4 past the near end, and stop before the far end.
                for (float x = -len / 2f + 0.4f; x < len / 2f; x += 0.8f)
                    Box(new Vector3(0.05f, 0.02f, 3.2f), Mat(Wood2, 0.05f, 0f), span, new Vector3(x, 0.11f, 0f), null, false); // plank seams
                foreach (float z in new[] { -1.5f, 1.5f })
                {
                    Box(new Vector3(len, 0.12f, 0.12f), Mat(Wood2, 0.05f, 0f), span, new Vector3(0f, 0.95f, z), null, true); // rail
                    int n = 0;
                    // Posts stand every 3 units from 0.3 in, and n counts them so that posts 0, 4,
                    // 8… carry a bulb. With len 14, posts sit at -6.7, -3.7, -0.7, 2.3 and 5.3,
                    // and the first and fifth are lit.
                    for (float x = -len / 2f + 0.3f; x <= len / 2f; x += 3f, n++)
                    {
                        Box(new Vector3(0.16f, 1f, 0.16f), Mat(Wood2, 0.05f, 0f), span, new Vector3(x, 0.5f, z), null, true); // post
                        if (n % 4 == 0) Ball(0.15f, Glow(Bulb, 2.2f), span, new Vector3(x, 1.15f, z), false);
                    }
                }
                // The walkable box reaches one unit past each end so it joins the district
                // surfaces. It is 2.6 wide against the 3.2 deck, which keeps agents off the rails.
                // Area 0 is Unity's default walkable area.
                _nav.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    size = new Vector3(len + 2f, 0.3f, 2.6f),
                    transform = Matrix4x4.TRS(span.localPosition + Vector3.up * -0.03f, span.localRotation, Vector3.one),
                    area = 0
                });
                // Each bridge gets one mail agent, parented to _content, whose walker runs between
                // the two bridge ends raised by 0.1.
                var rig = Agent("mail", "work", "letter");
                rig.root.SetParent(_content, false);
                _walkers.Add(new Walker
                {
                    r = rig.root, an = rig.an,
                    a = start + Vector3.up * 0.1f,
                    b = end + Vector3.up * 0.1f,
                    t = Rnd(), dir = 1f, speed = 1.9f
                });
            }
        }

        // ----- floating islets and drifting clouds -------------------------------
        void SkyBits()
        {
            float vr = _viewR;
            // Six islets sit in a ring between 1.5 and 2.1 view radii from _viewC.
            for (int k = 0; k < 6; k++)
            {
                float ang = Rnd() * Mathf.PI * 2f;
                float dist = vr * (1.5f + Rnd() * 0.6f);
                float rad = 2f + Rnd() * 2.5f;
                var islet = G(_content, "Islet");
                // Islets sit below ground level, 6 to 20 down.
                islet.localPosition = new Vector3(_viewC.x + Mathf.Cos(ang) * dist, -6f - Rnd() * 14f, _viewC.z + Mathf.Sin(ang) * dist);
                Mk(CityGeo.Cyl(rad, rad, 0.6f, 9, false, false), Mat(H(0x69BD4Cu), 0.05f, 0f), islet, Vector3.zero, null, null, true);
                // The rock cone hangs 0.3 below the grass disc and is 1.6 times as deep as it is
                // wide.
                Mk(CityGeo.RockyCone(rad, rad * 1.6f, 9, 40 + k), RockMat(), islet, new Vector3(0f, -0.3f, 0f), null, null, true);
                // Next(0, 5) excludes 5, so only the first five Trees entries can be chosen.
                Plant(Trees[_rng.Next(0, 5)], rad * 1.6f, 0f, 0f, Rnd() * 6f, islet);
                // y0 and the random phase are captured once, so each islet bobs ±0.6 around its
                // own start height, out of step with the others.
                float y0 = islet.localPosition.y;
                float ph = Rnd() * 6f;
                _anim.Add((t, dt) =>
                {
                    var p = islet.localPosition;
                    p.y = y0 + Mathf.Sin(t * 0.5f + ph) * 0.6f;
                    islet.localPosition = p;
                });
            }
            var puff = Mat(Color.white, 0f, 0f);
            // Sixteen clouds sit 0.8 to 2.2 view radii out, below ground: 0.45 view radii down,
            // plus up to 18 more.
            for (int k = 0; k < 16; k++)
            {
                float ang = Rnd() * Mathf.PI * 2f;
                float dist = vr * (0.8f + Rnd() * 1.4f);
                var cloud = G(_content, "Cloud");
                cloud.localPosition = new Vector3(_viewC.x + Mathf.Cos(ang) * dist, -vr * 0.45f - Rnd() * 18f, _viewC.z + Mathf.Sin(ang) * dist);
                // Five flattened puffs are spread along x at -6, -3, 0, 3 and 6, each jittered by
                // up to 1.
                for (int m = 0; m < 5; m++)
                {
                    float s = 2.5f + Rnd() * 3.5f;
                    Mk(CityGeo.Sphere, puff, cloud, new Vector3(m * 3 - 6 + Rnd(), Rnd() * 1.5f, Rnd() * 3f), new Vector3(2f * s, 1.2f * s, 2f * s), null, false);
                }
                float sp = 0.01f + Rnd() * 0.02f;
                float y = cloud.localPosition.y;
                // Each frame the cloud is placed on a circle of fixed radius and height around the
                // current _viewC, turning 0.01 to 0.03 radians per unit of t. A moved view centre
                // therefore carries the clouds along, while islets keep their x and z.
                _anim.Add((t, dt) =>
                {
                    float w = ang + t * sp;
                    cloud.localPosition = new Vector3(_viewC.x + Mathf.Cos(w) * dist, y, _viewC.z + Mathf.Sin(w) * dist);
                });
            }
        }

        // ----- HQ castle ---------------------------------------------------------
        void Castle()
        {
            var root = G(_content, "Castle");
            // The 45° turn also sets the door direction, read back from root.localRotation further
            // down.
            root.localRotation = Quaternion.Euler(0f, 45f, 0f);
            var tower = Place("buildings/hq-tower", 10.4f, 0f, 0f, 0f, root, 1f);
            // The height is measured once and used for the tap collider and the label point.
            float height = Measure(tower).size.y;
            RestyleWater(tower);
            Box(new Vector3(1.8f, 0.2f, 3f), Mat(Stone, 0.1f, 0f), root, new Vector3(0f, 0.1f, 6.4f), null, false); // front step
            var halo = Find(tower.transform, "Halo");
            if (halo != null)
            {
                var hp = halo.localPosition;
                var hr = halo.localRotation;
                _anim.Add((t, dt) =>
                {
                    // Unity's == reports a destroyed object as null, so the closure stops touching
                    // a halo that has been removed.
                    if (halo == null) return;
                    halo.localPosition = hp + Vector3.up * Mathf.Sin(t * 1.2f) * 0.25f;
                    halo.localRotation = hr * Quaternion.Euler(0f, t * 20f, 0f);
                });
            }
            foreach (var key in new[] { "Holo1", "Holo2", "Holo3" })
            {
                var h = Find(tower.transform, key);
                if (h == null) continue;
                var r0 = h.localRotation;
                // Holo1 spins at +40° per unit of t, Holo2 and Holo3 at -30°.
                float sp = key == "Holo1" ? 40f : -30f;
                _anim.Add((t, dt) => { if (h != null) h.localRotation = r0 * Quaternion.Euler(0f, t * sp, 0f); });
            }
            var tap = root.gameObject.AddComponent<BoxCollider>();
            tap.center = new Vector3(0f, height / 2f, 0f);
            tap.size = new Vector3(9f, height, 9f);
            // -1 marks the HQ in _pick, apart from office indices, which start at 0.
            _pick[tap] = -1;
            // Two 10.2 squares, one turned 45°, block an eight-pointed footprint around the tower.
            NavBlock(root, Vector3.zero, new Vector3(10.2f, 6f, 10.2f), 0f);
            NavBlock(root, Vector3.zero, new Vector3(10.2f, 6f, 10.2f), 45f);
            // Twenty blocks sit 18° apart on a 5.9 radius. Only n = 5 (90°) lies within 12° of
            // 90°, so exactly one gap is left open, on the root's local +z side.
            for (int n = 0; n < 20; n++)
            {
                float a = n / 20f * Mathf.PI * 2f;
                if (Mathf.Abs(Mathf.DeltaAngle(a * Deg, 90f)) < 12f) continue;
                var p = new Vector3(Mathf.Cos(a) * 5.9f, 0f, Mathf.Sin(a) * 5.9f);
                // Rotating by -a turns each block's local x outward, so 1.6 is its radial depth
                // and 1.95 its width along the ring.
                NavBlock(root, p, new Vector3(1.6f, 2f, 1.95f), -a * Deg);
            }
            var fwd = root.localRotation * Vector3.forward;
            // The door point lies 7.4 along the rotated forward, outside the 5.9 ring and through
            // its gap.
            _hq.door = fwd * 7.4f;
            _hq.top = new Vector3(0f, height + 1.6f, 0f);
            AddLabel(_hq, _hq.top, -1);
        }

        // ----- geometry & nav on every office ---------------------------------
        void OfficeAt(Office o, int i)
        {
            // sz indexes the width table 0 to 4. Size 4 lots get a fixed 13.5 plinth, and the
            // others get baseW + 2.6, e.g. sz 1 gives 7.6.
            var slot = SlotOf(i);
            Color col = KindColor[o.kind];
            // Hashing the name, or the id when the name is null, keeps the prefab choice for an
            // office the same between rebuilds.
            int h = Hash(o.name ?? o.id);
            int sz = SizeOf(o.agents);
            float baseW = new[] { 3.8f, 5f, 5.8f, 6.2f, 5f }[sz];
            float side = sz == 4 ? 13.5f : baseW + 2.6f;
            var origin = G(_content, "Lot " + o.id);
            origin.localPosition = new Vector3(slot.x, 0, slot.z);
            // With yaw -ang - π/2, the lot's local +z maps to (-cos ang, 0, -sin ang), the
            // opposite of dir computed below. The door side at +z therefore faces back toward the
            // hub.
            origin.localRotation = Quaternion.Euler(0f, (-slot.ang - Mathf.PI / 2) * Deg, 0f);
            Box(new Vector3(side, 0.18f, side), Mat(Stone, 0.1f, 0f), origin, new Vector3(0, 0.09f, 0), null, false); // plinth
            // The ring is 0.5 wider than the plinth and sits lower, so only a glowing rim in the
            // kind colour shows.
            Box(new Vector3(side + 0.5f, 0.12f, side + 0.5f), Glow(col, 0.9f), origin, new Vector3(0, 0.06f, 0), null, false); // status ring
            var rise = G(origin, "Rise");
            bool plot = false;
            Bounds local; float roofY; Vector3 roofC;
            if (sz == 4)
            {
                var shells = new List<GameObject>();
                var spots = new[] { (-3f, -2.5f), (3f, -2.5f), (0f, 2.7f) };
                for (int j = 0; j < 3; j++)
                    shells.Add(Place(Tall[(h + j) % 4], baseW, spots[j].Item1, spots[j].Item2, 0f, rise, 1.8f - j * 0.25f));
                var top = shells.OrderByDescending(b => Measure(b).max.y).First();
                local = LocalBounds(top, origin);
            }
            else
            {
                GameObject main;
                // Themed buildings exist only for these kinds at small sizes (media up to size 3).
                // plot then skips the generic roof and facade.
                if (o.kind == "finance" && sz <= 2) { main = Bank(baseW, sz, rise); plot = true; }
                else if (o.kind == "search" && sz <= 2) { main = Observatory(baseW, sz, rise); plot = true; }
                else if (o.kind == "health" && sz <= 2) { main = Hospital(baseW, sz, rise); plot = true; }
                else if (o.kind == "mail" && sz <= 2) { main = PostOffice(baseW, sz, rise); plot = true; }
                else if (o.kind == "code" && sz <= 2) { main = DataCenter(baseW, sz, rise); plot = true; }
                else if (o.kind == "media" && sz <= 3) { main = TvStudio(baseW, sz, rise); plot = true; }
                else if (o.kind == "calendar" && sz <= 2) { main = ClockTower(baseW, sz, rise); plot = true; }
                else if (o.kind == "memory" && sz <= 2) { main = Library(baseW, sz, rise); plot = true; }
                else if (o.kind == "workshop" && sz <= 2) { main = Workshop(baseW, sz, rise); plot = true; }
                else
                {
                    // Generic lots use Low for sizes 0–1, Mid for 2 and Tall for 3.
                    string[] pool = sz <= 1 ? Low : sz == 2 ? Mid : Tall;
                    main = Place(pool[h % pool.Length], baseW, 0f, 0f, 0f, rise, sz == 3 ? 1.5f : 1f);
                }
                local = LocalBounds(main, origin);
            }
            // rise is lifted onto the 0.18-thick plinth after the bounds were measured, so the
            // bounds centre is shifted by the same amount.
            rise.localPosition = new Vector3(0f, 0.18f, 0f);
            local.center += new Vector3(0f, 0.18f, 0f);
            roofY = local.max.y;
            roofC = new Vector3(local.center.x, roofY, local.center.z);
            // The roof is placed in rise's space, so the 0.18 lift already applied to rise is
            // taken back out of roofC. Its width is capped at 4.4.
            if (!plot) Roof(o.kind, Mathf.Min(baseW, 4.4f), col, rise).localPosition = roofC - new Vector3(0, 0.18f, 0);
            if (sz < 4 && !plot) Facade(o.kind, local, rise, col);
            if (i == _justBuilt) BuildUp(rise, origin, side);
            // Corners go (-,+), (+,+), (-,-), (+,-). The first is skipped below size 4, leaving
            // three bushes, and about 60% of the bushes have flowers.
            for (int k = 0; k < 4; k++)
            {
                float ox = (k % 2 == 1 ? 1 : -1) * (side / 2f - 0.6f), oz = (k < 2 ? 1 : -1) * (side / 2f - 0.6f);
                if (k == 0 && sz < 4) continue;
                Plant(Rnd() > 0.4f ? "nature/Bush_Common_Flowers" : "nature/Bush_Common", 0.9f + Rnd() * 0.3f, ox, oz, Rnd() * 6, origin);
            }
            if (o.wait > 0) // amber beacon shaft, pulsing
            {
                var beamMat = Fade(H(0xFF8A2Au), 0.55f, null);
                // The 16-tall shaft is centred 11 above the roof, so it spans from 3 to 19 above
                // it.
                Mk(CityGeo.Cyl(0.35f, 0.35f, 16f, 12, true, true), beamMat, origin, new Vector3(roofC.x, roofY + 11f, roofC.z), null, null, false);
                _anim.Add((t, dt) =>
                {
                    // Alpha pulses between 0.15 and 0.55 on the shaft's own material.
                    beamMat.SetColor("_BaseColor", new Color(1, 0.54f, 0.16f, 0.35f + Mathf.Sin(t * 4f) * 0.2f));
                });
            }
            var tap = origin.gameObject.AddComponent<BoxCollider>(); // tap box
            tap.center = new Vector3(0, roofY / 2f, 0);
            // The box covers the plinth up to the roof, and is at least 2 tall for low buildings.
            tap.size = new Vector3(side, Mathf.Max(roofY, 2f), side);
            _pick[tap] = i;
            // The block pads the building bounds by 0.1 on each side and is 4 tall from the
            // ground.
            NavBlock(origin, new Vector3(local.center.x, 2f, local.center.z), new Vector3(local.size.x + 0.2f, 4f, local.size.z + 0.2f), 0f);
            var door = new Vector3(0, 0, side / 2f + 1.1f);
            // Idle staff are the agents neither working nor waiting, at most 2. A negative count
            // places none.
            int staff = Mathf.Min(o.agents - o.work - o.wait, 2);
            for (int k = 0; k < staff; k++)
            {
                var rig = Agent(o.kind, "idle", null);
                rig.root.SetParent(origin, false);
                // Two idlers stand at x -2.15 and -0.85, left of the door line.
                rig.root.localPosition = new Vector3(door.x + (k - 0.5f) * 1.3f - 1.5f, 0f, door.z);
                _idlers.Add(new Idler { r = rig.root, an = rig.an, ph = Rnd() * 6f });
            }
            if (o.wait > 0)
            {
                var rig = Agent(o.kind, "wait", null);
                rig.root.SetParent(origin, false);
                rig.root.localPosition = new Vector3(door.x + 1.8f, 0f, door.z);
                _idlers.Add(new Idler { r = rig.root, an = rig.an, ph = Rnd() * 6, wait = true });
            }
            var dir = new Vector3(Mathf.Cos(slot.ang), 0, Mathf.Sin(slot.ang));
            // Working agents are capped at 3, or 7 on size-4 lots. They are parented to _content
            // because their route runs outside the lot.
            int work = Mathf.Min(o.work, sz == 4 ? 7 : 3);
            for (int k = 0; k < work; k++)
            {
                var rig = Agent(o.kind, "work", o.kind == "mail" || Rnd() > 0.5f ? "letter" : "box");
                rig.root.SetParent(_content, false);
                // A random sideways lane offset of up to ±0.75 keeps the walkers from sharing one
                // line.
                var lane = new Vector3(-dir.z, 0, dir.x) * ((Rnd() - 0.5f) * 1.5f);
                var hq = new Vector3(slot.cx, 0, slot.cz);
                _walkers.Add(new Walker
                {
                    r = rig.root,
                    an = rig.an,
                    a = (dir * 7.4f) + lane + hq,
                    b = (dir * (slot.r - side / 2f - 1.2f)) + lane + hq,
                    t = Rnd(), dir = Rnd() > 0.5f ? 1 : -1,
                    speed = rig.an != null ? 1.7f + Rnd() * 0.3f : 2.2f + Rnd() * 0.8f, ph = Rnd() * 6
                });
            }
            // The door is turned into _content coordinates using the lot's position and rotation.
            o.door = origin.localPosition + origin.localRotation * door;
            // The label sits 2.4 above the roof, 3.8 for generic media lots, plus 0.4 when a
            // beacon is shown. It uses the slot centre rather than the roof centre.
            o.top = new Vector3(slot.x, roofY + ((o.kind == "media" && !plot) ? 3.8f : 2.4f) + (o.wait > 0 ? 0.4f : 0f), slot.z);
            AddLabel(o, o.top, i);
        }

        GameObject PostOffice(float W, int cls, Transform parent)
        {
            // Scale grows with the size class, e.g. W 5 at class 1 gives 5 × 1.4 = 7.
            var shell = Place("buildings/post-office", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            // the satellite dishes sway slowly
            foreach (var key in new[] { "Dish1", "Dish2" })
            {
                var d = Find(shell.transform, key);
                if (d == null) continue;
                var rest = d.localRotation;
                float ph = key == "Dish1" ? 0f : 2.1f;
                // The dishes sway ±35°, with Dish2 2.1 radians out of phase with Dish1.
                _anim.Add((t, dt) => { if (d != null) d.localRotation = rest * Quaternion.Euler(0f, Mathf.Sin(t * 0.4f + ph) * 35f, 0f); });
            }
            return shell;
        }
        GameObject DataCenter(float W, int cls, Transform parent)
        {
            // This uses 1.25 per W rather than the 1.3 the other themed shells use.
            var shell = Place("buildings/data-center", W * (1.25f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            // the fans spin at different speeds
            for (int i = 1; i <= 4; i++)
            {
                var f = Find(shell.transform, "Fan" + i);
                if (f == null) continue;
                var rest = f.localRotation;
                // Fan1 to Fan4 spin at 297, 334, 371 and 408° per unit of t.
                float sp = 260f + i * 37f;
                _anim.Add((t, dt) => { if (f != null) f.localRotation = rest * Quaternion.Euler(0f, t * sp, 0f); });
            }
            return shell;
        }
        GameObject Bank(float W, int cls, Transform parent)
        {
            return Place("buildings/bank", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
        }
        GameObject Observatory(float W, int cls, Transform parent)
        {
            var shell = Place("buildings/observatory", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            var dome = Find(shell.transform, "Dome");
            // The dome swings ±40° slowly, while the armillary turns steadily at 30° per unit of
            // t.
            if (dome != null) { var r = dome.localRotation; _anim.Add((t, dt) => { if (dome != null) dome.localRotation = r * Quaternion.Euler(0f, Mathf.Sin(t * 0.15f) * 40f, 0f); }); }
            var arm = Find(shell.transform, "Armillary");
            if (arm != null) { var r = arm.localRotation; _anim.Add((t, dt) => { if (arm != null) arm.localRotation = r * Quaternion.Euler(0f, t * 30f, 0f); }); }
            return shell;
        }
        GameObject Hospital(float W, int cls, Transform parent)
        {
            var shell = Place("buildings/hospital", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            var b = Find(shell.transform, "Beacons");
            // the emergency beacons blink
            if (b != null) _anim.Add((t, dt) => { if (b != null) b.gameObject.SetActive(Mathf.Repeat(t, 1.2f) < 0.8f); });
            return shell;
        }
        GameObject TvStudio(float W, int cls, Transform parent)
        {
            var shell = Place("buildings/tv-studio", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            foreach (var key in new[] { "Dish1", "Dish2" })
            {
                var d = Find(shell.transform, key);
                if (d == null) continue;
                var rest = d.localRotation;
                float ph = key == "Dish1" ? 0f : 1.7f;
                // The dishes sway ±30°, with Dish2 1.7 radians behind Dish1.
                _anim.Add((t, dt) => { if (d != null) d.localRotation = rest * Quaternion.Euler(0f, Mathf.Sin(t * 0.3f + ph) * 30f, 0f); });
            }
            return shell;
        }
        GameObject ClockTower(float W, int cls, Transform parent)
        {
            var shell = Place("buildings/clock-tower", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            // hands follow the real wall-clock time
            for (int i = 0; i < 4; i++)
            {
                var hr = Find(shell.transform, "Hour" + i); var mn = Find(shell.transform, "Min" + i);
                // Up to four faces are driven, and a face is skipped when either of its hands is
                // absent.
                if (hr == null || mn == null) continue;
                var rh = hr.localRotation; var rm = mn.localRotation;
                _anim.Add((t, dt) =>
                {
                    if (hr == null || mn == null) return;
                    var now = DateTime.Now;
                    // Hands turn about local z at 30° per hour and 6° per minute. At 3:30, mi = 30
                    // and hh = 3.5, giving 105° and 180°.
                    float mi = now.Minute + now.Second / 60f, hh = (now.Hour % 12) + mi / 60f;
                    hr.localRotation = rh * Quaternion.Euler(0f, 0f, hh * 30f);
                    mn.localRotation = rm * Quaternion.Euler(0f, 0f, mi * 6f);
                });
            }
            return shell;
        }
        GameObject Library(float W, int cls, Transform parent)
        {
            var shell = Place("buildings/library", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            var cr = Find(shell.transform, "Crystal");
            // The crystal bobs ±0.12 and spins at 25° per unit of t.
            if (cr != null) { var p0 = cr.localPosition; var r0 = cr.localRotation; _anim.Add((t, dt) => { if (cr == null) return; cr.localPosition = p0 + Vector3.up * Mathf.Sin(t * 1.2f) * 0.12f; cr.localRotation = r0 * Quaternion.Euler(0f, t * 25f, 0f); }); }
            var orb = Find(shell.transform, "Orbit");
            if (orb != null) { var r = orb.localRotation; _anim.Add((t, dt) => { if (orb != null) orb.localRotation = r * Quaternion.Euler(0f, -t * 40f, 0f); }); }
            return shell;
        }
        GameObject Workshop(float W, int cls, Transform parent)
        {
            var shell = Place("buildings/workshop", W * (1.3f + cls * 0.1f), 0f, 0f, 0f, parent, 1f);
            // The two gear sets turn in opposite directions about local z, at 40° and -62° per
            // unit of t.
            var wheels = new[] { ("Gears", 40f), ("Gears2", -62f) };
            for (int i = 0; i < wheels.Length; i++)
            {
                var g = Find(shell.transform, wheels[i].Item1);
                if (g == null) continue;
                var r = g.localRotation; float sp = wheels[i].Item2;
                _anim.Add((t, dt) => { if (g != null) g.localRotation = r * Quaternion.Euler(0f, 0f, t * sp); });
            }
            var arm = Find(shell.transform, "Arm");
            if (arm != null) { var r = arm.localRotation; _anim.Add((t, dt) => { if (arm != null) arm.localRotation = r * Quaternion.Euler(0f, Mathf.Sin(t * 0.9f) * 50f, 0f); }); }
            var sm = Find(shell.transform, "Smoke");
            // k runs from 0 to 1 every 4 units of t. The smoke rises 0.8 and grows from 0.7 to 1.2
            // times its size, then shrinks linearly to nothing over the last 15%. At k = 0.9, the
            // size factor is 1.15 × 0.667 ≈ 0.77.
            if (sm != null) { var p0 = sm.localPosition; var s0 = sm.localScale; _anim.Add((t, dt) => { if (sm == null) return; float k = Mathf.Repeat(t * 0.25f, 1f); sm.localPosition = p0 + Vector3.up * k * 0.8f; sm.localScale = s0 * (0.7f + 0.5f * k) * (k < 0.85f ? 1f : (1f - k) / 0.15f); }); }
            return shell;
        }
    }
}
