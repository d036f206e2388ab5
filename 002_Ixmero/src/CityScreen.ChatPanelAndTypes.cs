/*
 * Builds the team chat side panel over the city view and declares the state fields, lookup tables
 * and small data types that the rest of CityScreen shares. OpenChat makes a keyed snapshot of the
 * current office view and only rebuilds the panel when that key changes; otherwise it re-shows the
 * cached panel. Each message becomes a bubble through Bubble, which strips review preambles and
 * caps long text. CloseChat hides the panel, and the close button also sets _chatHidden so
 * OpenChat stays a no-op until CloseChat is called without keepHidden.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ImageGraphic = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;
using Input = UnityEngine.Input;
using CursorLockMode = UnityEngine.CursorLockMode;

namespace Ixmero
{
    public partial class CityScreen : MonoBehaviour
    {
        private void OpenChat()
        {
            // The panel is parented to _card's parent, so nothing can be built without _card; a
            // hidden flag set by the close button also blocks reopening here.
            if (_chatHidden || _card == null) return;
            var ov = _ov ?? new AgentClient.OfficeView();
            var chat = ov.chat ?? Array.Empty<AgentClient.OfficeMsg>();
            // The cache key covers message count, plan state, planning flag and card count, for
            // example "3|draft|True|5", so the panel is rebuilt only when one of these four values
            // changes.
            string key = $"{chat.Length}|{ov.plan_state}|{ov.planning}|{ov.cards?.Length}";
            // Same key as last time: the existing panel is just re-activated instead of being
            // rebuilt.
            if (_chatPanel != null && key == _chatKey) { _chatPanel.gameObject.SetActive(true); return; }
            if (_chatPanel != null) Kill(_chatPanel.gameObject);
            _chatKey = key;

            // The anchors span the parent's right edge top to bottom, so the size (800, -60) gives
            // a width of 800 and a height 60 units less than the parent's.
            var page = ChatUI.Panel((RectTransform)_card.parent, "TeamChat",
                new Vector2(1, 0), new Vector2(1, 1), new Vector2(800, -60), Vector2.zero,
                new Color(0.06f, 0.08f, 0.11f, 0.96f));
            // The pivot sits at the middle of the right edge, so the panel hangs 30 units in from
            // the parent's right side and stays vertically centred.
            page.pivot = new Vector2(1f, 0.5f); page.anchoredPosition = new Vector2(-30, 0);
            _chatPanel = page;

            var head = ChatUI.Text(page, "Title", _font, 40, TextAnchor.UpperLeft, Color.white);
            head.fontStyle = FontStyle.Bold; head.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(head.rectTransform, 30, 24, 640, 52);
            head.text = "Чат команды" + (string.IsNullOrEmpty(ov.project) ? "" : " · " + ov.project);
            var state = ChatUI.Text(page, "State", _font, 26, TextAnchor.UpperLeft, H(0x9FD8FF));
            Place(state.rectTransform, 30, 80, 740, 34);
            state.text = ChatStatus(false);
            var close = ChatUI.Panel(page, "Close", new Vector2(1, 1), new Vector2(1, 1), new Vector2(84, 84), new Vector2(-56, -56), new Color(1, 1, 1, .08f));
            // The close button passes keepHidden so _chatHidden stays true and later OpenChat
            // calls return early.
            close.gameObject.AddComponent<Button>().onClick.AddListener(() => { _chatHidden = true; CloseChat(true); });
            var cross = ChatUI.Text(close, "X", _font, 44, TextAnchor.MiddleCenter, Color.white);
            Stretch(cross.rectTransform);
            cross.text = "×";

            // The Image at near-zero alpha keeps the viewport a raycast target, so ScrollRect
            // receives drag and wheel input over empty space; RectMask2D clips bubbles to the
            // view.
            var view = new GameObject("View", typeof(RectTransform), typeof(RectMask2D), typeof(Image)).GetComponent<RectTransform>();
            view.SetParent(page, false); view.GetComponent<Image>().color = new Color(0, 0, 0, .01f);
            view.anchorMin = Vector2.zero; view.anchorMax = Vector2.one;
            // The view is inset 18 units on the sides and bottom and 128 units at the top, which
            // keeps it below the title, state line and close button.
            view.offsetMin = new Vector2(18f, 18f); view.offsetMax = new Vector2(-18f, -128);
            var content = new GameObject("Content",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter)).GetComponent<RectTransform>();
            content.SetParent(view, false);
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = content.offsetMax = Vector2.zero;
            var lay = content.GetComponent<VerticalLayoutGroup>();
            lay.spacing = 14f; lay.padding = new RectOffset(4, 4, 4, 12);
            // Children get the full content width but their preferred height, so each bubble grows
            // with its text rather than being stretched.
            lay.childControlWidth = lay.childControlHeight = true; lay.childForceExpandWidth = true; lay.childForceExpandHeight = false;
            // The content height follows the stacked bubbles, which gives the ScrollRect something
            // taller than the view to scroll.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // ЧАТ — это только разговор: без кодов, заголовков и служебных записей.
            if (chat.Length == 0) Bubble(content, null, "Пока тихо: команда ещё не получала задачу.");
            // With messages present the placeholder bubble is skipped; each message is passed with
            // a null plain string so Bubble takes its text from the message.
            foreach (var c in chat) Bubble(content, c, null);

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view; scroll.content = content; scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 30;
            // The layout must be rebuilt before the scroll position is set, otherwise the content
            // height is stale and position 0 would not reach the newest bubble.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            scroll.verticalNormalizedPosition = 0f; // свежее внизу
        }

        // Одно сообщение — пузырь.
        private void Bubble(RectTransform parent, AgentClient.OfficeMsg m, string plain)
        {
            // Senders starting with "Ixmero" get the teal colour, which takes priority over the
            // silent colour.
            bool own = m != null && (m.who ?? "").StartsWith("Ixmero");
            // Only an exact kind of "silent" counts; a sender starting with "Ixmero" still takes
            // the own colour first in the choice below.
            bool refuse = m != null && m.kind == "silent";
            var bg = new GameObject("Msg", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup)).GetComponent<RectTransform>();
            bg.SetParent(parent, false);
            bg.GetComponent<Image>().color = own ? new Color(0.09f, 0.27f, 0.34f, 1f)
                : refuse ? new Color(0.25f, 0.12f, 0.12f, 1f) : new Color(0.13f, 0.16f, 0.21f, 1f);
            var v = bg.GetComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset(22, 22, 14, 16); v.spacing = 6;
            v.childControlWidth = v.childControlHeight = true; v.childForceExpandWidth = true; v.childForceExpandHeight = false;
            if (m != null)
            {
                var who = ChatUI.Text(bg, "Head", _font, 25, TextAnchor.UpperLeft, H(0x8893A5));
                who.supportRichText = true; who.horizontalOverflow = HorizontalWrapMode.Wrap;
                // The header line uses rich text for the coloured, bold sender and the smaller
                // timestamp.
                who.text = $"<b><color={WhoColor(m.who)}>{Who(m.who)}</color></b>   {Tag(m)}   <size=21>{m.at}</size>";
            }
            var body = ChatUI.Text(bg, "Body", _font, 26, TextAnchor.UpperLeft, H(0xE4E9F1));
            // Rich text is off in the body, so any markup tags in a message appear literally and
            // cannot restyle the bubble.
            body.supportRichText = false; body.horizontalOverflow = HorizontalWrapMode.Wrap; body.verticalOverflow = VerticalWrapMode.Overflow;
            // A non-null plain string wins; otherwise empty message text becomes a fixed
            // placeholder and other text goes through Plain and is trimmed.
            string txt = plain ?? (string.IsNullOrEmpty(m.text) ? "(без причины)" : Plain(m.text).Trim());
            // РЕШЕНИЕ — без преамбулы «ACCEPT:»/«REJECT:».
            if (m != null && m.kind == "review")
            {
                // Only a leading verdict word is removed, with any following colons, dots or
                // spaces, case-insensitively: "ACCEPT: looks fine" becomes "looks fine", and
                // "reject." becomes empty.
                txt = Regex.Replace(txt, @"^\s*(ACCEPT|REJECT)\b[:.\s]*", "", RegexOptions.IgnoreCase);
            }
            // Text that ends up empty, such as a bare "REJECT", is replaced by an agree text only
            // when verdict is "accept"; any other verdict gets the disagree text.
            if (txt.Length == 0) txt = m != null && m.verdict == "accept" ? "Согласен с планом." : "Против.";
            // Bodies are capped at 2900 characters plus an ellipsis, which keeps a single bubble
            // from growing huge.
            body.text = txt.Length > 2900 ? txt.Substring(0, 2900) + "…" : txt;
        }

        private void CloseChat(bool keepHidden = false)
        {
            // A plain close clears the hidden flag, so the next OpenChat shows the panel again;
            // the panel is deactivated, not destroyed, so its cache key still applies.
            if (!keepHidden) _chatHidden = false;
            if (_chatPanel != null) _chatPanel.gameObject.SetActive(false);
        }

        bool _doorArmed = true;
        string _inKind = "office";
        readonly List<NavMeshBuildSource> _navInSrc = new List<NavMeshBuildSource>();
        readonly List<Action<float, float>> _inAnim = new List<Action<float, float>>();
        readonly List<(RectTransform rt, Vector3 pos)> _inLabels = new List<(RectTransform, Vector3)>();
        readonly List<Spot> _spots = new List<Spot>();
        readonly Dictionary<Collider, Vector3> _inPick = new Dictionary<Collider, Vector3>();
        Vector3 _term = new Vector3(0f, 0f, 5.2f);
        readonly List<Camera> _offCams = new List<Camera>();
        readonly List<Canvas> _offCanvases = new List<Canvas>();
        readonly List<Light> _offLights = new List<Light>();
        float _shadowDist = -1f;

        readonly List<Office> _offices = new List<Office>();
        Office _hq = new Office { id = "hq", name = "Ixmero", kind = "hq" };
        readonly List<Isle> _isleCache = new List<Isle>();
        readonly List<Layout> _layout = new List<Layout>();
        float _viewR = 42f;
        readonly List<Label> _labels = new List<Label>();
        int _justBuilt = -1;
        readonly List<Action<float, float>> _anim = new List<Action<float, float>>();
        readonly List<Walker> _walkers = new List<Walker>();
        readonly List<Idler> _idlers = new List<Idler>();
        readonly Dictionary<Collider, int> _pick = new Dictionary<Collider, int>();
        readonly List<NavMeshBuildSource> _nav = new List<NavMeshBuildSource>();
        readonly List<(Transform, Vector3, float)> _keepOut = new List<(Transform, Vector3, float)>();
        readonly List<(Transform, float, float, float)> _beds = new List<(Transform, float, float, float)>();
        int _goal = None;
        float _yaw = 45f, _pitch = 35f;
        float _dist = 100f, _wantDist = 100f;
        float _lookAtT = -9f;
        readonly List<Ptr> _ptrs = new List<Ptr>();
        int _stickId = None, _lookId = None;

        static readonly Vector3 InAt = new Vector3(0f, 0f, -3000f);

        static readonly string[] Steps = { "Материалы", "Досье", "Ответы", "План", "Задачи", "Проверка" };
        static readonly Color Code = H(0x3D95FFu), Warm = H(0xFF8A2Au), Done = H(0x34C47Cu), Dim = H(0xB7BEC9u);
        static readonly Vector3 TableC = new Vector3(0f, 0f, -0.5f);
        /// <summary>
        /// The island spacing is twice the value IsleR gives for 2, plus 18 units.
        /// </summary>
        static readonly float IsleD = 2f * IsleR(2) + 18f;

        static readonly Dictionary<string, Color> KindColor = new Dictionary<string, Color>
        {
            { "media", H(0xFF4FBFu) }, { "code", H(0x3D95FFu) }, { "mail", H(0x9D6BFFu) },
            { "finance", H(0xFFB52Eu) }, { "search", H(0x2FD27Au) }, { "health", H(0xFF4D5Eu) },
            { "other", H(0x22C7C7u) }, { "hq", H(0x35C9FFu) }, { "calendar", H(0x6FB7E0u) },
            { "memory", H(0x8C7CFFu) }, { "workshop", H(0xE07A5Au) },
        };
        /// <summary>
        /// Every value here is a key of KindColor, so a mapped area kind always finds a colour.
        /// </summary>
        static readonly Dictionary<string, string> AreaKind = new Dictionary<string, string>
        {
            { "studio", "media" }, { "marketing", "other" }, { "research", "search" },
            { "dev", "code" }, { "secretariat", "mail" }, { "finance", "finance" },
            { "health", "health" }, { "calendar", "calendar" }, { "memory", "memory" },
            { "workshop", "workshop" },
        };

        /// <summary>
        /// Kept as an ordered array of pairs rather than a dictionary, so the list order of the
        /// states is preserved.
        /// </summary>
        static readonly (string, string)[] StateRu =
        {
            ("working", "работает"),
            ("failed",  "ошибка в прошлый раз"),
            ("today",   "работал сегодня"),
            ("idle",    "работал за месяц"),
            ("never",   "ещё не звали"),
            ("missing", "вакансия"),
        };

        /// <summary>
        /// Only five kinds have character model names; kinds such as code, hq or workshop have no
        /// entry, so lookups need a fallback.
        /// </summary>
        static readonly Dictionary<string, string[]> Look = new Dictionary<string, string[]>
        {
            { "mail", new[] { "character-male-c" } },
            { "finance", new[] { "character-male-d", "character-female-d" } },
            { "health", new[] { "character-male-e" } },
            { "media", new[] { "character-female-a", "character-female-b" } },
            { "search", new[] { "character-female-c", "character-male-a" } },
        };

        /// <summary>
        /// Only three states are ranked; any other state has no entry here.
        /// </summary>
        static readonly Dictionary<string, int> StateOrder = new Dictionary<string, int>
        {
            { "working", 0 }, { "failed", 1 }, { "today", 2 },
        };

        static readonly Color Grass = H(0x7CCF5Au), Soil = H(0xB8916Au);
        static readonly Color Rock = H(0x9A8E86u), RockDark = H(0x7C706Bu);
        static readonly Color Stone = H(0xEEE3D3u), Curb = H(0xD2C3AEu);
        static readonly Color White = H(0xF6F7FBu), Dark = H(0x2B3240u);
        static readonly Color Water = H(0x6FD3FFu), Wood = H(0xC29468u), Wood2 = H(0x86603Fu);
        static readonly Color Bulb = H(0xFFD58Au);
        static readonly string[] Low = { "building_A", "building_B" };
        static readonly string[] Mid = { "building_E", "building_F" };
        static readonly string[] Tall = { "building_C", "building_D", "building_G", "building_H" };
        /// <summary>
        /// CommonTree_1 appears twice among the eight entries.
        /// </summary>
        static readonly string[] Trees = { "nature/CommonTree_1", "nature/CommonTree_3", "nature/CommonTree_5",
            "nature/Blossom_2", "nature/Blossom_4", "nature/CommonTree_1", "nature/Pine_1", "nature/Pine_2" };
        static readonly List<RaycastResult> _uiHits = new List<RaycastResult>();
        static readonly Vector2 StickHome = new Vector2(250f, 330f);

        /// <summary>
        /// The wall box is 1 unit tall with its centre at 0.5, so it sits on c. When tall is set, a
        /// glass column (a quarter of the footprint, at least 0.07 per side, 2.6 high, spanning 1.0
        /// to 3.6) and a 0.14 trim slab centred at 3.66 are added. For example, a 0.2-wide pillar
        /// gets a 0.07-wide column, because 0.05 is below the minimum.
        /// </summary>
        void Pillar(Vector3 c, Vector3 size, Material wall, Material glass, Material trim, bool tall = true)
        {
            Box(new Vector3(size.x, 1f, size.z), wall, _in, c + new Vector3(0, .5f, 0), null, true);
            if (tall) Box(new Vector3(Mathf.Max(.07f, size.x * .25f), 2.6f, Mathf.Max(.07f, size.z * .25f)), glass, _in, c + new Vector3(0, 2.3f, 0), null, false);
            if (tall) Box(new Vector3(size.x, .14f, size.z), trim, _in, c + new Vector3(0, 3.66f, 0), null, true);
            // Block gets the footprint widened by 0.2 and made 2 taller, centred 1 unit above c,
            // whether or not the tall parts were built.
            Block(c + new Vector3(0, 1f, 0), size + new Vector3(.2f, 2f, .2f), 0f, 1);
        }

        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        static readonly AgentClient.CityFloor[] NoFloors = new AgentClient.CityFloor[0];
        static readonly Vector3 Lift = new Vector3(-9, 0, -9);
        static readonly Vector3 ChatAt = new Vector3(8.6f, 0, -8.75f);

        /// <summary>
        /// Multiline makes ^ match at every line start, so leading 1–6 hashes are removed from each
        /// line along with asterisk runs, double underscores and backticks: "## **Plan**" becomes
        /// "Plan".
        /// </summary>
        static readonly Regex Md = new Regex(@"\*+|__|`|^\s*#{1,6}\s*", RegexOptions.Multiline);

        /// <summary>
        /// A pointer counts as the stick or look pointer only while its id equals the stored id.
        /// </summary>
        bool IsStick(Ptr p) { return p.id == _stickId; }
        bool IsLook(Ptr p) { return p.id == _lookId; }

        class Spot
        {
            public Vector3 pos;
            public float r;
            /// <summary>
            /// Card content is produced on demand by this delegate, returning a title and its
            /// lines.
            /// </summary>
            public Func<(string title, List<string> lines)> card;
            public bool chat;
        }

        class Office
        {
            public string id, name, kind;
            public List<AgentClient.CityRoom> rooms = new List<AgentClient.CityRoom>();
            public AgentClient.CityBuilding b;
            public int agents, work, wait;
            public Vector3 door, top;
        }
        struct Isle { public float x; public float z, rot; public int parent; }
        class Layout
        {
            public float x, z, R;
            public int rings, parent;
            public List<float> spokes = new List<float>();
            public Transform g;
        }
        class Label
        {
            public RectTransform rt;
            public Office o;
            public Vector3 pos;
            public RectTransform dots;
            public Text text;
        }
        class Walker
        {
            public Transform r;
            public Animation an;
            public Vector3 a, b;
            public float t, dir, speed, pause, ph;
        }
        class Idler
        {
            public Transform r;
            public Animation an;
            public float ph;
            public bool wait;
        }
        struct Slot
        {
            public float x, z, lx, lz, ang, r, cx, cz;
            public int ring, j;
        }

        /// <summary>
        /// One pointer sample: id, position and movement delta, with flags for press start, release
        /// and whether it came from the mouse.
        /// </summary>
        struct Ptr { public int id; public Vector2 pos, delta; public bool began, ended, mouse; }
    }
}
