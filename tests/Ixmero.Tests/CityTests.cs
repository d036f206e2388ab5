// The city of agents (issue 8): each job run from CityScreen.Show with the AgentClient the start class built, against
// the brain stand-in; input through the stand-in's devices, state read back from the screen's own objects.
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixmero.Tests
{
    public class CityTests
    {
        /// <summary>The program booted against the brain stand-in, with the city opened through CityScreen.Show.</summary>
        sealed class City : IDisposable
        {
            public readonly Brain B = new Brain();
            public readonly World W = new World();
            public readonly AgentClient Client;
            public readonly CityScreen Screen;
            /// <summary>
            /// Main and Ambient are read before CityScreen.Show, while the program's own view is
            /// still in place. The escape test checks that closing the city gives both back.
            /// </summary>
            public readonly Camera Main;
            public readonly AmbientMode Ambient;

            public City()
            {
                PlayerPrefs.SetString(AgentClient.BrainUrlKey, B.Url);
                W.Boot();
                Client = Object.FindFirstObjectByType<IxmeroFace>().GetComponent<AgentClient>();
                // Client.Brain stays empty until the client has reached the brain. The test fails
                // here if that never happens within RunUntil's limit.
                Assert.True(W.RunUntil(() => Client.Brain != ""));
                Main = Camera.main;
                Ambient = RenderSettings.ambientMode;
                CityScreen.Show(Client);
                Screen = Object.FindFirstObjectByType<CityScreen>();
                // The lots are built only once the screen has its data from the brain, so the
                // constructor waits for one of them. The extra second then lets the first layout
                // and camera placement settle before any test reads positions.
                Assert.True(W.RunUntil(() => Get("CityWorld/CityContent/Lot dev") != null));
                W.Step(1);
            }

            /// <summary>
            /// Paths are relative to the screen's transform, so Get gives null for anything not
            /// built yet or already destroyed. Office relies on this: it is null outside an office.
            /// </summary>
            public Transform Get(string path) => Screen.transform.Find(path);
            public Transform Office => Get("CityWorld/Office");
            public Camera Cam => Get("CityWorld/CityCamera").GetComponent<Camera>();
            public Transform Player => Get("CityWorld/Player");
            /// <summary>
            /// The label text carries a count in a colour tag after the building's name, for
            /// example "Разработка  &lt;color=#8a93a3&gt;4&lt;/color&gt;". That is why labels are
            /// matched with StartsWith. When no label matches, FirstOrDefault gives null.
            /// </summary>
            public RectTransform Label(string name) => (RectTransform)Get("CityCanvas/Labels").Cast<Transform>()
                .FirstOrDefault(l => l.Find("Name").GetComponent<Text>().text.StartsWith(name));
            /// <summary>
            /// While the card is hidden this gives null. Otherwise it gives all of the card's
            /// texts, inactive ones included, joined by "|", which is the form the card assertions
            /// compare against.
            /// </summary>
            public string Card => Get("CityCanvas/Card").gameObject.activeSelf ? Texts(Get("CityCanvas/Card")) : null;
            /// <summary>
            /// A null transform gives an empty string, so callers can use Contains on the result
            /// without checking for null first.
            /// </summary>
            public static string Texts(Transform t) => t == null ? "" : string.Join("|", t.GetComponentsInChildren<Text>(true).Select(x => x.text));

            /// <summary>A mouse click at a screen point: pressed in one frame, released in the next.</summary>
            public void Click(Vector2 at)
            {
                InputState.MoveMouse(at); W.Step(0.05f);
                InputState.PressMouse(); W.Step(0.05f);
                InputState.ReleaseMouse(); W.Step(0.05f);
            }
            public void Click(RectTransform rt)
            {
                // GetWorldCorners fills the corners in order from bottom-left, so c[0] and c[2]
                // are opposite corners and their midpoint is the rect's centre.
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                Click((Vector2)(c[0] + c[2]) / 2f);
            }
            /// <summary>
            /// The world point is projected through the city's own camera, because Camera.main is
            /// switched off while the city is open.
            /// </summary>
            public void Click(Vector3 world) => Click((Vector2)Cam.WorldToScreenPoint(world));
            /// <summary>
            /// The key is held for the given number of seconds and then released. The extra 0.1 s
            /// lets the release register before the caller checks anything.
            /// </summary>
            public void Keys(Key key, float seconds) { InputState.PressKey(key); W.Step(seconds); InputState.ReleaseKey(key); W.Step(0.1f); }

            /// <summary>Overview, then a tap on the building's label: the player walks to its door and goes in.</summary>
            public void Enter(string label)
            {
                // The label tap comes after the overview is switched on and has had two seconds to
                // rise, the same order the label test uses.
                Click((RectTransform)Get("CityCanvas/View3D"));
                W.Step(2);
                Click(Label(label));
                // Walking to the door takes frames, so the method waits for the office to appear
                // and then gives it one more second to settle.
                Assert.True(W.RunUntil(() => Office != null));
                W.Step(1);
            }

            /// <summary>
            /// The world is disposed before the brain, so the client stops while the server it
            /// talks to is still up.
            /// </summary>
            public void Dispose() { W.Dispose(); B.Dispose(); }
        }

        /// <summary>
        /// Fixed base point that the office and studio checks add their local offsets to, both for
        /// clicks on the floor and for where the player should stand.
        /// </summary>
        static readonly Vector3 InAt = new Vector3(0f, 0f, -3000f);

        [Fact]
        public void ShowBuildsTheCityFromTheBrainRebuildsOnNewWorkAndEscapeGivesTheScreenBack()
        {
            using var c = new City();
            Assert.Equal("экран: город агентов", c.Client.UiContext);   // the brain is told which screen is open
            Assert.False(c.Main.enabled);
            Assert.True(c.Cam.enabled);
            Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);
            foreach (var id in new[] { "dev", "studio", "research", "secretariat", "calendar", "finance" })
                Assert.NotNull(c.Get("CityWorld/CityContent/Lot " + id));
            // There are seven labels against the six lots listed above. The test pins that count
            // as it stands.
            Assert.Equal(7, c.Get("CityCanvas/Labels").childCount);
            var dev = c.Label("Разработка");
            Assert.Equal("Разработка  <color=#8a93a3>4</color>", dev.Find("Name").GetComponent<Text>().text);
            // The number in the label text and the number of dots must agree: both are 4 here.
            Assert.Equal(4, dev.Find("Dots").childCount);

            // a team job sets the dev office's Ixmero working: a layout change, so the city is built anew
            var content = c.Get("CityWorld/CityContent");
            c.Client.OfficeDo("start", "goal", "собрать отчёт", null);
            // A rebuild is detected by identity. CityContent must become a different object from
            // the one captured before the change, not the same object with new children.
            Assert.True(c.W.RunUntil(() => !ReferenceEquals(c.Get("CityWorld/CityContent"), content)));
            c.W.Step(0.1f);
            var blue = new Color(0x3D / 255f, 0x95 / 255f, 1f);
            // GetComponentsInChildren(true) also checks inactive dots, so the assertion only needs
            // one dot in that colour to exist.
            Assert.Contains(c.Label("Разработка").Find("Dots").GetComponentsInChildren<Image>(true), d => d.color == blue);

            // One short Escape closes the city. Everything checked afterwards is undone within
            // that one press and the step after it. The canvas is only disabled, not destroyed,
            // since Get still finds it.
            c.Keys(Key.Escape, 0.05f);
            Assert.False(CityScreen.IsOpen);
            Assert.True(c.Main.enabled);
            Assert.False(c.Get("CityCanvas").GetComponent<Canvas>().enabled);
            Assert.Equal(c.Ambient, RenderSettings.ambientMode);
            Assert.Equal("экран: разговор с Ixmero", c.Client.UiContext);
            // A second Show after a close must open the city again and set the context back.
            CityScreen.Show(c.Client);
            Assert.True(CityScreen.IsOpen);
            Assert.Equal("экран: город агентов", c.Client.UiContext);
        }

        [Fact]
        public void WalksByKeysStickAndMouseZoomsAndTogglesTheOverview()
        {
            using var c = new City();
            // Drops the height, so that movement is measured along the ground only.
            Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
            var p0 = c.Player.position;
            // "Ahead" is taken from the camera's facing at the start. A held W must carry the
            // player more than 3 units that way in one second.
            var ahead = Flat(c.Cam.transform.forward).normalized;
            c.Keys(Key.W, 1f);
            Assert.True(Vector3.Dot(c.Player.position - p0, ahead) > 3f);

            // a finger in the lower left takes the stick; dragging it up walks away from the camera
            p0 = c.Player.position;
            ahead = Flat(c.Cam.transform.forward).normalized;
            // Touch 1 begins in the lower left at (300, 400) and then moves 200 pixels up. The
            // knob ends at 130 rather than 200, and it must return to zero once the touch ends.
            InputState.Touch(1, new Vector2(300, 400)); c.W.Step(0.1f);
            InputState.Touch(1, new Vector2(300, 600)); c.W.Step(1f);
            var knob = (RectTransform)c.Get("CityCanvas/Stick/Knob");
            Assert.Equal(130f, knob.anchoredPosition.y, 1);
            Assert.True(Vector3.Dot(c.Player.position - p0, ahead) > 3f);
            InputState.EndTouch(1); c.W.Step(0.1f);
            Assert.Equal(Vector2.zero, knob.anchoredPosition);

            // a mouse drag elsewhere turns the view; the wheel zooms out
            var look = c.Cam.transform.forward;
            // The drag uses button 1 and ten moves of 20 pixels, 200 pixels across in about half a
            // second. The view must turn by more than 10 degrees.
            InputState.MoveMouse(new Vector2(800, 1200)); InputState.PressMouse(1); c.W.Step(0.1f);
            for (int i = 1; i <= 10; i++) { InputState.MoveMouse(new Vector2(800 + i * 20, 1200)); c.W.Step(0.05f); }
            InputState.ReleaseMouse(1); c.W.Step(0.1f);
            Assert.True(Vector3.Angle(look, c.Cam.transform.forward) > 10f);
            float near = Vector3.Distance(c.Cam.transform.position, c.Player.position);
            // A negative scroll of 240 must move the camera more than 2 units further from the
            // player within two seconds.
            InputState.Scroll(new Vector2(0, -240)); c.W.Step(2f);
            Assert.True(Vector3.Distance(c.Cam.transform.position, c.Player.position) > near + 2f);

            // the 3D button lifts the camera over the whole city and hides the stick, and brings it back
            c.Click((RectTransform)c.Get("CityCanvas/View3D")); c.W.Step(3);
            // Heights above 30 and below 12 tell the overview and the street view apart. The stick
            // is hidden only in the overview.
            Assert.True(c.Cam.transform.position.y > 30f);
            Assert.False(c.Get("CityCanvas/Stick").gameObject.activeSelf);
            c.Click((RectTransform)c.Get("CityCanvas/View3D")); c.W.Step(3);
            Assert.True(c.Cam.transform.position.y < 12f);
            Assert.True(c.Get("CityCanvas/Stick").gameObject.activeSelf);
        }

        [Fact]
        public void TappingALabelOrABuildingWalksThereAndShowsItsCard()
        {
            using var c = new City();
            // The overview is switched on before the label is tapped, and Card is polled because
            // the card shows only when the walk ends near the lot.
            c.Click((RectTransform)c.Get("CityCanvas/View3D")); c.W.Step(2);
            c.Click(c.Label("Финансы"));
            Assert.True(c.W.RunUntil(() => c.Card != null));
            Assert.Equal("Финансы|<b>ещё не звали:</b> Расходы", c.Card);
            Assert.True(Vector3.Distance(c.Player.position, c.Get("CityWorld/CityContent/Lot finance").position) < 6f);

            c.Click((RectTransform)c.Get("CityCanvas/View3D")); c.W.Step(2);
            var lot = c.Get("CityWorld/CityContent/Lot calendar");
            // The building is hit at its collider's centre. TransformPoint turns that centre from
            // the lot's local space into world space before Click projects it onto the screen.
            c.Click(lot.TransformPoint(lot.GetComponent<BoxCollider>().center));
            Assert.True(c.W.RunUntil(() => c.Card != null));
            Assert.Equal("Календарь|<b>вакансия:</b> Календарь", c.Card);
        }

        [Fact]
        public void ProjectOfficeHasItsBoardTeamCardsAndTeamChat()
        {
            using var c = new City();
            c.Enter("Разработка");
            Assert.Equal("экран: город агентов, офис проекта в «Разработке»", c.Client.UiContext);
            // the team comes from /office: table seats, Codex's bench ("не найден" without its CLI), the store, role desks
            Assert.True(c.W.RunUntil(() => City.Texts(c.Get("CityCanvas/OfficeLabels")).Contains("Codex|не найден")));
            // Once the late label has arrived, the whole set is read once and each expected
            // name|state pair must appear somewhere in it.
            var labels = City.Texts(c.Get("CityCanvas/OfficeLabels"));
            foreach (var l in new[] { "Ixmero|директор", "Claude|нет ключа", "Склад|пусто", "Gemini|вакансия", "Ixmero|ещё не звали" })
                Assert.Contains(l, labels);
            // With no project set, the board's text begins with "Проекта нет".
            Assert.StartsWith("Проекта нет|", City.Texts(c.Office.Find("BoardText")));
            Assert.Equal("Чат команды|плана ещё нет|Пока тихо: команда ещё не получала задачу", City.Texts(c.Office.Find("ChatWallText")));
            // the player comes in by the terminal, whose card shows
            Assert.StartsWith("Ixmero|<b>сейчас:</b> ждёт задачу", c.Card);

            // the board follows the brain's goal
            c.Client.OfficeDo("set", "goal", "вырастить сад", null);
            // The null-conditional is needed because the Goal child may not exist until the board
            // has redrawn for the new goal.
            Assert.True(c.W.RunUntil(() => c.Office.Find("BoardText/Goal")?.GetComponent<Text>().text == "вырастить сад"));

            // a tap on the floor before the chat wall walks there and opens the team chat; × closes it
            c.Click(InAt + new Vector3(8.6f, 0.12f, -6.75f));
            // TeamChat may not exist before it is first opened, so a null counts as not yet open.
            Assert.True(c.W.RunUntil(() => c.Get("CityCanvas/TeamChat")?.gameObject.activeSelf == true));
            c.Click((RectTransform)c.Get("CityCanvas/TeamChat/Close"));
            // The close button works at once, with no frame stepped in between.
            Assert.False(c.Get("CityCanvas/TeamChat").gameObject.activeSelf);

            // walking back out through the door leaves the office
            InputState.PressKey(Key.S);
            Assert.True(c.W.RunUntil(() => c.Office == null, 10));
            InputState.ReleaseKey(Key.S);
            Assert.Equal("экран: город агентов", c.Client.UiContext);
            Assert.True(Vector3.Distance(c.Player.position, c.Get("CityWorld/CityContent/Lot dev").position) < 8f);
        }

        [Fact]
        public void StudioHasFloorsALiftAndFollowsTheBrain()
        {
            using var c = new City();
            c.Enter("Студия");
            Assert.Equal("экран: город агентов, внутри Студии", c.Client.UiContext);
            // The floor buttons are listed top floor first, so Floor1 comes before Floor0.
            Assert.Equal(new[] { "Floor1", "Floor0" }, c.Get("CityCanvas/Floors").Cast<Transform>().Select(t => t.name));
            Assert.Equal("Эфир|этаж 1 из 2|Сейчас тихо|Журнал пуст: студию ещё не звали", City.Texts(c.Office.Find("BoardText")));
            Assert.Contains("Ведущая|ещё не звали|Чат эфира|ещё не звали|Музыка|ещё не звали", City.Texts(c.Get("CityCanvas/OfficeLabels")));

            c.Click((RectTransform)c.Get("CityCanvas/Floors/Floor1"));
            // Floor1 is the second of two floors. Choosing it redraws the board and the labels,
            // and puts the player within half a unit of the lift point on that floor.
            Assert.StartsWith("Монтаж|этаж 2 из 2|", City.Texts(c.Office.Find("BoardText")));
            Assert.Equal("Монтажёр|ещё не звали", City.Texts(c.Get("CityCanvas/OfficeLabels")));
            Assert.True(Vector3.Distance(c.Player.position, InAt + new Vector3(-9f, 0f, -7.2f)) < 0.5f);

            // a show goes on air: the board's line changes in place, and the live room lights its sign
            var board = c.Office.Find("BoardText");
            using (var http = new HttpClient())
                http.Send(new HttpRequestMessage(HttpMethod.Post, c.B.Url + "/live/" + PlayerPrefs.GetString("argus_user_id") + "/cue")
                    { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["text"] = "@sad привет" }) }).EnsureSuccessStatusCode();
            Assert.True(c.W.RunUntil(() => board.Find("Now").GetComponent<Text>().text == "Сейчас: эфир @sad"));
            c.Click((RectTransform)c.Get("CityCanvas/Floors/Floor0"));
            Assert.Contains("Ведущая|работает", City.Texts(c.Get("CityCanvas/OfficeLabels")));
            // The sign is found by its local position, to within 0.01 units (a squared distance of
            // 1e-4).
            var sign = c.Office.Cast<Transform>().Select(t => t.GetComponent<MeshRenderer>()).First(r => r != null && (r.transform.localPosition - new Vector3(0, 4.95f, -8.7f)).sqrMagnitude < 1e-4f);
            Assert.Equal(new Color(1f, 0x2E / 255f, 0x4D / 255f), sign.sharedMaterial.GetColor("_BaseColor"));

            // Back leaves the office with no frame stepped, and the floor buttons are hidden.
            c.Click((RectTransform)c.Get("CityCanvas/Back"));
            Assert.Null(c.Office);
            Assert.False(c.Get("CityCanvas/Floors").gameObject.activeSelf);
        }

        // --- rules the jobs rest on ---

        [Fact]
        public void ARepaintCarriesTheNewNameWithoutRebuilding()
        {
            using var c = new City();
            var content = c.Get("CityWorld/CityContent");
            c.Client.OfficeDo("set", "project", "Лунный сад", null);
            // If the label never appears within five seconds, the failure message lists all label
            // texts.
            Assert.True(c.W.RunUntil(() => c.Label("Лунный сад") != null, 5), City.Texts(c.Get("CityCanvas/Labels")));
            // Assert.Same proves that a rename only repaints the existing content and does not
            // rebuild it.
            Assert.Same(content, c.Get("CityWorld/CityContent"));
        }

        [Fact]
        public void FlowerBedsNeverOverlap()
        {
            using var c = new City();
            // Beds are picked out as meshes named "disc" with 96 vertices. Each one's radius is
            // its mesh bounds' x extent, and its centre is its local position on the island.
            var beds = c.Get("CityWorld/CityContent/Isle0").GetComponentsInChildren<MeshFilter>()
                .Where(f => f.sharedMesh.name == "disc" && f.sharedMesh.vertexCount == 96)
                .Select(f => (p: f.transform.localPosition, r: f.sharedMesh.bounds.extents.x)).ToList();
            Assert.True(beds.Count > 5);
            // Each pair is checked once (j < i), on the ground plane only. Beds that just touch,
            // with distance equal to the sum of the radii, still pass.
            for (int i = 0; i < beds.Count; i++)
                for (int j = 0; j < i; j++)
                    Assert.True(Vector2.Distance(new Vector2(beds[i].p.x, beds[i].p.z), new Vector2(beds[j].p.x, beds[j].p.z)) >= beds[i].r + beds[j].r);
        }
    }
}
