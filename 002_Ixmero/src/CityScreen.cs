// Большой экран: кибергород агентов. Через дверь офиса игрок входит внутрь:
// стенд проекта, терминал, навигация в границах помещения. Клик — карточка.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Ixmero
{
    public partial class CityScreen : MonoBehaviour
    {
        static CityScreen _me;
        AgentClient _client;
        bool _open;
        AmbientMode _ambMode;
        Color _ambSky, _ambEq, _ambGround;
        bool _fog;
        Transform _world;
        Transform _content;
        Camera _cam;
        Light _sun;
        Light _rsSun;
        Transform _skyDome;
        Canvas _canvas;
        RectTransform _labelRoot;
        RectTransform _card;
        Text _cardTitle, _cardBody;
        Font _font;

        string _sig;
        float _pollAt;
        bool _asking;
        const float Plaza = 8f;
        const float Ring1 = 19f;
        const float Step = 14f;
        const int Cap = 18;

        Vector3 _viewC;
        bool _hadData;
        NavMeshDataInstance _navInst;
        NavMeshData _navData;        // its data, destroyed when the city's nav is rebuilt
        System.Random _rng;
        static Texture2D _pave;
        static Texture2D _grass, _paveN, _grassN, _rock, _rockN;
        static Material _bump;
        static Material _waterM, _fallM;
        Transform _player;
        Animation _playerAn;
        NavMeshAgent _agent;
        bool _keyWalk;
        Vector3 _camTarget;
        bool _follow;
        float _pinch;
        float _mvY;
        const int None = int.MinValue;
        Vector2 _stickAt;
        Vector2 _stick;
        Vector2 _lookPress;
        bool _stickMoved, _lookDragged;
        float _walkSpeed;
        const float WalkDist = 13f;
        const float StickR = 130f;
        RectTransform _stickBase, _stickKnob;
        Image _btn3d;
        bool _overview;
        static Material _lit, _both, _glow, _glass, _fade;
        RectTransform _floorUi;

        string _stSig;
        Text _stNow, _stLog;
        RectTransform _stBar;
        Renderer _liveSign;
        RectTransform _chatPanel;
        string _chatKey;
        bool _chatHidden;
        const float InW = 26f, InD = 18f;

        // Внутри офиса проекта: навигация только в границах помещения.
        bool _inside;
        int _floor;
        Transform _in;               // геометрия внутри
        NavMeshDataInstance _navIn;
        NavMeshData _navInData;      // its data, destroyed with the room
        Spot _shown;
        RectTransform _inLabelRoot;
        AgentClient.OfficeView _ov;
        string _ovSig;
        bool _askingOffice;
        Office _devOffice;

        const float TRx = 3.6f, TRz = 1.7f, Deg = 57.29578f;
        const int Layer = 30;

        /// <summary>
        /// Runs in two modes. Inside the room, the door is at local z = InD/2 = 9. Walking deeper
        /// than z = 6.5 arms it, and on floor 0 reaching z &gt; 8.2 within 1.6 m of the centre line
        /// leaves. The entry seat at z = 7 is not deep enough to arm, so the player must walk
        /// further in before the door works again. Outside, only offices with id "dev" or "studio"
        /// are checked, by horizontal distance to their door. Arming needs more than 2.5 m,
        /// entering needs less than 1 m.
        /// </summary>
        void DoorCheck()
        {
            if (_player == null) return;
            if (_inside)
            {
                var o = _player.position - InAt;
                if (o.z < InD / 2 - 2.5f) _doorArmed = true;
                if (_floor == 0 && _doorArmed && o.z > InD / 2 - 0.8f && Mathf.Abs(o.x) < 1.6f)
                    LeaveOffice();
                return;
            }
            float best = float.MaxValue;
            Office pick = null;
            foreach (var d in _offices)
            {
                if (d.id != "dev" && d.id != "studio") continue;
                var dp = _player.position - d.door;
                dp.y = 0f;
                if (dp.magnitude < best) { best = dp.magnitude; pick = d; }
            }
            if (pick == null) return;
            if (best > 2.5f) _doorArmed = true;
            if (_doorArmed && best < 1f) EnterOffice(pick);
        }

        /// <summary>
        /// Switches from city to room. It hides the city content, its labels and the 3D button,
        /// then builds the room before placing the player, so the room's nav mesh exists when the
        /// agent is warped. The seat at InAt + (0, 0, 7) is 2 m inside the door wall. The player
        /// turns to face -z, toward the project board on the back wall.
        /// </summary>
        void EnterOffice(Office dev)
        {
            _inside = true;
            _doorArmed = false;
            _devOffice = dev;
            _inKind = dev.id == "studio" ? "studio" : "office";
            _floor = 0;
            if (_overview) SetOverview(false);
            HideCard();
            _shown = null;
            _content.gameObject.SetActive(false);
            _labelRoot.gameObject.SetActive(false);
            if (_btn3d != null) _btn3d.gameObject.SetActive(false);
            BuildInside();
            var seat = InAt + new Vector3(0, 0, 7f);
            if (_agent != null) { _agent.ResetPath(); _agent.Warp(seat); } else _player.position = seat;
            // Clears any pending walk target using the None sentinel.
            _goal = None;
            _player.rotation = Quaternion.LookRotation(Vector3.back);
            _yaw = 0f;
            _pitch = 34f;
            _wantDist = 11f;
            _camTarget = seat + Vector3.up * 1.4f;
            // Zeroing the poll time lets the next poll come without the usual wait.
            _pollAt = 0f;
            FloorUi();
            _client?.SetUiContext(_inKind == "studio" ? "экран: город агентов, внутри Студии" : "экран: город агентов, офис проекта в «Разработке»");
        }

        /// <summary>
        /// Undoes EnterOffice: closes the card and chat, destroys the room and its nav data, and
        /// shows the city again. Returns early if the player is not inside, so calling it twice is
        /// harmless.
        /// </summary>
        void LeaveOffice()
        {
            if (!_inside) return;
            _inside = false;
            _doorArmed = false;
            HideCard();
            _shown = null;
            CloseChat(false);
            KillInside();
            FloorUi();
            _content.gameObject.SetActive(true);
            _labelRoot.gameObject.SetActive(true);
            if (_btn3d != null) _btn3d.gameObject.SetActive(true);
            // Выход через ту же дверь, по которой входили.
            if (_devOffice != null)
            {
                var door = _devOffice.door;
                // The outward direction runs from the office top's ground point to its door,
                // flattened to the ground plane. The player lands 1.6 m past the door, which is
                // beyond the 1 m entry radius, and the door stays disarmed until they walk 2.5 m
                // away.
                Vector3 outw = door - new Vector3(_devOffice.top.x, 0f, _devOffice.top.z);
                outw.y = 0f;
                outw = outw.normalized;
                var spot = door + outw * 1.6f;
                // Snaps the exit spot onto the city nav mesh within 4 m. If no nav point is found,
                // the transform is set directly.
                if (_agent != null && NavMesh.SamplePosition(spot, out var hit, 4f, NavMesh.AllAreas)) _agent.Warp(hit.position);
                else _player.position = spot;
                _player.rotation = Quaternion.LookRotation(outw);
                // Puts the camera yaw behind the player. For example, outw = (1, 0, 0) gives
                // Atan2(-1, -0) = -90°.
                _yaw = Mathf.Atan2(-outw.x, -outw.z) * Deg;   // камера за спиной
                _camTarget = _player.position + Vector3.up * 1.4f;
            }
            _wantDist = WalkDist;
            _pitch = 24f;
            _pollAt = 0f;
            _client?.SetUiContext("экран: город агентов");
        }

        /// <summary>
        /// Steps back one level: from the room to the city, or from the city out of this screen.
        /// </summary>
        void Back()
        {
            if (_inside) { LeaveOffice(); return; }
            Exit();
        }

        /// <summary>
        /// Only one office request runs at a time. The callback clears the flag first, then drops
        /// the result if the player has already left or the view is null.
        /// </summary>
        void AskOffice()
        {
            if (_client == null || _askingOffice) return;
            _askingOffice = true;
            _client.LoadOffice(v =>
            {
                _askingOffice = false;
                if (!_inside || v == null) return;
                _ov = v;
                // _ov is stored before the comparison. The room is rebuilt only when the signature
                // differs from the one it was built from; otherwise only the open card is
                // refreshed with the new data.
                if (Sig(v) != _ovSig) BuildInside();
                else if (_shown != null) ShowSpot(_shown);
            });
        }

        // Подпись состава, задач и счётчиков цеха: при её смене помещение строится заново.
        static string Sig(AgentClient.OfficeView v)
        {
            // A null view signs as "". Any real view's signature contains '#', so the first loaded
            // view always triggers a rebuild.
            if (v == null) return "";
            // Money is rounded to cents, and cards and chat count only by length. Sub-cent
            // spending or edited messages therefore do not rebuild the room.
            return string.Join("|", (v.team ?? new AgentClient.OfficeMember[0]).Select(m => $"{m.name}:{m.connected}:{m.working}:{m.state}:{m.task}"))
                 + $"#{v.project}#{v.goal}#{v.cards?.Length}#{string.Join(";", v.tasks ?? new string[0])}#{v.stage}#{v.answers}#{v.plan}#{v.busy}#{v.usd:0.00}"
                 + $"#{v.chat?.Length}#{v.plan_state}#{v.planning}";
        }

        /// <summary>
        /// Removes everything the room owns: geometry, floating labels, animations, clickable
        /// spots, pick targets and nav sources. The nav instance is removed before its data is
        /// destroyed.
        /// </summary>
        void KillInside()
        {
            if (_in != null) Kill(_in.gameObject);
            _in = null;
            foreach (var l in _inLabels) if (l.Item1 != null) Kill(l.Item1.gameObject);
            _inLabels.Clear();
            _inAnim.Clear();
            _spots.Clear();
            _inPick.Clear();
            _navInSrc.Clear();
            if (_navIn.valid) _navIn.Remove();
            Kill(_navInData);
        }

        /// <summary>
        /// Always starts from an empty room. It records the signature of the view it builds from,
        /// so AskOffice can compare later views against it.
        /// </summary>
        void BuildInside()
        {
            KillInside();
            _ovSig = Sig(_ov);
            // Reseeding with a fixed value makes whatever draws from _rng come out the same on
            // every rebuild.
            _rng = new System.Random(11);
            _in = G(_world, "Office");
            _in.position = InAt;
            // The label root for the room is made only once. It sits as the next sibling after the
            // city label root and survives rebuilds.
            if (_inLabelRoot == null)
            {
                _inLabelRoot = new GameObject("OfficeLabels", typeof(RectTransform)).GetComponent<RectTransform>();
                _inLabelRoot.SetParent(_labelRoot.parent, false);
                _inLabelRoot.SetSiblingIndex(_labelRoot.GetSiblingIndex() + 1);
                Stretch(_inLabelRoot);
            }
            // A missing view builds an empty room rather than failing.
            var v = _ov ?? new AgentClient.OfficeView();
            var team = v.team ?? new AgentClient.OfficeMember[0];
            // Offices always get a doorway; the studio has one only on floor 0.
            Shell(_inKind != "studio" || _floor == 0);
            if (_inKind == "studio") Studio();
            else
            {
                Board(v);
                ChatWall(v);
                Terminal(v);
                // Non-subscription members go to the table and subscription members to the
                // benches.
                Table(v, team.Where(m => !m.subscription).ToList());
                Benches(team.Where(m => m.subscription).ToList());
                Store(v);
                Desks();
            }
            SetLayer(_in);
            // Takes agent type 0's settings and overrides them, so the room mesh fits a 0.35 m
            // radius agent. 0.12 m voxels give about three voxels per radius.
            var settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.35f; settings.agentHeight = 1.8f; settings.agentClimb = 0.35f; settings.agentSlope = 30f;
            settings.overrideVoxelSize = true; settings.voxelSize = 0.12f;
            // Bakes only the boxes collected through Block into a 32 × 10 × 24 m volume around the
            // room, 6 m wider and deeper than its walls.
            var data = NavMeshBuilder.BuildNavMeshData(settings, _navInSrc,
                      new Bounds(InAt, new Vector3(InW + 6, 10f, InD + 6)), Vector3.zero, Quaternion.identity);
            if (data != null) _navIn = NavMesh.AddNavMeshData(_navInData = data);
            // Если игрок оказался вне новой навигации — ставим его на ближайшую точку.
            if (_agent != null && !_agent.isOnNavMesh && NavMesh.SamplePosition(_player.position, out var hit, 30f, NavMesh.AllAreas))
                _agent.Warp(hit.position);
        }

        /// <summary>
        /// Queues a box nav source at InAt + local, turned by yaw. Area 0 is Unity's built-in
        /// Walkable and area 1 its Not Walkable, so furniture blocks use 1 to cut holes in the
        /// floor.
        /// </summary>
        void Block(Vector3 local, Vector3 size, float yaw = 0f, int area = 1)
        {
            var mtx = Matrix4x4.TRS(InAt + local, Quaternion.Euler(0, yaw, 0), Vector3.one);
            _navInSrc.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, size = size, transform = mtx, area = area });
        }

        void Shell(bool door)
        {
            // w is half of InW (13 m); walls sit at x = ±w and z = ±dz.
            float w = 13f, dz = 9f;
            // A thick base slab under the floor, slightly larger than the room on each side.
            Box(new Vector3(InW + 1.2f, 0.6f, InD + 1.2f), Mat(H(0xCFC4B4), .05f), _in, new Vector3(0, -0.32f, 0));
            Mk(CityGeo.Slab(InW, InD, 0.04f, 0f), Mat(H(0xE2CFAE), .35f), _in, Vector3.zero);
            // Floor stripes: with w = 13, x = -13 + 2i, giving twelve lines from -11 to 11 m, 2 m
            // apart.
            for (int i = 1; i < 13; i++) Box(new Vector3(0.025f, 0.01f, InD), Mat(H(0xCDB791), .3f), _in, new Vector3(-13f + i * 26f / w, .025f, 0));
            Box(new Vector3(11f, 0.02f, 6.4f), Mat(H(0xB9CBE4), .05f), _in, new Vector3(0, .035f, -0.5f));
            // Only offices get the two side rugs; the studio does not.
            if (_inKind == "office")
            {
                Box(new Vector3(5.6f, 0.02f, 13.5f), Mat(H(0xC8C2B8), .05f), _in, new Vector3( 10.1f, .035f, -1.5f));
                Box(new Vector3(7.4f, 0.02f, 13.5f), Mat(H(0xB8C9B4), .05f), _in, new Vector3(-9.2f, .035f, -1.5f));
            }
            // Цех: пол в пределах внешней стены.
            Block(new Vector3(0, -0.1f, 0), new Vector3(InW - 0.6f, 0.2f, InD - 0.6f), 0f, 0);
            // Shared materials for every wall segment below.
            var wall = Mat(H(0xF3EFE8), .1f);
            var trim = Mat(H(0x2F3A4C), .3f);
            var glass = Glass(H(0xDFF3FF), .16f);
            // Wall segment: a pillar-style base, with glass band and trim when tall, plus its nav block.
            void Segment(Vector3 c, Vector3 s, bool tall) => Pillar(c, s, wall, glass, trim, tall);
            const float tH = 4.8f;
            // The back wall is a solid full-width box at z = -dz. Its nav block carves it out of
            // the walkable floor.
            Box(new Vector3(InW + 0.4f, tH, 0.4f), wall, _in, new Vector3(0, tH / 2, -dz), null, true);
            Box(new Vector3(InW + 0.4f, 0.18f, 0.5f), trim, _in, new Vector3(0, tH + 0.05f, -dz), null, true);
            Block(new Vector3(0, 1f, -dz), new Vector3(InW, 2f, 0.6f), 0f, 1);
            // The side walls span the full depth at x = ±13.
            Segment(new Vector3(-w, 0f, 0f), new Vector3(0.3f, 0f, InD), true);
            Segment(new Vector3(w, 0f, 0f), new Vector3(0.3f, 0f, InD), true);
            // Each front half runs from x = ±1.6 to ±13, centred at ±7.3. That leaves a 3.2 m
            // doorway, matching DoorCheck's |x| < 1.6 exit test.
            float side = 11.4f;
            Segment(new Vector3(-(1.6f + side / 2f), 0f, dz), new Vector3(side, 0f, 0.3f), false);
            Segment(new Vector3(1.6f + side / 2f, 0f, dz), new Vector3(side, 0f, 0.3f), false);
            // Without a door, a 3.4 m segment closes the gap, slightly overlapping both halves.
            if (!door) Segment(new Vector3(0f, 0f, dz), new Vector3(3.4f, 0f, 0.3f), false);
            // The door glow takes the entered office's kind colour, falling back to "code" when no
            // office is set.
            var doorGlow = Glow(KindColor[_devOffice?.kind ?? "code"], 1.6f);
            if (door)
            {
                // Glowing posts at x = ±1.6 frame the doorway, with a sill strip and a dark mat
                // just inside it.
                Box(new Vector3(0.22f, 1.3f, 0.4f), doorGlow, _in, new Vector3(-1.6f, 0.65f, dz));
                Box(new Vector3(0.22f, 1.3f, 0.4f), doorGlow, _in, new Vector3(1.6f, 0.65f, dz));
                Box(new Vector3(3.2f, 0.02f, 0.3f), doorGlow, _in, new Vector3(0, .05f, dz));
                Box(new Vector3(2.6f, 0.03f, 1.2f), Mat(H(0x34404F), .05f), _in, new Vector3(0, .03f, dz - .9f));
            }
            // One plant in each corner, 1 m in from both walls.
            Plant("nature/Bush_Common_Flowers", 1.1f, -w + 1f, dz - 1f, 0.5f, _in);
            Plant("nature/Bush_Common", 1f, w - 1f, dz - 1f, 2f, _in);
            Plant("nature/Plant_1", 1.3f, -w + 1f, -dz + 1f, 1f, _in);
            Plant("nature/Plant_1", 1.3f, w - 1f, -dz + 1f, 4f, _in);
        }

        // Стенд проекта у дальней стены: название, расход, цель, этапы и задачи.
        void Board(AgentClient.OfficeView v)
        {
            // Just in front of the back wall at z = -9.
            float z = -8.75f;
            Box(new Vector3(11.4f, 3.7f, 0.14f), Glow(Code, 1.3f), _in, new Vector3(0, 2.65f, z));
            Box(new Vector3(11f, 3.4f, 0.16f), Mat(H(0x172030), .6f), _in, new Vector3(0, 2.65f, z + 0.02f));
            Box(new Vector3(11f, 0.9f, 0.8f), Mat(H(0xE4DCCF), .2f), _in, new Vector3(0, 0.45f, z + 0.55f), null, true);
            // Blocks the counter under the board so the player cannot walk into it.
            Block(new Vector3(0, 0.5f, z + 0.55f), new Vector3(11.2f, 1f, 1f), 0f, 1);

            var go = new GameObject("BoardText", typeof(RectTransform));
            go.transform.SetParent(_in, false);
            var rt = go.GetComponent<RectTransform>();
            // 1080 × 330 canvas units at 0.01 scale make 10.8 × 3.3 m, which fits inside the 11 ×
            // 3.4 m dark panel.
            rt.sizeDelta = new Vector2(1080f, 330f);
            rt.localScale = Vector3.one * 0.01f;
            rt.localPosition = new Vector3(0, 2.65f, z + 0.11f);
            // Turned 180° so the text reads the right way for someone in the room facing the back
            // wall.
            rt.localRotation = Quaternion.Euler(0, 180f, 0);
            var cv = go.AddComponent<Canvas>();
            cv.renderMode = RenderMode.WorldSpace;
            cv.worldCamera = _cam;
            go.AddComponent<CanvasScaler>().dynamicPixelsPerUnit = 3f;

            var title = ChatUI.Text(rt, "Title", _font, 44, TextAnchor.UpperLeft, Color.white);
            title.fontStyle = FontStyle.Bold;
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(title.rectTransform, 40f, 24f, 800f, 56f);
            title.text = string.IsNullOrEmpty(v.project) ? "Проекта нет" : v.project;

            var usd = ChatUI.Text(rt, "Usd", _font, 40, TextAnchor.UpperRight, H(0xFFD27A));
            Place(usd.rectTransform, 700f, 26f, 340f, 56f);
            // The cost is shown only when it is positive.
            usd.text = v.usd > 0f ? $"${v.usd:0.00}" : "";

            var goal = ChatUI.Text(rt, "Goal", _font, 28, TextAnchor.UpperLeft, H(0xB9C6DA));
            Place(goal.rectTransform, 40f, 84f, 1000f, 40f);
            goal.text = Short(v.goal, 70);

            // With a project, steps before v.stage are done and the one equal to it is current.
            // For example, stage 2 colours cells 0 and 1 with Code, cell 2 with Warm, and dims the
            // rest. With no project, every cell is dim.
            for (int i = 0; i < Steps.Length; i++)
            {
                bool done = !string.IsNullOrEmpty(v.project) && i < v.stage;
                bool now = !string.IsNullOrEmpty(v.project) && i == v.stage;
                var cell = ChatUI.Panel(rt, "Step", new Vector2(0, 1), new Vector2(0, 1), new Vector2(158f, 46f),
                    new Vector2(119 + i * 170, -150f), done ? Code : now ? Warm : new Color(1f, 1f, 1f, 0.08f));
                cell.GetComponent<Image>().raycastTarget = false;
                var t = ChatUI.Text(cell, "T", _font, 26, TextAnchor.MiddleCenter, done || now ? Color.white : H(0x7D8AA0));
                Stretch(t.rectTransform);
                t.text = Steps[i];
            }

            var tasks = v.tasks ?? new string[0];
            // At most four tasks fit. A task containing "проверено" gets a green tick.
            for (int i = 0; i < Mathf.Min(tasks.Length, 4); i++)
            {
                bool ok = tasks[i].Contains("проверено");
                var t = ChatUI.Text(rt, "Task", _font, 27, TextAnchor.UpperLeft, ok ? H(0x7FE0A8) : Color.white);
                Place(t.rectTransform, 40f, 196 + i * 33, 1000f, 34f);
                t.text = (ok ? "✓ " : "• ") + Short(tasks[i], 74);
            }
            // Counts the hidden tasks; six tasks show "ещё 2".
            if (tasks.Length > 4)
            {
                var more = ChatUI.Text(rt, "More", _font, 24, TextAnchor.UpperRight, H(0x7D8AA0));
                Place(more.rectTransform, 640f, 292f, 400f, 30f);
                more.text = $"ещё {tasks.Length - 4}";
            }

            // The clickable spot sits 1.9 m in front of the board with a 3.2 m radius. The card
            // builder reads _ov at click time, so it shows the latest view rather than the one the
            // board was built from.
            AddSpot(new Vector3(0, 0, z + 1.9f), 3.2f, () =>
            {
                var o = _ov ?? new AgentClient.OfficeView();
                var lines = new List<string>();
                if (string.IsNullOrEmpty(o.project)) return ("Стенд проекта", new List<string> { "Проекта нет" });
                if (!string.IsNullOrEmpty(o.goal)) lines.Add("<b>цель:</b> " + Short(o.goal, 90));
                // A stage at or past the last step is shown as "готово".
                lines.Add("<b>этап:</b> " + (o.stage < Steps.Length ? Steps[o.stage] : "готово"));
                foreach (var t in (o.tasks ?? new string[0]).Take(8)) lines.Add("• " + Short(t, 70));
                if (o.usd > 0f) lines.Add($"<b>расход:</b> ${o.usd:0.00}");
                return (o.project, lines);
            });
        }

        // Терминал директора в цеху: парящий шар, кольцо и светящаяся дорожка к нему.
        void Terminal(AgentClient.OfficeView v)
        {
            var c = KindColor["hq"];
            Mk(CityGeo.Cyl(0.7f, 0.85f, 0.25f, 32, false, false), Mat(H(0x2F3A4C), .4f), _in, _term + new Vector3(0, 0.12f, 0), null, null, true);
            Mk(CityGeo.Torus(0.62f, 0.05f, 48, 8, true), Glow(c, 2.5f), _in, _term + new Vector3(0, 0.27f, 0));
            // The orb and ring float 1.55 m above the terminal base.
            var orb = Ball(0.36f, Glow(c, 2.2f), _in, _term + new Vector3(0, 1.55f, 0), false).transform;
            var ring = Mk(CityGeo.Torus(0.55f, 0.03f, 48, 6, true), Glow(c, 3f), _in, _term + new Vector3(0, 1.55f, 0)).transform;
            // Busy is fixed at build time. Since busy is part of the signature, a change rebuilds
            // the room and this animation with it.
            bool busy = !string.IsNullOrEmpty(v.busy);
            _inAnim.Add((t, dt) =>
            {
                // Skips frames after the room's geometry has been destroyed.
                if (orb == null) return;
                // The orb bobs ±0.08 m. The ring spins at 140°/s while busy and 40°/s otherwise.
                orb.localPosition = _term + new Vector3(0, 1.55f + Mathf.Sin(t * 1.6f) * 0.08f, 0);
                ring.localRotation = Quaternion.Euler(70f, t * (busy ? 140 : 40), 0);
            });
            Block(_term + new Vector3(0, 0.5f, 0), new Vector3(1.8f, 1f, 1.8f), 0f, 1);
            var path = Glow(c, 1.8f);
            // Two glowing strips along x = 0, sized from _term.z, mark the walk between the door
            // wall at z = 9 and the terminal.
            Box(new Vector3(0.12f, 0.02f, 9f - _term.z - 1f), path, _in, new Vector3(0, 0.05f, (9f + _term.z + 1f) / 2f - 0.5f));
            Box(new Vector3(0.12f, 0.02f, _term.z - 2.6f), path, _in, new Vector3(0, 0.05f, (_term.z + 2f) / 2f - 0.3f));
            InLabel(_term + Vector3.up * 2.3f, "Ixmero", busy ? Short(v.busy, 34) : "директор", busy ? Code : Dim);
            // A 2 m click radius around the terminal. Like the board's, its card reads the live
            // _ov.
            AddSpot(_term, 2f, () =>
            {
                var o = _ov ?? new AgentClient.OfficeView();
                var lines = new List<string> { "<b>сейчас:</b> " + (string.IsNullOrEmpty(o.busy) ? "ждёт задачу" : o.busy) };
                if (!string.IsNullOrEmpty(o.last)) lines.Add("<b>последнее:</b> " + Short(o.last, 90));
                return ("Ixmero", lines);
            });
        }
    }
}
