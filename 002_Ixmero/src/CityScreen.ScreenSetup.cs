/*
 * Builds and runs the city screen: islands on rings around a central plaza, office labels, an info
 * card and a full swap of scene lighting and cameras. IsleAt creates islands lazily and caches
 * them, and SlotOf turns a global slot index into world coordinates on its island. Enter hides the
 * other cameras, root canvases and lights, and saves the render settings. Exit restores exactly
 * what Enter recorded. Ask fetches city data through the client, and Apply turns it into Office
 * records with ToOffice. Apply then compares a signature to choose between repainting labels with
 * Paint and a full Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Ixmero
{
    public partial class CityScreen : MonoBehaviour
    {
        // ---- мир ------------------------------------------------------------
        // остров 0 - площадь в центре; кольцо k≥1 вмещает 6k островов
        private Isle IsleAt(int j)
        {
            // Grows the cache up to index j. Each new island picks its parent by scanning all
            // earlier ones, so islands must be created strictly in index order and never out of
            // sequence.
            while (_isleCache.Count <= j)
            {
                int idx = _isleCache.Count;
                Isle I = new Isle { parent = -1 };
                if (idx > 0)
                {
                    // k becomes the position inside the ring. For idx=8: k=7, which is at least 6,
                    // so k=1, ring=2 and cap=12, making island 8 the second island of ring 2.
                    int k = idx - 1, ring = 1, cap = 6;
                    while (k >= cap) { k -= cap; ring++; cap = 6 * ring; }
                    // чётные кольца сдвинуты на полшага
                    float a0 = (k + ((ring % 2 == 1) ? 0f : 0.5f)) / cap * Mathf.PI * 2 + 3 * Mathf.PI / 4;
                    // Island 8 gives a0 = (1+0.5)/12·2π + 3π/4 = π, so it sits at x = -2·IsleD, z
                    // = 0.
                    I.x = Mathf.Cos(a0) * IsleD * ring; I.z = Mathf.Sin(a0) * IsleD * ring;
                    I.parent = 0;   // по умолчанию родитель - площадь
                    // The parent is the nearest earlier island. A later candidate must be more
                    // than 1 unit closer to replace the current one, so near-ties keep the lower
                    // index, with the plaza (0) first.
                    float best = float.MaxValue;
                    for (int q = 0; q < idx; q++)
                    {
                        Isle P = _isleCache[q];
                        float dd = Mathf.Sqrt((P.x - I.x) * (P.x - I.x) + (P.z - I.z) * (P.z - I.z));
                        if (dd < best - 1f)
                        { best = dd; I.parent = q; }
                    }
                    Isle par = _isleCache[I.parent];
                    // к родителю местной осью (+Z его кольца), со сдвигом веера:
                    // иначе первый остров нового кольца встаёт носом ровно в нос
                    // первого острова родителя, то есть в чужую улицу
                    I.rot = Mathf.Atan2(par.z - I.z, par.x - I.x) - Mathf.PI / 4 - Mathf.PI / 6;
                }
                // The island is appended only after its parent is chosen, so idx always equals its
                // list index.
                _isleCache.Add(I);
            }
            return _isleCache[j];
        }

        /// <summary>
        /// Splits global slot i into island j = i / Cap and local slot i - j·Cap. LocalSlot
        /// supplies the local angle, ring and radius, and the island's rot turns that fan. The
        /// result carries both world and island-local coordinates plus the island centre.
        /// </summary>
        private Slot SlotOf(int i)
        {
            int j = i / Cap;
            Isle I = IsleAt(j);
            var (l0, ring, rr) = LocalSlot(i - j * Cap);
            float l = l0 + I.rot;
            float lx = Mathf.Cos(l) * rr, lz = Mathf.Sin(l) * rr;
            return new Slot { x = I.x + lx, z = I.z + lz, lx = lx, lz = lz, ang = l, ring = ring, r = rr, j = j, cx = I.x, cz = I.z };
        }

        /// <summary>
        /// Returns ceil(n / Cap) islands. It returns at least 1, so n = 0 still yields the plaza
        /// island.
        /// </summary>
        private static int IslesFor(int n) { return Mathf.Max(1, Mathf.CeilToInt(n / (float)Cap)); }

        // число колец j-го острова по занятым местам, не меньше 1
        private static int RingsOn(int j, int n)
        {
            // m is how many slots of island j are occupied, capped at Cap. An island past the
            // occupied ones gives m ≤ 0 and falls back to 1. Otherwise the ring of the last
            // occupied slot (m-1) is returned.
            int m = Mathf.Min(Cap, n - j * Cap);
            return m <= 0 ? 1 : LocalSlot(m - 1).Item2;
        }

        /// <summary>
        /// Buckets an agent count: 0–1 gives 0, 2–5 gives 1, 6–20 gives 2, 21–99 gives 3, and
        /// larger counts give 4. Apply's signature uses this, so changes inside a bucket don't
        /// force a rebuild.
        /// </summary>
        private static int SizeOf(int n) { return n <= 1 ? 0 : n <= 5 ? 1 : n <= 20 ? 2 : n <= 99 ? 3 : 4; }

        /// <summary>
        /// Unpacks a 0xRRGGBB value into a Color with alpha 1. Bits above the low 24 are ignored.
        /// </summary>
        private static Color H(uint hex)
        {
            return new Color(((hex >> 16) & 0xFF) / 255f, ((hex >> 8) & 0xFF) / 255f, (hex & 0xFF) / 255f);
        }

        // вид офиса: по таблице id, иначе эвристика
        private static string KindOf(AgentClient.CityBuilding b)
        {
            string k;
            // A null id is looked up as an empty string. A table hit wins over both fallbacks
            // below.
            if (AreaKind.TryGetValue(b.id ?? "", out k)) return k;
            if (b.id == "office:social") return "media";
            return b.kind == "office" ? "code" : "other";
        }

        private static Office ToOffice(AgentClient.CityBuilding b)
        {
            // Buildings of kind "hq" keep that kind. Every other building is classified by KindOf.
            Office O = new Office { id = b.id, name = b.title, kind = b.kind == "hq" ? "hq" : KindOf(b), b = b };
            // Null floors and null rooms are skipped, so rooms holds only real entries.
            if (b.floors != null)
                foreach (AgentClient.CityFloor fl in b.floors)
                    if (fl?.rooms != null) O.rooms.AddRange(fl.rooms.Where(x => x != null));
            // One agent is counted per room. work counts rooms in state "working" and wait counts
            // rooms in state "failed".
            O.agents = O.rooms.Count;
            O.work = O.rooms.Count(r => r.state == "working");
            O.wait = O.rooms.Count(r => r.state == "failed");
            return O;
        }

        // ---- вход / выход ---------------------------------------------------
        private void Enter()
        {
            // A repeated Enter while already open does nothing, so the saved settings aren't
            // overwritten by the city's own.
            if (_open) return;
            _open = true;
            // The world and UI are built only on the first Enter.
            if (_world == null) BuildShell();
            _world.gameObject.SetActive(true);
            _canvas.enabled = true;
            _offCams.Clear();
            // Only cameras that were enabled are switched off and recorded, so Exit re-enables
            // just these and leaves previously disabled ones off.
            foreach (Camera cm in Camera.allCameras)
                if (cm != _cam && cm.enabled) { cm.enabled = false; _offCams.Add(cm); }
            _offCanvases.Clear();
            // Only root canvases are handled, because nested canvases follow their root. Inactive
            // objects are not found at all.
            foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c != _canvas && c.isRootCanvas && c.enabled) { c.enabled = false; _offCanvases.Add(c); }
            _offLights.Clear();
            foreach (Light l in FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (l != _sun && l.enabled) { l.enabled = false; _offLights.Add(l); }
            // These values are saved before CityLook overwrites them. Exit writes them back.
            _ambMode = RenderSettings.ambientMode;
            _ambSky = RenderSettings.ambientSkyColor;
            _ambEq = RenderSettings.ambientEquatorColor;
            _ambGround = RenderSettings.ambientGroundColor;
            _fog = RenderSettings.fog;
            _rsSun = RenderSettings.sun;
            CityLook();
            UniversalRenderPipelineAsset uas = UniversalRenderPipeline.asset;
            // The shadow distance is saved only when a URP asset exists. Exit restores it under
            // the same condition.
            if (uas != null) { _shadowDist = uas.shadowDistance; uas.shadowDistance = 160f; }
            _client?.SetUiContext("экран: город агентов");
            // With no built content yet, Apply(null) lays out an empty city so the screen shows
            // something before the first load arrives.
            if (_content == null) Apply(null);
            _pollAt = 0;
            SetOverview(false);
            _camTarget = _viewC;
            // The camera starts 2.35 view radii away, but never closer than 60.
            _dist = Mathf.Max(_viewR * 2.35f, 60f);
            if (_player != null)
            {
                Vector3 f = _player.forward;
                // The yaw is the heading of the reversed player forward. For example, f = (0,0,1)
                // gives Atan2(0,-1) = 180°.
                _yaw = Mathf.Atan2(-f.x, -f.z) * Mathf.Rad2Deg;
            }
        }

        private void Exit()
        {
            if (!_open) return;
            // The office is left while _open is still true, before the rest of the teardown.
            if (_inside) LeaveOffice();
            _open = false;
            HideCard();
            StickRelease();
            _lookId = None;
            _world.gameObject.SetActive(false);
            _canvas.enabled = false;
            // Null checks cover objects that were destroyed while the city was open.
            foreach (Camera c in _offCams) if (c != null) c.enabled = true;
            foreach (Canvas c in _offCanvases) if (c != null) c.enabled = true;
            foreach (Light l in _offLights) if (l != null) l.enabled = true;
            RenderSettings.ambientMode = _ambMode;
            RenderSettings.ambientSkyColor = _ambSky;
            RenderSettings.ambientEquatorColor = _ambEq;
            RenderSettings.ambientGroundColor = _ambGround;
            RenderSettings.fog = _fog;
            RenderSettings.sun = _rsSun;
            UniversalRenderPipelineAsset uas = UniversalRenderPipeline.asset;
            if (uas != null && _shadowDist >= 0) uas.shadowDistance = _shadowDist;
            _client?.SetUiContext("экран: разговор с Ixmero");
        }

        private void CityLook()
        {
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = H(0xCFE3F7) * 1.05f;
            RenderSettings.ambientEquatorColor = H(0xD9D2C8) * 0.95f;
            RenderSettings.ambientGroundColor = H(0x8A7A66) * 0.80f;
            RenderSettings.fog = false;
            RenderSettings.sun = _sun;
        }

        private void BuildShell()
        {
            // DontDestroyOnLoad only takes effect in play mode, so it is skipped otherwise.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);
            // ---------------- мир ----------------
            _world = new GameObject("CityWorld").transform;
            _world.SetParent(transform, false);
            GameObject camGo = new GameObject("CityCamera");
            camGo.transform.SetParent(_world, false);
            _cam = camGo.AddComponent<Camera>();
            // The camera, sun and post-processing volume are all restricted to Layer. City objects
            // therefore must live on that layer to be drawn, lit and graded.
            _cam.cullingMask = 1 << Layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = H(0xBFE0FF);
            _cam.nearClipPlane = 0.3f;
            _cam.farClipPlane = 2500f;
            // A depth of 50 makes this camera render after cameras with lower depth.
            _cam.depth = 50;
            UniversalAdditionalCameraData cd = _cam.GetUniversalAdditionalCameraData();
            cd.renderPostProcessing = true;
            cd.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            cd.volumeLayerMask = 1 << Layer;
            cd.renderShadows = true;
            GameObject sunGo = new GameObject("CitySun");
            sunGo.transform.SetParent(_world, false);
            _sun = sunGo.AddComponent<Light>();
            _sun.type = LightType.Directional;
            _sun.color = H(0xFFE6C4);
            _sun.intensity = 1.65f;
            _sun.shadows = LightShadows.Soft;
            _sun.shadowStrength = 0.72f;
            _sun.shadowBias = 0.04f;
            _sun.shadowNormalBias = 0.3f;
            _sun.cullingMask = 1 << Layer;
            sunGo.transform.rotation = Quaternion.LookRotation(new Vector3(60f, -90f, -40f).normalized);
            // своё тонирование у этой сцены: глобальный объём на слое города
            GameObject look = new GameObject("CityLook");
            look.transform.SetParent(_world, false);
            look.layer = Layer;
            // The volume is global, so its profile applies everywhere on Layer. Priority 50 lets
            // it win over lower-priority volumes on that layer.
            Volume vol = look.AddComponent<Volume>();
            vol.isGlobal = true;
            vol.priority = 50;
            // The profile is created in code at runtime rather than loaded as an asset.
            VolumeProfile prof = ScriptableObject.CreateInstance<VolumeProfile>();
            Bloom bl = prof.Add<Bloom>(true);
            bl.intensity.Override(0.55f); bl.threshold.Override(1.0f); bl.scatter.Override(0.62f);
            Tonemapping tm = prof.Add<Tonemapping>(true);
            tm.mode.Override(TonemappingMode.Neutral);
            ColorAdjustments ca = prof.Add<ColorAdjustments>(true);
            ca.postExposure.Override(0.15f);
            ca.saturation.Override(12f);
            ca.contrast.Override(6f);
            Vignette vg = prof.Add<Vignette>(true);
            vg.intensity.Override(0.16f); vg.smoothness.Override(0.5f);
            vol.profile = prof;
            // градиент неба: горизонт - зенит - верх
            Texture2D tex = new Texture2D(2, 256, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color top = H(0x7FC0F5), zen = H(0xBFE0FF), hor = H(0xF3E9FF);
            for (int yy = 0; yy < 256; yy++)
            {
                // a runs from 0 at the bottom row to 1 at the top. At a = 0.45 both branches give
                // exactly zen, so the two blends meet without a jump.
                float a = yy / 255f;
                Color c = a > 0.45f ? Color.Lerp(zen, top, (a - 0.45f) / 0.55f) : Color.Lerp(hor, zen, a / 0.45f);
                tex.SetPixel(0, yy, c);
                tex.SetPixel(1, yy, c);
            }
            tex.Apply();
            // The sky sphere is scaled to 4000, does not receive shadows and is moved onto the
            // city layer below.
            GameObject sky = Mk(CityGeo.Sphere, Fade(Color.white, 1, tex), _world, Vector3.zero, Vector3.one * 4000f);
            sky.name = "Sky";
            sky.GetComponent<MeshRenderer>().receiveShadows = false;
            _skyDome = sky.transform;
            sky.layer = Layer;
            BuildUi();
        }

        private void BuildUi()
        {
            // An event system is ensured so the buttons created here can receive clicks.
            ChatUI.EnsureEventSystem();
            GameObject canvasGo = new GameObject("CityCanvas");
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 30;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The reference resolution is portrait 1080×1920, and matchWidthOrHeight 1 scales the
            // UI by screen height only.
            scaler.referenceResolution = new Vector2(1080, 1920);
            scaler.matchWidthOrHeight = 1f;
            canvasGo.AddComponent<GraphicRaycaster>();
            _font = ChatUI.UiFont();
            RectTransform root = canvasGo.GetComponent<RectTransform>();
            // The label root stretches over the whole canvas, and each office label is parented
            // under it.
            _labelRoot = new GameObject("Labels", typeof(RectTransform)).GetComponent<RectTransform>();
            _labelRoot.SetParent(root, false);
            _labelRoot.anchorMin = Vector2.zero; _labelRoot.anchorMax = Vector2.one;
            _labelRoot.offsetMin = _labelRoot.offsetMax = Vector2.zero;
            RectTransform back = ChatUI.Panel(root, "Back", new Vector2(0, 1), new Vector2(0, 1), new Vector2(120, 120), new Vector2(96, -96), new Color(0.08f, 0.10f, 0.14f, 0.55f));
            // The top-left panel gets a button that calls Back. The top-right panel toggles the
            // overview flag.
            back.gameObject.AddComponent<Button>().onClick.AddListener(Back);
            Text arrow = ChatUI.Text(back, "Arrow", _font, 64, TextAnchor.MiddleCenter, Color.white);
            Stretch(arrow.rectTransform);
            arrow.text = "←";
            RectTransform ov = ChatUI.Panel(root, "View3D", new Vector2(1, 1), new Vector2(1, 1), new Vector2(120, 120), new Vector2(-96, -96), new Color(0.08f, 0.10f, 0.14f, 0.55f));
            ov.gameObject.AddComponent<Button>().onClick.AddListener(() => SetOverview(!_overview));
            _btn3d = ov.GetComponent<Image>();
            Text ovLabel = ChatUI.Text(ov, "Label", _font, 44, TextAnchor.MiddleCenter, Color.white);
            ovLabel.fontStyle = FontStyle.Bold;
            Stretch(ovLabel.rectTransform);
            ovLabel.text = "3D";
            _stickBase = new GameObject("Stick", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _stickBase.SetParent(root, false);
            _stickBase.anchorMin = _stickBase.anchorMax = Vector2.zero;
            _stickBase.sizeDelta = Vector2.one * (StickR * 2f);
            _stickBase.anchoredPosition = StickHome;
            Image sb = _stickBase.GetComponent<Image>();
            sb.sprite = Dot();
            sb.color = new Color(1f, 1f, 1f, 0.28f);
            // Both stick images have raycastTarget off, so they never block taps on elements
            // beneath them.
            sb.raycastTarget = false;
            _stickKnob = new GameObject("Knob", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _stickKnob.SetParent(_stickBase, false);
            _stickKnob.sizeDelta = Vector2.one * 112f;
            Image skb = _stickKnob.GetComponent<Image>();
            skb.sprite = Dot();
            skb.color = new Color(1f, 1f, 1f, 0.85f);
            skb.raycastTarget = false;
            _card = ChatUI.Panel(root, "Card", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(940, 300), new Vector2(0, 660), new Color(1f, 1f, 1f, 0.94f));
            _cardTitle = ChatUI.Text(_card, "Title", _font, 46, TextAnchor.UpperLeft, H(0x1D2430));
            _cardTitle.fontStyle = FontStyle.Bold;
            Place(_cardTitle.rectTransform, 40, 28, 860, 64);
            _cardBody = ChatUI.Text(_card, "Body", _font, 34, TextAnchor.UpperLeft, H(0x3A4352));
            _cardBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            _cardBody.verticalOverflow = VerticalWrapMode.Overflow;
            Place(_cardBody.rectTransform, 40, 104, 860, 400);
            // The card and the whole canvas start hidden. Enter enables the canvas.
            _card.gameObject.SetActive(false);
            _canvas.enabled = false;
        }

        private static void Stretch(RectTransform rt)
        {
            // Fills the parent rect exactly, with zero offsets.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Anchors the rect to the parent's top-left corner with y measured downward. Place(rt,
            // 40, 28, …) puts it at anchoredPosition (40, -28).
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private void AddLabel(Office o, Vector3 pos, int idx)
        {
            Color acc = KindColor[o.kind];
            RectTransform card = ChatUI.Panel(_labelRoot, "Lab", Vector2.zero, Vector2.zero, new Vector2(300, 84), Vector2.zero, new Color(1f, 1f, 1f, 0.92f));
            card.pivot = new Vector2(0.5f, 0);
            Image strip = ChatUI.Panel(card, "Strip", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 6), new Vector2(0, -3), acc).GetComponent<Image>();
            strip.raycastTarget = false;
            Text name = ChatUI.Text(card, "Name", _font, 30, TextAnchor.UpperCenter, H(0x1D2430));
            name.fontStyle = FontStyle.Bold;
            Place(name.rectTransform, 0, 10, 300, 40);
            RectTransform dots = new GameObject("Dots", typeof(RectTransform)).GetComponent<RectTransform>();
            dots.SetParent(card, false);
            Place(dots, 0, 54, 300, 18f);
            // The idx lambda captures the label's office index for GoTo.
            card.gameObject.AddComponent<Button>().onClick.AddListener(() => GoTo(idx));
            Label L = new Label { rt = card, o = o, pos = pos, dots = dots, text = name };
            _labels.Add(L);
            // Paint fills in the text, dots and size, so a label is correct as soon as it is
            // added.
            Paint(L);
        }

        private void Paint(Label L)
        {
            Office o = L.o;
            // Old dots are destroyed from the last child backward, and repainting rebuilds them
            // from scratch.
            for (int k = L.dots.childCount - 1; k >= 0; k--) Kill(L.dots.GetChild(k).gameObject);
            // The HQ label shows a fixed name. Other offices show their name followed by the agent
            // count in grey rich text.
            L.text.text = o.kind == "hq" ? "Ixmero" : $"{o.name}  <color=#8a93a3>{o.agents}</color>";
            L.text.supportRichText = true;
            // The label width is the text width plus 48, but never less than 170.
            float w = Mathf.Max(170f, L.text.preferredWidth + 48);
            Color acc = KindColor[o.kind];
            // до 12 точек, занятые первыми: молчащие позиции не съедают все
            List<AgentClient.CityRoom> show = o.rooms.OrderBy(r => StateOrder.TryGetValue(r.state ?? "", out int rk) ? rk : 3).Take(12).ToList();
            // Dots sit 18 apart and centred. Five dots give x0 = -36 and positions -36, -18, 0,
            // 18, 36.
            float dx = 18f, x0 = -(show.Count - 1) * dx / 2f;
            for (int ri = 0; ri < show.Count; ri++)
            {
                Color c = show[ri].state switch
                {
                    "working" => acc,
                    "failed" => H(0xFF8A2A),
                    "today" => Color.Lerp(acc, Color.white, 0.55f),
                    _ => H(0xD3D8DF),
                };
                ChatUI.Panel(L.dots, "Dot", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(12, 12), new Vector2(x0 + ri * dx, 0), c).GetComponent<Image>().raycastTarget = false;
            }
            bool empty = show.Count == 0;
            // A label without dots is 62 tall instead of 84, and its text and dot row are
            // re-placed at the new width.
            L.rt.sizeDelta = new Vector2(w, empty ? 62 : 84);
            Place(L.text.rectTransform, 0, 10, w, 40);
            Place(L.dots, 0, 54, w, 18f);
        }

        // карточка офиса: участники, сгруппированные по состоянию
        private void ShowCard(Office o)
        {
            List<string> lines = new List<string>();
            // Lines follow StateRu's order, and states with no rooms produce no line. Rooms whose
            // state is missing from StateRu are not listed.
            foreach (var (key, ru) in StateRu)
            {
                var who = o.rooms.Where(r => r.state == key).Select(r => r.title).ToList();
                if (who.Count > 0) lines.Add("<b>" + ru + ":</b> " + string.Join(", ", who));
            }
            ShowText(o.name, lines);
        }

        private void ShowText(string title, List<string> lines)
        {
            _cardTitle.text = title;
            _cardBody.supportRichText = true;
            _cardBody.text = string.Join("\n", lines);
            // The height is 124 plus 46 per line (at least one line) plus 20. Three lines give 124
            // + 138 + 20 = 282, and the anchored y becomes 60 + 141 = 201.
            float h = 124 + Mathf.Max(1, lines.Count) * 46 + 20;
            _card.sizeDelta = new Vector2(940, h);
            _card.anchoredPosition = new Vector2(0, 60 + h / 2f);
            _card.gameObject.SetActive(true);
        }

        private void HideCard()
        {
            // Clearing _shown lets the same office open its card again. The null check covers a
            // call made before BuildUi has created the card.
            _shown = null;
            if (_card != null) _card.gameObject.SetActive(false);
        }

        // ---- данные ---------------------------------------------------------
        private void Ask()
        {
            // Only one request is in flight at a time, and _asking is cleared in the callback. The
            // result is dropped if the screen closed meanwhile, or if the response is null or not
            // ok.
            if (_client == null || _asking) return;
            _asking = true;
            _client.LoadCity(v =>
            {
                _asking = false;
                if (_open && v != null && v.ok) Apply(v);
            });
        }

        private void Apply(AgentClient.CityView v)
        {
            List<Office> offs = new List<Office>();
            Office hqn = null;
            // Null buildings are skipped. The HQ is kept apart from the office list and always
            // named "Ixmero".
            if (v?.buildings != null)
                foreach (AgentClient.CityBuilding b in v.buildings)
                {
                    if (b == null) continue;
                    if (b.kind == "hq") { hqn = ToOffice(b); hqn.name = "Ixmero"; }
                    else offs.Add(ToOffice(b));
                }
            // Each office contributes its id, size bucket, working count capped at 3, and 0 or 1
            // for any failed rooms. For example, id a with 7 agents, 4 working and none failed
            // gives "a:2:3:0".
            string sig = string.Join("|", offs.Select(o => $"{o.id}:{SizeOf(o.agents)}:{Mathf.Min(o.work, 3)}:{Math.Sign(o.wait)}"));
            // состав на координаты не влияет: обновить надписи и вернуться
            if (sig == _sig && _content != null)
            {
                // An equal signature implies the same ids in the same order, so index k in offs
                // matches index k in _offices. Only the data changes and the placement stays.
                for (int k = 0; k < offs.Count; k++) { _offices[k].name = offs[k].name; _offices[k].agents = offs[k].agents; _offices[k].rooms = offs[k].rooms; _offices[k].work = offs[k].work; _offices[k].wait = offs[k].wait; _offices[k].b = offs[k].b; }
                // On this path only the HQ's rooms are refreshed.
                if (hqn != null) _hq.rooms = hqn.rooms;
                foreach (Label L in _labels) Paint(L);
                if (_inside) InsideDataChanged();
                return;
            }
            // новичок: дорога к нему, камера на него - по списку ДО пересборки
            HashSet<string> known = new HashSet<string>(_offices.Select(o => o.id));
            // The first office whose id is new is recorded as the newcomer. The first real load
            // and the empty Apply(null) give -1 instead, so they never count as newcomers.
            _justBuilt = _hadData && v != null ? offs.FindIndex(o => !known.Contains(o.id)) : -1;
            if (v != null) _hadData = true;
            if (hqn != null) _hq = hqn;
            _offices.Clear();
            _offices.AddRange(offs);
            _sig = sig;
            // Rebuild lays the city out again from the new _offices and _hq.
            Rebuild();
            if (_inside) InsideDataChanged();
        }

        // --- внутреннее ---
        private float Rnd() { return (float)_rng.NextDouble(); }
    }
}
