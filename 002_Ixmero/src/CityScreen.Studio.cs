using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Ixmero
{
    /// <summary>
    /// The agent STUDIO inside the store.
    ///
    /// The studio = the whole digital crew that exists for this store. A floor is
    /// a field of work (live room, library, video, film). Every station shows who
    /// is there and in what state; the floor's board shows what runs now and the
    /// log, newest first. A failed worker gets an Orange flag, so a stopped worker
    /// cannot be mistaken for an idle one.
    /// </summary>
    public partial class CityScreen : MonoBehaviour
    {
        static Material Glass(Color c, float alpha)
        {
            // The key is the colour's printed form plus alpha, so colours that print alike share
            // one material.
            string key = $"s{c}{alpha}";
            // A destroyed Unity material compares equal to null, so a dead cache entry is rebuilt
            // rather than returned.
            if (Mats.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Base(ref _glass, "Glass"));
            c.a = alpha;
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", 0.95f);
            return Mats[key] = m;
        }

        static Material Fade(Color c, float alpha, Texture tex = null)
        {
            // Not cached: every call makes a new material.
            var m = new Material(Base(ref _fade, "Fade"));
            c.a = alpha;
            m.SetColor("_BaseColor", c);
            if (tex != null) m.SetTexture("_BaseMap", tex);
            return m;
        }

        /// <summary>The one organisation this town shows.</summary>
        AgentClient.CityBuilding StudioB => _devOffice?.b;

        /// <summary>Server pushed a fresh picture.</summary>
        void InsideDataChanged()
        {
            // Find the same office by id in the fresh list. If it is gone, keep the old object so
            // StudioB still has data.
            if (_devOffice != null)
                _devOffice = _offices.FirstOrDefault(o => o.id == _devOffice.id) ?? _devOffice;
            if (_inKind == "studio")
            {
                // A new floor or a changed station id or state rebuilds the interior; otherwise
                // only the board text and any open card are refreshed in place.
                if (StudioSig() != _stSig) { BuildInside(); return; }
                StudioBoardText();                       // the dial
                if (_shown != null) ShowSpot(_shown);
            }
        }
        /// <summary>clamps, so a stale index cannot crash the screen</summary>
        AgentClient.CityFloor CurFloor()
        {
            var fs = StudioB?.floors ?? NoFloors;
            // The clamp keeps a stale _floor in range. With no floors, a placeholder floor with no
            // rooms stands in.
            return fs.Length > 0
                ? fs[Mathf.Clamp(_floor, 0, fs.Length - 1)]
                : new AgentClient.CityFloor { title = "Студия", rooms = new AgentClient.CityRoom[0] };
        }

        /// <summary>
        /// Only the floor index, station ids and states go into the signature, e.g.
        /// "1|host:working,editor:idle". A change of title or about alone does not rebuild the set.
        /// </summary>
        string StudioSig()
        {
            var f = CurFloor();
            return _floor + "|" + string.Join(",", (f.rooms ?? new AgentClient.CityRoom[0]).Select(
                r => r.id + ":" + r.state));
        }

        void GoFloor(int i)
        {
            if (!_inside || _inKind != "studio" || i == _floor) return;
            _floor = i;
            // The open card belongs to a station on the floor being left.
            HideCard();
            BuildInside();
            // the car takes us down/up; we step out in front of the lift on that floor
            var at = InAt + Lift + new Vector3(0, 0, 1.8f);
            // Clear the path before warping, so the agent does not walk on toward a target from
            // the old floor.
            if (_agent != null) { _agent.ResetPath(); _agent.Warp(at); }
            else _player.position = at;
            _player.rotation = Quaternion.LookRotation(Vector3.forward);
            _yaw = 0;
            _camTarget = at + Vector3.up * 1.4f;
            _doorArmed = false;
            FloorUi();
        }

        // floor numbers, visible from anywhere — you can lose a small label in the building
        void FloorUi()
        {
            bool show = _inside && _inKind == "studio";
            if (!show)
            {
                if (_floorUi != null) _floorUi.gameObject.SetActive(false);
                return;
            }
            if (_floorUi != null) Kill(_floorUi.gameObject);
            var fs = StudioB?.floors ?? NoFloors;
            var root = (RectTransform)_labelRoot.parent;
            _floorUi = new GameObject("Floors", typeof(RectTransform)).GetComponent<RectTransform>();
            _floorUi.SetParent(root, false);
            _floorUi.anchorMin = _floorUi.anchorMax = new Vector2(1f, 0.5f);
            _floorUi.pivot = new Vector2(1f, 0.5f);
            // Each button is 96 tall on a 108 pitch, so with 4 floors the column is 432 tall.
            _floorUi.sizeDelta = new Vector2(260, fs.Length * 108);
            _floorUi.anchoredPosition = new Vector2(-36, 0);
            for (int i = fs.Length - 1; i >= 0; i--)      // top floor up top, like a lift panel
            {
                // Copy the index, because a C# for-loop variable is shared by every iteration, so
                // all the listeners would see its final value of -1 and no button would work.
                int idx = i; bool cur = i == _floor;
                // Buttons run from the top down. With 4 floors, floor 3 sits at -48 and floor 0 at
                // -48 - 3*108 = -372.
                var b = ChatUI.Panel(_floorUi, "Floor" + i, new Vector2(0, 1), new Vector2(1, 1),
                    new Vector2(0, 96), new Vector2(0, -48 - (fs.Length - 1 - i) * 108),
                    cur ? new Color(0.23f, 0.55f, 0.87f, 0.92f) : new Color(0.08f, 0.1f, 0.14f, 0.55f));
                b.gameObject.AddComponent<Button>().onClick.AddListener(() => { GoFloor(idx); });
                var t = ChatUI.Text(b, "T", _font, 32, TextAnchor.MiddleLeft);
                t.supportRichText = true;
                Stretch(t.rectTransform); t.rectTransform.offsetMin = new Vector2(24, 0);
                // Only the first word of the title fits; a null title shows just the number.
                t.text = $"<b>{i + 1}</b>   {(fs[i].title ?? "").Split(' ')[0]}";
            }
        }

        // ---- inside: the agent studio ---------------------------------------
        //
        // One store = one studio. Every station is a member of the crew; the floor
        // label is its field of work. The state colour comes from the server, and
        // a worker that failed gets an Orange flag.

        void Studio()
        {
            var f = CurFloor();
            _stSig = StudioSig();
            var rooms = (f.rooms ?? new AgentClient.CityRoom[0]).ToList();
            StudioBoard(f);
            Elevator();
            var spots = new Dictionary<string, (Vector3 p, float yaw, bool desk)>();
            switch (_floor)
            {
                case 0: LiveSet(spots, rooms); break;       // the live room
                case 1: LibrarySet(spots); break;           // the library
                case 2: VideoSet(spots); break;             // video
                default: FilmSet(spots); break;             // film
            }
            // anyone unplaced by a layout goes to the visitor island
            var island = new List<(Vector3 p, float yaw)>();
            // Ten places in all: five along each side wall, each turned to face the middle.
            foreach (var x in new[] { -4.8f, -2f, 0.8f, 3.6f, 6.2f })
            { island.Add((new Vector3(-11.6f, 0, x), 90f)); island.Add((new Vector3(11.6f, 0, x), -90f)); }
            int isl = 0;
            // Packets fly from the live room's far end on floor 0 and from above the lift on the
            // others.
            var src = _floor == 0 ? new Vector3(0f, 1.6f, 8.3f) : Lift + new Vector3(0, 1.6f, 0.6f);
            for (int i = 0; i < rooms.Count; i++)
            {
                var r = rooms[i];
                Vector3 p; float yaw; bool desk = true;
                // A null id is looked up as an empty key.
                if (spots.TryGetValue(r.id ?? "", out var sp)) { p = sp.p; yaw = sp.yaw; desk = sp.desk; }
                else { if (isl >= island.Count) break; (p, yaw) = island[isl++]; }  // never two on one spot
                Station(r, p, yaw, desk, src, i);
            }
        }

        /// <summary>One member of the crew at their post: a desk, their person (or an
        /// empty chair), and a label with their state. A worker that failed gets an Orange
        /// flag, so idle and failed are never confused. The text, the colour and the
        /// details come from the server.</summary>
        void Station(AgentClient.CityRoom r, Vector3 p, float yaw, bool desk, Vector3 src, int i)
        {
            Vector3 f = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            bool missing = r.state == "missing", busy = r.state == "working", failed = r.state == "failed";
            Color pink = KindColor["media"];
            if (desk)   // a desk sized for a person
            {
                var dc = p + f * 1.0f;
                Box(new Vector3(1.7f, 0.06f, 0.9f), Mat(H(0xF7F4EE), 0.5f), _in, dc + new Vector3(0, 0.78f, 0), new Vector3(0, yaw, 0));
                Box(new Vector3(1.6f, 0.74f, 0.06f), Mat(H(0x2F3A4C), 0.3f), _in, dc + f * 0.4f + new Vector3(0, 0.38f, 0), new Vector3(0, yaw, 0));
                Box(new Vector3(0.9f, 0.5f, 0.04f),
                    missing ? Mat(H(0x3A4352), 0.4f) : Glow(busy ? pink : H(0xC9B6D8), busy ? 1.8f : 0.45f),
                    _in, dc + f * 0.25f + new Vector3(0, 1.12f, 0), new Vector3(-10, yaw + 180, 0), false);
                Block(dc + new Vector3(0f, 0.5f, 0), new Vector3(1.8f, 1f, 1f), yaw, 1);
            }

            if (missing)     // nobody at the desk: an empty chair and a slot waiting to be filled
            {
                Box(new Vector3(0.6f, 0.1f, 0.6f), Mat(H(0x2F3A4C), 0.3f), _in, p + new Vector3(0, 0.48f, 0), new Vector3(0, yaw));
            }
            else
            {
                var chars = new[] { "character-female-a", "character-female-b", "character-female-c",
                                    "character-male-a", "character-male-b", "character-male-d" };
                // The figure is picked from the id's hash, so the same id gets the same figure on
                // every rebuild.
                var (t, an) = Person(chars[Hash(r.id ?? "") % chars.Length], busy ? "interact-right" : "idle", 1.75f);
                t.SetParent(_in, false);
                t.localPosition = p;
                t.localRotation = Quaternion.Euler(0, yaw, 0);
                if (failed)     // Orange state: a ball over their head, not a recolour
                {
                    float k = 1f / t.localScale.x;     // keep props a constant size under the parent scale
                    Ball(0.14f * k, Glow(Warm, 3.5f), t, new Vector3(0f, 2.05f * k, 0), false);
                }
                if (busy) Packet(src, p + Vector3.up * 1.6f, 30 + i);   // pushed out to the team
            }
            var (state, sc) = RoleState(r.state);
            // An empty chair has no head to clear, so its label sits lower. While working, the
            // label turns pink instead of the server colour.
            InLabel(p + Vector3.up * (missing ? 1.5f : 2.4f), r.title, state, busy ? pink : sc);
            AddPick(p, 0.8f);
            AddSpot(p, 1.4f, () =>
            {
                var l = new List<string> { "<b>состояние:</b> " + RoleState(r.state).Item1 };
                if (!string.IsNullOrEmpty(r.about)) l.Add("<b>делает:</b> " + r.about);
                if (r.tools != null && r.tools.Length > 0) l.Add("<b>инструменты:</b> " + string.Join(", ", r.tools));
                if (r.uses > 0) l.Add($"<b>звали за месяц:</b> {r.uses}");
                return (r.title, l);
            });
        }

        /// <summary>The studio's whole state on one wall: a glowing rim, a dark face, the
        /// floor's title and number, what runs now, a progress bar and the log.</summary>
        void StudioBoard(AgentClient.CityFloor f)
        {
            float zz = -8.75f;
            Color pink = KindColor["media"];
            // the glowing rim, and behind it a dark face the colour can actually read against
            Box(new Vector3(11.4f, 3.7f, 0.14f), Glow(pink, 1.3f), _in, new Vector3(0, 2.65f, zz), null, false);
            // The face is 0.4 narrower and 0.3 lower than the rim, leaving a 0.2 and 0.15 glowing
            // margin. Its front surface is at zz+0.10.
            Box(new Vector3(11f, 3.4f, 0.16f), Mat(H(0x1D1626), 0.6f), _in, new Vector3(0, 2.65f, zz + 0.02f), null, false);
            Box(new Vector3(11f, 0.9f, 0.8f), Mat(H(0xE4DCCF), 0.2f), _in, new Vector3(0, 0.45f, zz + 0.55f));
            Block(new Vector3(0f, 0.5f, zz + 0.55f), new Vector3(11.2f, 1f, 1f), 0f, 1);

            // At a scale of 0.01, 1080x330 is 10.8 by 3.3 m, inside the 11 by 3.4 face, and 1 cm
            // in front of it.
            var c = WorldCanvas("BoardText", new Vector3(0f, 2.65f, zz + 0.11f), new Vector2(1080, 330));
            var title = ChatUI.Text(c, "Title", _font, 44, TextAnchor.UpperLeft);
            title.fontStyle = FontStyle.Bold; title.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(title.rectTransform, 40, 22, 760, 56);
            title.text = f.title;
            var no = ChatUI.Text(c, "No", _font, 32, TextAnchor.UpperRight, H(0xD9B8FF));
            Place(no.rectTransform, 640, 30, 400, 48);
            no.text = $"этаж {_floor + 1} из {(StudioB?.floors ?? NoFloors).Length}";
            _stNow = ChatUI.Text(c, "Now", _font, 30, TextAnchor.UpperLeft, H(0xFFD27A));
            _stNow.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(_stNow.rectTransform, 40, 86, 1000, 40);
            // a bar for the progress of the current job
            var track = ChatUI.Panel(c, "Track", new Vector2(0, 1), new Vector2(0, 1), new Vector2(1000, 8), new Vector2(540, -134), new Color(1, 1, 1, 0.1f));
            track.GetComponent<Image>().raycastTarget = false;
            // It starts at zero width; StudioBoardText sets the width from the progress.
            _stBar = ChatUI.Panel(track, "Bar", new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), Vector2.zero, H(0xFFB52E));
            _stBar.pivot = new Vector2(0, 0.5f);
            _stBar.GetComponent<Image>().raycastTarget = false;
            _stLog = ChatUI.Text(c, "Log", _font, 24, TextAnchor.UpperLeft, H(0xD6D0E2));
            _stLog.horizontalOverflow = HorizontalWrapMode.Overflow; _stLog.verticalOverflow = VerticalWrapMode.Truncate;
            _stLog.lineSpacing = 1.15f;
            Place(_stLog.rectTransform, 40, 156, 1000, 160);
            StudioBoardText();
            AddSpot(new Vector3(0, 0, zz + 1.9f), 3.2f, () =>
            {
                var b = StudioB;
                var l = new List<string> { "<b>сейчас:</b> " + (string.IsNullOrEmpty(b?.now) ? "тихо" : b.now) };
                // The card lists the whole log, while the board shows only five lines.
                foreach (var m in b?.log ?? new string[0]) l.Add(Short(m, 86));
                if (b?.log == null || b.log.Length == 0) l.Add("Журнал пуст");
                return ("Журнал студии", l);
            });
        }

        /// <summary>The line under the title and the common log, re-read in place every time
        /// the server has a fresh picture — so a long job on any floor shows up everywhere at once.</summary>
        void StudioBoardText()
        {
            // _stNow and _stBar are made together in StudioBoard, so one check covers both.
            if (_stNow == null) return;                       // no dial built
            var b = StudioB;
            bool busy = !string.IsNullOrEmpty(b?.now);
            // The percentage appears only above zero, e.g. progress 0.426 shows "43%".
            _stNow.text = busy ? "Сейчас: " + Short(b.now, 50) + (b.progress > 0 ? $"  {(int)Mathf.Round(b.progress * 100)}%" : "")
                               : "Сейчас тихо";
            // Progress is clamped to 0..1, e.g. 0.5 gives a bar 500 wide. The bar stays empty when
            // nothing runs.
            _stBar.sizeDelta = new Vector2(1000f * (busy ? Mathf.Clamp01(b.progress) : 0f), 0);
            // Five lines of size 24 at 1.15 spacing fit the 160-tall log box.
            var log = (b?.log ?? new string[0]).Take(5).Select(l => Short(l, 78)).ToList();
            _stLog.text = log.Count > 0 ? string.Join("\n", log) : "Журнал пуст: студию ещё не звали";
            if (_liveSign != null)
            {
                // The comparison with true turns a null rooms array into "not live".
                bool live = CurFloor().rooms?.Any(r => r.id == "host" && r.state == "working") == true;
                _liveSign.sharedMaterial = live ? Glow(H(0xFF2E4D), 2.6f) : Mat(H(0x5A2A33), 0.3f);
            }
        }

        RectTransform WorldCanvas(string name, Vector3 local, Vector2 size, float scale = 0.01f)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_in, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = size;
            rt.localScale = Vector3.one * scale;
            rt.localPosition = local;
            // Turned 180°, the canvas reads from the room side when it stands on a wall at
            // negative z.
            rt.localRotation = Quaternion.Euler(0, 180, 0);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace; c.worldCamera = _cam;
            // A higher pixel density keeps world-space text sharp up close.
            go.AddComponent<CanvasScaler>().dynamicPixelsPerUnit = 3;
            return rt;
        }

        // ---- the lift: a door with its frame, a light over it and the number of
        // the floor it is on.

        void Elevator()
        {
            var lp = Lift + new Vector3(0, 0, 0.25f);
            Color pink = KindColor["media"];
            // the frame and its two door leaves
            Box(new Vector3(2.4f, 3.2f, 0.2f), Mat(H(0x2F3A4C), 0.4f), _in, lp + new Vector3(0, 1.6f, 0), null);
            // Each leaf is 0.95 wide, centred at ±0.49, leaving a 2 cm gap between them.
            Box(new Vector3(0.95f, 2.6f, 0.06f), Mat(H(0xC9CFD8), 0.8f, 0.6f), _in, lp + new Vector3(-0.49f, 1.3f, 0.12f), null);
            Box(new Vector3(0.95f, 2.6f, 0.06f), Mat(H(0xC9CFD8), 0.8f, 0.6f), _in, lp + new Vector3(0.49f, 1.3f, 0.12f), null);
            Box(new Vector3(2.4f, 0.08f, 0.22f), Glow(pink, 2f), _in, lp + new Vector3(0, 3, 0.04f), null, false);  // door up-light
            // the floor it is on, above the door
            var lno = WorldCanvas("LiftNo", lp + new Vector3(0, 2.8f, 0.14f), new Vector2(120, 40));
            var no = ChatUI.Text(lno, "N", _font, 32, TextAnchor.MiddleCenter);
            Stretch(no.rectTransform); no.fontStyle = FontStyle.Bold;
            no.text = (_floor + 1).ToString();
            Block(lp + new Vector3(0f, 1f, 0.3f), new Vector3(2.6f, 2f, 0.8f), 0f, 1);
        }

        // ---- shared props ---------------------------------------------------

        /// <summary>
        /// The live room: a round dais with the host's desk, a ring light, two
        /// camera rigs aimed at it, rows of audience seats and an ON AIR sign
        /// that lights while the host works.
        /// </summary>
        void LiveSet(Dictionary<string, (Vector3 p, float yaw, bool desk)> spots, List<AgentClient.CityRoom> rooms)
        {
            Color pink = KindColor["media"];
            // a round dais with a glowing rim
            var podium = new Vector3(0f, 0f, -3.6f);
            Mk(CityGeo.Cyl(3.0f, 3.1f, 0.3f, 48, false, false), Mat(H(0x2A2333), 0.5f), _in, podium + new Vector3(0, 0.15f, 0));
            Mk(CityGeo.Torus(3.05f, 0.05f, 64, 8, true), Glow(pink, 2.2f), _in, podium + new Vector3(0, 0.3f, 0), null, null, false);
            // the host's desk, with a laptop on it
            Box(new Vector3(2.6f, 0.9f, 0.7f), Mat(H(0xF3EEF7), 0.5f), _in, podium + new Vector3(0f, 0.75f, 0.8f));
            Box(new Vector3(2.64f, 0.06f, 0.74f), Glow(pink, 1.4f), _in, podium + new Vector3(0f, 1.2f, 0.8f), null, false);
            Box(new Vector3(0.05f, 0.04f, 0.3f), Mat(Dark, 0.4f), _in, podium + new Vector3(0.4f, 1.25f, 0.8f)); // a laptop
            Block(podium + new Vector3(0f, 0.5f, 0f), new Vector3(5.6f, 1f, 5.2f), 0f, 1);
            // The dais has its own desk, so desk is false and Station adds no second one.
            spots["host"] = (podium + new Vector3(0f, 0.3f, -0.1f), 0f, false);

            // a ring light on its stand
            Mk(CityGeo.Torus(0.45f, 0.05f, 40, 8, false), Glow(Color.white, 2.5f), _in, podium + new Vector3(1.9f, 1.9f, 1.4f), null, new Vector3(0, -20, 0), false);
            Mk(CityGeo.Cyl(0.02f, 0.02f, 1.7f, 6, false, false), Mat(Dark, 0.4f), _in, podium + new Vector3(1.9f, 1.15f, 1.4f));

            // the host is on air while they work
            bool hostLive = rooms.Any(r => r.id == "host" && r.state == "working");

            // two camera rigs aimed at the dais, their tally light red while the host is live
            foreach (float ex in new[] { -3.4f, 3.4f })
            {
                var ep = new Vector3(ex, 0f, 1.4f);
                // Compass heading from the rig to the dais, used to aim the camera body.
                float toDir = Quaternion.LookRotation(podium - ep).eulerAngles.y;
                for (int i = 0; i < 3; i++)                    // three legs
                {
                    // The legs stand 120° apart, each tilted 10° outward.
                    float a = i * 120 * Mathf.Deg2Rad;
                    Mk(CityGeo.Cyl(0.025f, 0.025f, 1.5f, 6, false, false), Mat(Dark, 0.4f), _in,
                       ep + new Vector3(Mathf.Cos(a) * 0.25f, 0.72f, Mathf.Sin(a) * 0.25f), null,
                       new Vector3(Mathf.Sin(a) * 10f, 0f, -Mathf.Cos(a) * 10f));
                }
                Box(new Vector3(0.36f, 0.32f, 0.6f), Mat(H(0x22262E), 0.5f), _in, ep + new Vector3(0, 1.6f, 0), new Vector3(0, toDir, 0));
                Ball(0.05f, hostLive ? Glow(H(0xFF2E4D), 4f) : Mat(H(0x5A2A33), 0.3f), _in, ep + new Vector3(0, 1.82f, 0), false);
                Block(ep + new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1f, 0.8f), 0f, 1);
            }

            // the audience's seats
            for (int row = 0; row < 2; row++)
                for (int i = 0; i < 6; i++)
                {
                    // Two blocks of three seats, at x -4.8 to -1.8 and 1.8 to 4.8, in rows at z 4
                    // and 5.4.
                    var s = new Vector3((i < 3 ? -4.8f : 1.8f) + i % 3 * 1.5f, 0f, 4f + row * 1.4f);
                    Box(new Vector3(.55f, .08f, .5f), Mat(H(0x8C5A9E), 0.3f), _in, s + new Vector3(0, 0.45f, 0));
                    Box(new Vector3(.55f, .55f, .07f), Mat(H(0x8C5A9E), 0.3f), _in, s + new Vector3(0, 0.75f, 0.25f));
                }
            // the seat rows block the way
            Block(new Vector3(-3.3f, 0f, 4.7f) + new Vector3(0, 0.5f, 0), new Vector3(3.6f, 1, 2.4f), 0f, 1);
            Block(new Vector3(3.3f, 0f, 4.7f) + new Vector3(0, 0.5f, 0), new Vector3(3.6f, 1, 2.4f), 0f, 1);
            var sign = Box(new Vector3(3.2f, .7f, .12f), Mat(H(0x5A2A33), 0.3f), _in, new Vector3(0, 4.95f, -8.7f), null, false);
            _liveSign = sign.GetComponent<Renderer>();
            // The sign's front is at -8.64, so the text stands 2 cm in front of it.
            var stext = WorldCanvas("LiveText", new Vector3(0f, 4.95f, -8.62f), new Vector2(320, 70));
            var ltext = ChatUI.Text(stext, "T", _font, 44, TextAnchor.MiddleCenter);
            Stretch(ltext.rectTransform);
            ltext.fontStyle = FontStyle.Bold; ltext.text = "В ЭФИРЕ";
            StudioBoardText();    // light the sign from the real state
        }

    }
}
