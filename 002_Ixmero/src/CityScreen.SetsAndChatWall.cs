/*
 * Builds the furniture and props of three studio rooms under _in: a library with a voice booth and
 * music desk, a video room and a film set. Each room writes named stand positions into the
 * caller's spots dictionary as (position, yaw, flag) tuples. Visible boxes are paired with Block
 * calls over slightly larger footprints. Looping callbacks go into _inAnim for the blinking rack
 * lights and the moving camera dolly. The remaining helpers turn OfficeView and OfficeMsg data
 * into chat captions, where Tag and ChatStatus read the shared _ov. ChatWall builds a glowing
 * panel with a world-space canvas listing recent messages, then adds a spot in front of it flagged
 * as the chat spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Ixmero.AgentClient;
using UnityEngine;
using UnityEngine.UI;
using UIText = UnityEngine.UI.Text;

namespace Ixmero
{
    /// <summary>
    /// Процедурный интерьер студии: помещения с мебелью и оборудованием,
    /// точки, где встают герои, и щиток с живым чатом команды.
    /// </summary>
    public partial class CityScreen : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Библиотека: стеллажи с книгами, стойка с огоньками,
        // будка озвучки (голос), пульт (музыка)
        // ------------------------------------------------------------------
        void LibrarySet(Dictionary<string, (Vector3 p, float yaw, bool desk)> spots)
        {
            // All three bookcases share these materials: boards and side panels use shelf, round
            // pieces use wood and ordinary books use paper.
            var shelf = Mat(H(0x6B5A7A), 0.3f);
            var wood = Mat(H(0x2B2F38), 0.6f, 0.4f);
            var paper = Mat(H(0xE8A35A), 0.1f);
            // Each value is the z of one bookcase on the line x = -4.2, and its truncated integer
            // also shifts which books become round.
            foreach (float rz in new float[] { -4.8f, -2.2f, 0.4f })
            {
                var origin = new Vector3(-4.2f, 0, rz);
                // Boards rise 0.62 apart from 0.15 (0.15, 0.77, 1.39, 2.01), and the book rows use
                // the same step so each row stands on a board.
                for (int i = 0; i < 4; ++i)                       // 4 полки × 9 книг
                    Box(new Vector3(5.6f, 0.05f, 0.7f), shelf, _in, origin + new Vector3(0, 0.15f + i * 0.62f, 0));
                foreach (float ex in new float[] { -2.75f, 2.75f })
                    Box(new Vector3(0.06f, 2.2f, 0.7f), shelf, _in, origin + new Vector3(ex, 1.1f, 0));
                for (int row = 0; row < 4; ++row)
                    for (int n = 0; n < 9; ++n)
                    {
                        // Nine books at 0.6 spacing from -2.4 end at 2.4, inside the side panels
                        // at ±2.75.
                        var p = origin + new Vector3(-2.4f + n * 0.6f, 0.18f + row * 0.62f, 0);
                        // (int)rz truncates toward zero to -4, -2 or 0, and the C# remainder keeps
                        // the sign, so a negative sum only matches when it is a multiple of 3.
                        // Example: rz -2.2, n 2, row 0 gives 0 and a round piece, while rz -4.8, n
                        // 0, row 0 gives -1 and a book. Books with odd n get a 4° z tilt.
                        if ((n + row + (int)rz) % 3 == 0)          // «книга в закладке»: кружок торцом перёд
                            Mk(CityGeo.Cyl(0.22f, 0.22f, 0.07f, 20), wood, _in, p + new Vector3(0, 0.22f, 0), euler: new Vector3(90, 0, 0));
                        else
                            Box(new Vector3(0.14f, 0.36f, 0.5f), paper, _in, p + new Vector3(0, 0.18f, 0), euler: new Vector3(0, 0, (n % 2) * 4));
                    }
                // One Block covers the whole bookcase, 0.2 wider and deeper than its boards,
                // instead of one per board or book.
                Block(origin + new Vector3(0, 1, 0), new Vector3(5.8f, 2, 0.9f));
            }
            // --- стойка с огоньками
            var rack = new Vector3(-4.2f, 0, 3.2f);
            Box(new Vector3(1.4f, 2.2f, 0.9f), Mat(H(0x1F2430), 0.5f), _in, rack + new Vector3(0, 1.1f, 0));
            for (int i = 0; i < 8; ++i)
            {
                var strip = Box(new Vector3(1.1f, 0.04f, 0.02f), Glow(H(0x46E0FF), 2), _in,
                    rack + new Vector3(0, 0.35f + i * 0.24f, 0.46f), null, false).GetComponent<Renderer>();
                // on is the material Box was given, and off is made once per strip, so the
                // callback only swaps references.
                var on = strip.sharedMaterial;                   // огоньки мигают вразнобой
                var off = Mat(H(0x2A3340), 0.3f);
                float ph = i * 0.37f;
                // A strip uses on while the wrapped phase is below 0.7, so it is lit for 70% of
                // each 1/0.9 span of t, and ph offsets strips by 0.37. Example: strip 2 has ph
                // 0.74, so it is off at t = 0 and turns on once t*0.9 passes 0.26. The null check
                // keeps the callback off a destroyed renderer.
                _inAnim.Add((t, dt) => { if (strip != null) strip.sharedMaterial = Mathf.Repeat(t * 0.9f + ph, 1f) < 0.7f ? on : off; });
            }
            Block(rack + new Vector3(0, 1, 0), new Vector3(1.5f, 2, 1));
            // --- будка озвучки: стеклянные стены, панели на задней стене, микрофон на стойке
            var booth = new Vector3(4.6f, 0, -3.8f);
            Box(new Vector3(3.6f, 0.08f, 2.8f), Mat(H(0x2A2333), 0.3f), _in, booth + new Vector3(0, 0.04f, 0));     // пол
            Box(new Vector3(3.6f, 2.8f, 0.14f), Mat(H(0x3B3346), 0.1f), _in, booth + new Vector3(0, 1.4f, -1.4f));   // задняя стена
            // i % 3 picks x -1.3, 0 or 1.3, and integer i / 3 picks height 1 or 2, giving a 3×2
            // grid.
            for (int i = 0; i < 6; ++i)                                                                             // панели 3×2
                Box(new Vector3(0.5f, 0.5f, 0.12f), Mat(H(0x5B4A72), 0.05f), _in,
                    booth + new Vector3(-1.3f + i % 3 * 1.3f, 1f + i / 3 * 1f, -1.3f));
            foreach (float sx in new float[] { -1.8f, 1.8f })
                Box(new Vector3(0.12f, 2.8f, 2.8f), Glass(H(0xE8DCFF), 0.25f), _in, booth + new Vector3(sx, 1.4f, 0), null, false);
            // The two front panes cover x -1.8 to -0.4 and 0.4 to 1.8, which leaves a 0.8-wide
            // doorway in the middle.
            Box(new Vector3(1.4f, 2.8f, 0.08f), Glass(H(0xE8DCFF), 0.2f), _in, booth + new Vector3(-1.1f, 1.4f, 1.4f), null, false);
            Box(new Vector3(1.4f, 2.8f, 0.08f), Glass(H(0xE8DCFF), 0.2f), _in, booth + new Vector3(1.1f, 1.4f, 1.4f), null, false);
            Box(new Vector3(3.8f, 0.12f, 0.2f), Mat(H(0x2F3A4C), 0.3f), _in, booth + new Vector3(0, 2.86f, 1.4f));   // притолока
            Box(new Vector3(0.5f, 0.12f, 0.05f), Glow(H(0xFF2E4D), 2), _in, booth + new Vector3(0, 2.6f, 1.52f), null, false); // табло над входом
            Mk(CityGeo.Cyl(0.02f, 0.02f, 1.5f, 6), Mat(Dark, 0.4f), _in, booth + new Vector3(0, 0.75f, -0.1f));     // стойка микрофона
            Mk(CityGeo.Capsule, Mat(H(0x9AA3AD), 0.7f, 0.5f), _in, booth + new Vector3(0, 1.55f, -0.05f),
                new Vector3(0.12f, 0.1f, 0.12f));                                                                   // микрофон
            // Only the two sides and the back get Block calls, and the front with the doorway gets
            // none.
            foreach (float sx in new float[] { -1.8f, 1.8f })
                Block(booth + new Vector3(sx, 1, 0), new Vector3(0.3f, 2, 2.9f));
            Block(booth + new Vector3(0, 1, -1.4f), new Vector3(3.7f, 2, 0.3f));
            // The voice spot is 0.6 behind the booth centre, near the microphone stand, with yaw 0
            // and the flag false.
            spots["voice"] = (booth + new Vector3(0, 0, -0.6f), 0f, false);
            // --- пульт с подсвеченными клавишами
            var desk = new Vector3(4.6f, 0, -0.4f);
            Box(new Vector3(2.6f, 0.8f, 0.9f), Mat(H(0x2F3A4C), 0.4f), _in, desk + new Vector3(0, 0.4f, 0));
            Box(new Vector3(2.5f, 0.06f, 0.85f), Mat(H(0x1D1626), 0.5f), _in, desk + new Vector3(0, 0.83f, 0), euler: new Vector3(-8, 0, 0));
            // Keys sit 0.2 apart from x -1.1, and every fourth one (i 0, 4, 8) is orange. (i*37 %
            // 5 - 2)*0.06 scatters z between -0.12 and 0.12: i 1 gives 0, and i 2 gives 0.12.
            for (int i = 0; i < 12; ++i)
                Box(new Vector3(0.06f, 0.05f, 0.14f), Glow(i % 4 == 0 ? H(0xFF8A2A) : H(0x46E0FF), 2), _in,
                    desk + new Vector3(-1.1f + i * 0.2f, 0.9f, (i * 37 % 5 - 2) * 0.06f), null, false);
            Block(desk + new Vector3(0, 0.5f, 0), new Vector3(2.7f, 1, 1));
            spots["music"] = (desk + new Vector3(0, 0, 1.1f), 180f, false);
        }

        // ------------------------------------------------------------------
        // Видео: экраны шортсов и монтажа, кольцевая лампа с телефоном, диван
        // ------------------------------------------------------------------
        void VideoSet(Dictionary<string, (Vector3 p, float yaw, bool desk)> spots)
        {
            // The shorts screen takes its colour from KindColor's "media" entry, while the editing
            // screen uses a fixed blue.
            var video = KindColor["media"];
            // вертикальный экран шортсов
            var shorts = new Vector3(-3.4f, 0, -5.4f);
            Box(new Vector3(1.6f, 2.84f, 0.14f), Mat(H(0x1D1626), 0.6f), _in, shorts + new Vector3(0, 1.9f, 0));
            Box(new Vector3(1.46f, 2.6f, 0.04f), Glow(video, 1.5f), _in, shorts + new Vector3(0, 1.9f, 0.08f), null, false);
            Box(new Vector3(0.12f, 0.5f, 0.12f), Mat(Dark, 0.4f), _in, shorts + new Vector3(0, 0.25f, 0));
            // широкий экран монтажа
            var edit = new Vector3(3.4f, 0, -5.4f);
            Box(new Vector3(3.8f, 2.2f, 0.14f), Mat(H(0x1D1626), 0.6f), _in, edit + new Vector3(0, 1.8f, 0));
            Box(new Vector3(3.6f, 2, 0.04f), Glow(H(0x3D95FF), 1.5f), _in, edit + new Vector3(0, 1.8f, 0.08f), null, false);
            Box(new Vector3(0.12f, 0.7f, 0.12f), Mat(Dark, 0.4f), _in, edit + new Vector3(0, 0.35f, 0));
            // Both screens get the same 3.9-wide footprint, although the shorts frame is only 1.6
            // wide.
            foreach (var at in new Vector3[] { shorts, edit })
                Block(at + new Vector3(0, 1, 0), new Vector3(3.9f, 2, 0.6f));
            // Both work spots stand 3.2 in front of their screens, turned 180°, and they are the
            // only spots here with the flag true.
            spots["shorts"] = (shorts + new Vector3(0, 0, 3.2f), 180f, true);
            spots["editor"] = (edit + new Vector3(0, 0, 3.2f), 180f, true);
            // --- кольцевая лампа на стойке, в центре — телефон ---
            var ring = shorts + new Vector3(1.6f, 0, 1.4f);
            Mk(CityGeo.Cyl(0.02f, 0.02f, 1.4f, 6), Mat(Dark, 0.4f), _in, ring + new Vector3(0, 0.7f, 0f));
            Box(new Vector3(0.1f, 0.2f, 0.02f), Mat(H(0x22262E), 0.6f), _in, ring + new Vector3(0, 1.5f, 0f));
            Mk(CityGeo.Torus(0.3f, 0.035f, 32, 6), Glow(Color.white, 2.5f), _in, ring + new Vector3(0, 1.5f, 0f), null, null, false);
            Block(ring + new Vector3(0, 0.5f, 0), new Vector3(0.6f, 1, 0.6f));
            // диван и низкий столик перед ним
            var sofa = new Vector3(0f, 0f, 3.6f);
            Box(new Vector3(3.2f, 0.45f, 0.9f), Mat(H(0x8C5A9E), 0.2f), _in, sofa + new Vector3(0, 0.25f, 0.5f));
            Box(new Vector3(3.2f, 0.7f, 0.25f), Mat(H(0x8C5A9E), 0.2f), _in, sofa + new Vector3(0, 0.6f, 0.9f));
            Box(new Vector3(1.4f, 0.4f, 0.7f), Mat(H(0xF3EEF7), 0.5f), _in, sofa + new Vector3(0, 0.2f, -0.6f)); // столик
            // One footprint spans z 2.7 to 4.9, covering both the table at 3.0 and the sofa back
            // at 4.5.
            Block(sofa + new Vector3(0, 0.5f, 0.2f), new Vector3(3.3f, 1, 2.2f));
        }

        // ------------------------------------------------------------------
        // Кино: хромакей с прожекторами, рельсы с тележкой-камерой,
        // режиссёрский стул, доска раскадровки, приставной столик
        // ------------------------------------------------------------------
        void FilmSet(Dictionary<string, (Vector3 p, float yaw, bool desk)> spots)
        {
            var chroma = Mat(H(0x35C46A), 0.15f);                // хромакей: задник и пол
            var room = new Vector3(-4.4f, 0, -5.6f);
            Box(new Vector3(5.4f, 3.2f, 0.12f), chroma, _in, room + new Vector3(0, 1.6f, 0));
            Box(new Vector3(5.4f, 0.02f, 2.6f), chroma, _in, room + new Vector3(0, 0.04f, 1.3f), null, false);
            Block(room + new Vector3(0, 1, 0), new Vector3(5.5f, 2, 0.4f));
            // --- два прожектора, развёрнуты к заднику ---
            foreach (float lx in new float[] { -7.4f, -1.4f })
            {
                // The lamps stand 3 to either side of the backdrop centre at -4.4, and the sign
                // test on lx yaws the left one -30° and the right one 30°.
                var lamp = new Vector3(lx, 0, -2.6f);
                Mk(CityGeo.Cyl(0.02f, 0.02f, 2, 6), Mat(Dark, 0.4f), _in, lamp + new Vector3(0, 1, 0));
                Box(new Vector3(0.8f, 0.6f, 0.3f), Glow(H(0xFFF4E0), 1.8f), _in,
                    lamp + new Vector3(0, 2.1f, 0), new Vector3(10, lx < -4f ? -30 : 30, 0), false);
                Block(lamp + new Vector3(0, 0.5f, 0), new Vector3(0.6f, 1, 0.6f));
            }
            // --- рельсы и тележка с камерой, катается туда-обратно ---
            var rail = new Vector3(-4.4f, 0, 0.2f);
            // Both rails are 6.2 long around x -4.4, running from -7.5 to -1.3.
            foreach (float rz in new float[] { -0.3f, 0.3f })
                Box(new Vector3(6.2f, 0.06f, 0.06f), Mat(H(0x9AA3AD), 0.7f, 0.6f), _in, rail + new Vector3(0, 0.05f, rz));
            // Cart, pole, camera body and lens are all children of dolly, so one position change
            // moves them together.
            var dolly = G(_in, "Dolly");
            Box(new Vector3(0.9f, 0.25f, 0.8f), Mat(H(0x2F3A4C), 0.4f), dolly, new Vector3(0, 0.2f, 0));          // тележка
            Mk(CityGeo.Cyl(0.06f, 0.06f, 1.1f, 8), Mat(Dark, 0.4f), dolly, new Vector3(0, 0.85f, 0));            // штанга
            Box(new Vector3(0.4f, 0.4f, 0.8f), Mat(H(0x22262E), 0.5f), dolly, new Vector3(0, 1.55f, -0.1f));       // корпус камеры
            Mk(CityGeo.Cyl(0.12f, 0.12f, 0.3f, 16), Mat(H(0x111318), 0.8f), dolly,
                new Vector3(0, 1.55f, -0.62f), euler: new Vector3(90, 0, 0));                                         // объектив
            _inAnim.Add((t, dt) =>
            {
                // Each call overwrites dolly's local position with x offset sin(t*0.35)*2.4. This
                // keeps it between -6.8 and -2.0, inside the rails, with one full cycle every
                // 2π/0.35 ≈ 18 units of t. The Block below stays fixed over the whole track.
                if (dolly != null) dolly.localPosition = rail + new Vector3(Mathf.Sin(t * 0.35f) * 2.4f, 0, 0);
            });
            Block(rail + new Vector3(0, 0.5f, 0), new Vector3(6.4f, 1, 1.1f));
            // --- режиссёрский стул ---
            var chair = new Vector3(-1.2f, 0, 2.2f);
            Box(new Vector3(0.6f, 0.06f, 0.5f), Mat(H(0x2B2B2B), 0.3f), _in, chair + new Vector3(0, 0.75f, 0));
            Box(new Vector3(0.6f, 0.45f, 0.04f), Mat(H(0x2B2B2B), 0.3f), _in, chair + new Vector3(0, 1.05f, 0.25f));
            foreach (float ex in new float[] { -0.28f, 0.28f })
                Box(new Vector3(0.04f, 0.75f, 0.5f), Mat(H(0xC29468), 0.3f), _in, chair + new Vector3(ex, 0.38f, 0));
            Block(chair + new Vector3(0, 0.5f, 0), new Vector3(0.8f, 1, 0.8f));
            // --- доска раскадровки с цветными карточками ---
            var board = new Vector3(4.4f, 0, -5.6f);
            Box(new Vector3(4.6f, 2.4f, 0.1f), Mat(H(0xF7F4EE), 0.3f), _in, board + new Vector3(0, 1.7f, 0));
            var colors = new Color[] { H(0x9EC5FF), H(0xFFC9A3), H(0xC9F0B8), H(0xE3C4FF) };
            // i % 4 picks the column (x -1.65, -0.55, 0.55, 1.65) and the colour, and i / 4 picks
            // the row (y 2.45, 1.73, 1.01). The roll i*7 % 5 - 2 lies between -2° and 2°: i 1
            // gives 0, and i 2 gives 2.
            for (int i = 0; i < 12; ++i)
                Box(new Vector3(0.9f, 0.55f, 0.02f), Mat(colors[i % 4], 0.2f), _in,
                    board + new Vector3(-1.65f + i % 4 * 1.1f, 2.45f - i / 4 * 0.72f, 0.07f), new Vector3(0, 0, i * 7 % 5 - 2), false);
            Box(new Vector3(0.1f, 0.6f, 0.1f), Mat(Dark, 0.4f), _in, board + new Vector3(-2f, 0.3f, 0));
            Box(new Vector3(0.1f, 0.6f, 0.1f), Mat(Dark, 0.4f), _in, board + new Vector3(2f, 0.3f, 0));
            Block(board + new Vector3(0, 1, 0), new Vector3(4.7f, 2, 0.4f));
            // --- приставной столик, на нём плоская дощечка под наклоном ---
            var side = new Vector3(3.6f, 0, 1.8f);
            Box(new Vector3(1.2f, 0.75f, 0.8f), Mat(H(0xF3EEF7), 0.4f), _in, side + new Vector3(0, 0.38f, 0));
            Box(new Vector3(0.34f, 0.26f, 0.03f), Mat(H(0x1B1B1B), 0.3f), _in, side + new Vector3(0, 0.9f, 0), euler: new Vector3(-60, 20, 0));
            Block(side + new Vector3(0, 0.5f, 0), new Vector3(1.3f, 1, 0.9f));
            spots["film_director"] = (chair + new Vector3(0.9f, 0, 0), 200f, false); // рядом с режиссёрским стулом
        }

        // ------------------------------------------------------------------
        // Живая работа: щиток чата команды и подписи к сообщениям
        // ------------------------------------------------------------------
        static string Who(string who) { return string.IsNullOrEmpty(who) ? "?" : who; }

        static string Plain(string s) { return string.IsNullOrEmpty(s) ? "" : Md.Replace(s, ""); }

        /// <summary>
        /// Prefixes are tested in order and case-sensitively, and the first match wins. Null
        /// becomes "" and falls through to the purple default.
        /// </summary>
        static string WhoColor(string who)
        {
            who = who ?? "";
            if (who.StartsWith("Ixmero")) return "#38d6ff";     // своя команда — яркая
            if (who.StartsWith("Claude")) return "#ff9a52";
            if (who.StartsWith("Codex")) return "#4fd18b";
            if (who.StartsWith("GPT")) return "#5fc9b8";
            if (who.StartsWith("Gemini") || who.StartsWith("google")) return "#7aa7ff";
            return "#c9a2ff";                                    // остальные — тихо фиолетовые
        }

        string Tag(OfficeMsg m)
        {
            // Null-conditional access gives 0 when _ov or its cards array is null, and then the
            // answer caption leaves out the count.
            int cards = _ov?.cards?.Length ?? 0;
            switch (m.kind)
            {
                case "start": return "задача команде";
                case "answer": return cards > 0 ? $"прочёл склад ({cards}) · свой план" : "свой план";
                case "merge": return "свёл общий план";
                // Only the exact verdict "accept" reads as agreeing, and any other value, null
                // included, is shown as against in red.
                case "review": return $"проверка · круг {m.rnd} · " + (m.verdict == "accept" ? "<color=#4fd18b>согласен</color>" : "<color=#ff6a5a>против</color>");
                case "revise": return $"поправил план · круг {m.rnd}";
                // The round suffix appears only when rnd is above 0: rnd 2 adds "· круг 2", and
                // rnd 0 leaves just the red word.
                case "silent": return "<color=#ff6a5a>молчит</color>" + (m.rnd > 0 ? $" · круг {m.rnd}" : "");
                default: return m.kind ?? "";
            }
        }

        /// <summary>
        /// A null _ov or chat array is replaced by an empty one, so the method still returns a
        /// status with no data.
        /// </summary>
        string ChatStatus(bool brief = false)
        {
            var v = _ov ?? new OfficeView();
            // DefaultIfEmpty(0) keeps Max from throwing on an empty chat. Example: rnd values 0,
            // 1, 2, 2 give 2 rounds.
            int rounds = (v.chat ?? new OfficeMsg[0]).Select(m => m.rnd).DefaultIfEmpty(0).Max();
            // planning takes priority over plan_state. Only three plan_state values get their own
            // text, and anything else, null included, reads as no plan yet.
            string s = v.planning ? "идёт обсуждение"
                : v.plan_state == "accepted" ? "план принят всеми"
                : v.plan_state == "rejected" ? "согласия нет — решать тебе"
                : v.plan_state == "unchecked" ? "план не проверен"
                : "плана ещё нет";
            // With rounds 2 and brief false, the round count is appended, but with rounds 0 or
            // brief true the bare status is returned.
            return rounds > 0 && !brief ? $"{s} · кругов проверки: {rounds}" : s;
        }

        /// <summary>
        /// The message list comes from the v argument, while the status line comes from ChatStatus,
        /// which reads _ov.
        /// </summary>
        void ChatWall(OfficeView v)
        {
            float wz = ChatAt.z;
            // The glowing frame is 0.4 wider and 0.3 taller than the dark panel placed 0.02 in
            // front of it, leaving a lit border around the panel.
            Box(new Vector3(5.4f, 3.5f, 0.14f), Glow(H(0x38D6FF), 1.3f), _in, new Vector3(ChatAt.x, 2.65f, wz), null, false);
            Box(new Vector3(5.0f, 3.2f, 0.16f), Mat(H(0x0F1620), 0.6f), _in, new Vector3(ChatAt.x, 2.65f, wz + 0.02f), null, false);
            var go = new GameObject("ChatWallText", typeof(RectTransform));
            go.transform.SetParent(_in, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(480, 310);
            // 480×310 units at 0.01 scale come to 4.8×3.1, just inside the 5.0×3.2 dark panel.
            rt.localScale = Vector3.one * 0.01f;                 // ≈ 4.8 м на 3.1 м
            // At +0.11 the canvas is 0.01 past the panel's front face (0.02 + 0.16/2 = 0.10), so
            // the text is not buried in the box.
            rt.localPosition = new Vector3(ChatAt.x, 2.65f, wz + 0.11f);
            // The 180° turn makes the canvas readable from the +z side, where the chat spot is
            // placed.
            rt.localRotation = Quaternion.Euler(0, 180, 0);
            var canvas = go.AddComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.worldCamera = _cam;
            go.AddComponent<CanvasScaler>().dynamicPixelsPerUnit = 3f;
            var title = ChatUI.Text(rt, "Title", _font, 36, TextAnchor.UpperLeft, Color.white);
            title.fontStyle = FontStyle.Bold;
            Place(title.rectTransform, 24, 16, 440, 44);
            title.text = "Чат команды";
            var state = ChatUI.Text(rt, "State", _font, 22, TextAnchor.UpperLeft, H(0x9FD8FF));
            Place(state.rectTransform, 24, 60, 440, 30);
            state.text = ChatStatus(true);
            // "start" messages are dropped, so a chat holding only the task message still shows
            // the empty hint.
            var fresh = (v.chat ?? new OfficeMsg[0]).Where(m => m.kind != "start").ToArray();
            // Skip keeps at most the last five: 8 messages skip 3, and 3 messages skip none.
            var last = fresh.Skip(Mathf.Max(0, fresh.Length - 5)).ToArray();
            for (int i = 0; i < last.Length; ++i)
            {
                var m = last[i];
                var line = ChatUI.Text(rt, "Line", _font, 20, TextAnchor.UpperLeft, H(0xD6DEEA));
                // Rich text lets the bold and colour tags below render, and overflow keeps each
                // message on one line.
                line.supportRichText = true; line.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Rows step 40 from 100, so the fifth starts at 260 and, at height 38, ends at
                // 298, inside the 310 canvas.
                Place(line.rectTransform, 24, 100 + i * 40, 440, 38);
                // Review and silent messages show only a verdict word, and other kinds show Plain
                // text passed to Short with 34.
                var mark = m.kind == "review" ? (m.verdict == "accept" ? "согласен" : "против")
                    : m.kind == "silent" ? "молчит" : Short(Plain(m.text), 34);
                // The colour uses the raw who while the shown name goes through Who, so a null
                // sender prints "?" in the purple default.
                line.text = $"<b><color={WhoColor(m.who)}>{Short(Who(m.who), 14)}</color></b>  {mark}";
            }
            if (last.Length == 0)
            {
                var hint = ChatUI.Text(rt, "Empty", _font, 22, TextAnchor.UpperLeft, H(0x7D8AA0));
                Place(hint.rectTransform, 24, 110, 440, 60);
                hint.text = "Пока тихо: команда ещё не получала задачу";
            }
            // The spot is 2 in front of the wall on the +z side at floor level, and its callback
            // returns the title with an empty list.
            AddSpot(new Vector3(ChatAt.x, 0, wz + 2.0f), 2.6f, () => ("Чат команды", new List<string>())); // точка перед щитком
            // Count - 1 picks the last entry of _spots, so this must run directly after AddSpot
            // with no other spot added in between.
            _spots[_spots.Count - 1].chat = true;
        }
    }
}
