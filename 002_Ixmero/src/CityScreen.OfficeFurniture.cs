/*
 * Builds the furnished interior of the office scene and handles per-frame behaviour inside it. The
 * Table, Benches, Store and Desks builders each spawn geometry under _in with Mk and Box and pass
 * footprints to Block. They add screen-space labels through InLabel, and register proximity cards
 * through AddSpot; all but Store also add click colliders through AddPick. Animated parts add
 * closures to _inAnim. InsideTick runs those closures every frame, projects the labels to the
 * screen, and opens the card or chat of the spot nearest the player. ClickInside turns a click on
 * a pick collider into a NavMesh destination. Static Show and Hide drive one lazily created
 * CityScreen instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.UI;

namespace Ixmero
{
    public partial class CityScreen : MonoBehaviour
    {
        // Стол совещаний: ответы лежат на столе, вокруг — места участников
        private void Table(AgentClient.OfficeView v, List<AgentClient.OfficeMember> who)
        {
            var wood = H(0xF7F4EE); var dark = H(0x2F3A4C);
            // The unit-radius cylinder is scaled by TRx and TRz into an ellipse, so the seat ring
            // below uses the same two radii.
            Mk(CityGeo.Cyl(1, 1, 0.10f, 64), Mat(wood, 0.6f), _in, TableC + new Vector3(0, 0.78f, 0), new Vector3(TRx, 1, TRz), null, true);
            // Glowing rim sits just under the top and is scaled 0.04 wider, so it shows as a lit
            // edge past the tabletop.
            Mk(CityGeo.Cyl(1, 1, 0.04f, 64), Glow(Code, 1.2f), _in, TableC + new Vector3(0, 0.72f, 0), new Vector3(TRx + 0.04f, 1, TRz + 0.04f), null, false);
            Mk(CityGeo.Cyl(0.5f, 0.8f, 0.72f, 24), Mat(dark, 0.3f), _in, TableC + new Vector3(0, 0.36f, 0), new Vector3(2.2f, 1, 1), null, true);
            Block(TableC + new Vector3(0, 0.50f, 0), new Vector3(7.2f, 1f, 3.4f));
            // до восьми ответов веером на столе
            int n0 = Mathf.Min(v.answers, 8);
            // Sheets step 0.42 along x from -1.5, so eight of them span -1.5 to 1.44. Each one
            // sits 0.004 higher than the last so overlapping sheets never share a height.
            for (int i = 0; i < n0; i++)
            {
                // Yaw (i*37)%24-12 scatters the sheets within -12..11 degrees: i=0 gives -12, i=1
                // gives 1, i=2 gives -10.
                Box(new Vector3(0.42f, 0.01f, 0.56f), Mat(Color.white, 0.2f), _in, TableC + new Vector3(-1.5f + i * 0.42f, 0.84f + i * 0.004f, 0.05f),
                    new Vector3(0, (i * 37) % 24 - 12f, 0), false);
            }
            // план готов — светящаяся планка над столом
            if (v.plan) Mk(CityGeo.Cyl(0.09f, 0.09f, 1.4f, 16), Glow(Code, 0.8f), _in, TableC + new Vector3(0, 0.93f, -0.6f), null, new Vector3(0, 0, 90), true);
            // места по кругу вокруг стола, лицом к центру
            int n = Mathf.Max(who.Count, 1);
            // n is at least 1, so the angle division never divides by zero.
            for (int i = 0; i < who.Count; i++)
            {
                var m = who[i];
                // Each seat sits in the middle of its own sector, starting from PI/2. With four
                // members the angles are 135, 225, 315 and 45 degrees.
                float a = Mathf.PI / 2 + (i + 0.5f) / n * Mathf.PI * 2;
                // Seats lie on an ellipse 0.85 beyond the table's radii, so the gap to the
                // elliptical edge stays even all the way round.
                Vector3 sp = TableC + new Vector3(Mathf.Cos(a) * (TRx + 0.85f), 0, Mathf.Sin(a) * (TRz + 0.85f));
                Vector3 w = TableC - sp; w.y = 0;
                // Atan2(x, z) gives the yaw whose forward axis points along w, so the chair,
                // screen and robot all face the table centre.
                float faceY = Mathf.Atan2(w.x, w.z) * Deg;  // лицом к столу
                Box(new Vector3(0.7f, 0.12f, 0.7f), Mat(dark, 0.3f), _in, sp + new Vector3(0, 0.48f, 0), new Vector3(0, faceY, 0), true);
                // спинка — от стола
                Vector3 back = sp - w.normalized * 0.36f;
                // The backrest is pushed 0.36 away from the table along w and shares the seat's
                // yaw.
                Box(new Vector3(0.7f, 0.8f, 0.1f), Mat(dark, 0.3f), _in, back + new Vector3(0, 0.9f, 0), new Vector3(0, faceY, 0), true);
                // экран — перед местом, над столом
                Vector3 seat = sp + w.normalized * 0.95f;

                bool on = m.connected;
                // A member counts as busy from the working flag or from a state string that Busy
                // recognises; one source is enough.
                bool busy = m.working || Busy(m.state);
                // Disconnected members get a flat dark material. Connected ones glow, brighter and
                // in Code colour while busy.
                var mat = on ? Glow(busy ? Code : H(0x9FB6D0), busy ? 1.8f : 0.5f) : Mat(H(0x3A4352), 0.4f);
                // The screen is tilted -12 degrees about x so it leans back toward the seated
                // robot.
                Box(new Vector3(0.62f, 0.38f, 0.04f), mat, _in, seat + new Vector3(0f, 1.08f, 0f), new Vector3(-12, faceY, 0), false);
                Block(sp + new Vector3(0, 0.50f, 0), new Vector3(0.8f, 1f, 0.8f), faceY);

                if (on)
                {
                    // The robot transform is parented with worldPositionStays false, so sp is read
                    // in _in's local space.
                    var robot = Robot(busy ? "work" : "idle", null);
                    robot.SetParent(_in, false);
                    robot.localPosition = sp;
                    robot.localRotation = Quaternion.Euler(0, faceY, 0);

                    // кольцо в цвете компании — чей он
                    Mk(CityGeo.Torus(0.30f, 0.045f, 32, 8, true), Glow(Brand(m), 2f), robot, new Vector3(0, 0.82f, 0), null, null, false);

                    // работает — покачивается
                    if (busy) Bob(robot, sp, i);
                    // пакеты летят от терминала, пока идёт работа
                    if (busy) Packet(_term + Vector3.up * 1.5f, sp + Vector3.up * 1.6f, i);
                }

                // The label is raised higher when a robot stands on the seat, so it clears the
                // robot's head.
                InLabel(sp + Vector3.up * (on ? 2.35f : 1.5f), m.name, StateText(m), StateColor(m));
                AddPick(sp, 0.9f);
                // гость смотрит чем он живёт, а не кодом
                AddSpot(sp, 1.4f, () => MemberCard(m.name));
            }
        }

        // Отделы — верстаки с экранами, по одному на участника
        private void Benches(List<AgentClient.OfficeMember> who)
        {
            // Each member gets its own bench, and none is skipped when disconnected; only its
            // screens, worker and label change.
            for (int i = 0; i < who.Count; i++)
            {
                var m = who[i];
                // Benches are spaced 3.6 apart along z, with no cap on how many.
                Vector3 b = new Vector3(-7.2f, 0, -6.2f + i * 3.6f);
                // тело
                Box(new Vector3(1f, 0.82f, 2.8f), Mat(H(0xD9CDB8), 0.2f), _in, b + new Vector3(0, 0.41f, 0), null, true);
                // The top is 0.1 wider and longer than the body, so it overhangs on every side.
                Box(new Vector3(1.1f, 0.06f, 2.9f), Mat(H(0x8A6A4A), 0.3f), _in, b + new Vector3(0, 0.85f, 0), null, true);
                // три экрана; на работающем — живые, на ничейном — тёмные
                bool on = m.connected;
                bool busy = m.working || Busy(m.state);
                // Three screens sit at z offsets -0.86, 0 and 0.86, each turned s*14 degrees so
                // they fan toward the worker.
                for (int s = -1; s <= 1; s++)
                {
                    var dark = H(0x3A4352);
                    // Busy screens use Done at 1.6; this material is kept below as the resting
                    // state of the flash.
                    var scr = Box(new Vector3(0.05f, 0.5f, 0.78f), on ? Glow(busy ? Done : H(0x9FB6D0), busy ? 1.6f : 0.4f) : Mat(dark, 0.4f), _in, b + new Vector3(0.2f, 1.20f, s * 0.86f), new Vector3(0, s * 14, 0), false);
                    if (busy)
                    {
                        // «бегущие строки»: экран вспыхивает, у соседа — со сдвигом
                        var mr = scr.transform.GetComponent<MeshRenderer>();
                        var bright = Glow(Done, 2.4f);
                        var dim = mr.sharedMaterial;
                        // The phase combines the screen slot and the bench index, so screens
                        // within a bench and across benches flash at different moments.
                        float ph = s + i * 3;
                        // The screen shows the bright material for 15% of each cycle. At 1.7
                        // cycles per second that is about 0.09 s out of every 0.59 s.
                        _inAnim.Add((t, dt) =>
                        {
                            // The Unity null check stops the closure from touching a renderer that
                            // was destroyed while _inAnim still holds it.
                            if (mr != null)
                                mr.sharedMaterial = Mathf.Repeat(t * 1.7f + ph * 0.37f, 1f) < 0.15f ? bright : dim;
                        });
                    }
                }
                Block(b + new Vector3(0, 0.50f, 0), new Vector3(1.2f, 1f, 3.0f));
                // сотрудник рядом с отделом
                var side = b + new Vector3(-1.2f, 0, 0);
                if (on)
                {
                    // The worker stands 1.2 on the -x side and is turned 90 degrees so it faces
                    // the bench.
                    var (pt, _) = Person("character-worker", busy ? "interact-right" : "idle", 1.75f);
                    pt.SetParent(_in, false);
                    pt.localPosition = side;
                    pt.localRotation = Quaternion.Euler(0, 90, 0);
                    // пакеты к сотруднику, пока идёт работа
                    if (busy) Packet(_term + Vector3.up * 1.5f, side + Vector3.up * 1.6f, 10 + i);
                }
                // For disconnected members this label always reads "не найден", whatever
                // subscription says, unlike StateText.
                InLabel(side + Vector3.up * (on ? 2.4f : 1.4f), m.name,
                    on ? StateText(m) : "не найден", StateColor(m));
                AddPick(side, 0.9f);
                // гость смотрит — чем живёт отдел, а не умничает про него
                AddSpot(side, 1.5f, () => MemberCard(m.name));
            }
        }

        // СКЛАД — все материалы (не открытые — тоже, красным): камера хранения, не вход
        private void Store(AgentClient.OfficeView v)
        {
            // A null card list is treated as empty, so the label reads "пусто" and no boxes are
            // placed.
            var cards = v.cards ?? new AgentClient.OfficeCard[0];
            // стеллажи — позади умной колонки, видны издали и из-за стола
            var shelfMat = Mat(H(0x8A6A4A), 0.3f);
            var posts = Mat(H(0x2F3A4C), 0.3f);
            var paper = Mat(H(0xE8A35A), 0.1f);
            var red = Mat(H(0xFF6A4A), 0.2f);
            int k = 0;
            // Two shelf units sit 5.2 apart on z, each with four shelves 0.72 apart.
            for (int row = 0; row < 2; row++)
            {
                var baseP = new Vector3(11.9f, 0, -5.8f + row * 5.2f);
                for (int level = 0; level < 4; level++) Box(new Vector3(1f, 0.06f, 4.4f), shelfMat, _in, baseP + new Vector3(0, 0.12f + level * 0.72f, 0), null, true);
                // One post at each corner of the shelf unit.
                foreach (float z in new[] { -2.15f, 2.15f }) { Box(new Vector3(0.07f, 2.4f, 0.07f), posts, _in, baseP + new Vector3(-0.45f, 1.2f, z), null, true); Box(new Vector3(0.07f, 2.4f, 0.07f), posts, _in, baseP + new Vector3(0.45f, 1.2f, z), null, true); }
                Block(baseP + new Vector3(0, 1f, 0), new Vector3(1.1f, 2f, 4.5f));
                // ящики ровно по полкам — не налезают на стол и колонку
                for (int level = 0; level < 4; level++)
                    for (int s = 0; s < 6 && k < cards.Length; s++, k++)
                    {
                        // Box height is 0.45 plus the title Hash mod 20 in hundredths, so boxes
                        // vary by title.
                        var c = cards[k]; float h = 0.45f + (Hash(c.title ?? "") % 20) / 100f;
                        // Lifting the box by h*0.4, half its drawn height of h*0.8, sets its base
                        // on the shelf surface. Failed cards use the red material.
                        Box(new Vector3(0.7f, h * 0.8f, h), c.failed ? red : paper, _in, baseP + new Vector3(0, 0.15f + level * 0.72f + h * 0.4f, -1.8f + s * 0.72f), new Vector3(0, (k * 23) % 14 - 7f, 0), true);
                    }
            }
            // колонка «Входящие»
            var colP = new Vector3(9.6f, 0, 5.6f);
            Box(new Vector3(1.4f, 0.8f, 1f), Mat(H(0x5A7DB8), 0.2f), _in, colP + new Vector3(0, 0.4f, 0), null, true);
            Box(new Vector3(1.44f, 0.06f, 1.04f), Glow(H(0xFFD27A), 1.4f), _in, colP + new Vector3(0, 0.82f, 0), null, false);
            Block(colP + new Vector3(0, 0.5f, 0), new Vector3(1.5f, 1f, 1.1f));
            // надпись склада — над стеллажами
            InLabel(new Vector3(10.4f, 3.3f, -3.2f), "Склад", cards.Length > 0? $"материалов: {cards.Length}" : "пусто", Dim);
            // The card reads _ov instead of v, so it reflects the data present when the player
            // walks up. It lists up to nine titles, then an "ещё N" line, or "Пусто" when empty.
            AddSpot(new Vector3(10f, 0, -3.2f), 3.4f, () =>
            {
                var cs = _ov?.cards ?? new AgentClient.OfficeCard[0];
                var lines = cs.Take(9).Select(x => "• " + Short(x.title, 70) + (x.failed ? "  <color=#e5533d>не прочитано</color>" : "")).ToList();
                if (cs.Length > 9) lines.Add($"ещё {cs.Length - 9}");
                if (lines.Count == 0) lines.Add("Пусто");
                return ($"Склад · {cs.Length}", lines);
            });

            // ВХОДЯЩИЕ — у колонки подсказка, куда класть файлы
            AddSpot(colP, 1.6f, () => ("Входящие", new List<string> { "Файл или ссылку кидай в разговор с Ixmero — она положит сюда" }));
        }

        // РАБОЧИЕ СТОЛЫ РОЛЕЙ — вдоль дальней стены, по одному на роль
        private void Desks()
        {
            // A null office or room list gives no desks; rooms with no id are dropped too.
            var rooms = (_devOffice?.rooms ?? new List<AgentClient.CityRoom>())
                .Where(r => r.id != null && !r.id.Contains(':')).ToList();
            // свои, чужие, отдельные комнаты гостей — отмечены двоеточием; в столы их не берём
            // столы стоят вдоль z через 2.5 м
            for (int i = 0; i < rooms.Count; i++)
            {
                var r = rooms[i];
                // Desks step 2.5 on z from -7, so z runs -7, -4.5, -2, 0.5, 3, 5.5. The seventh
                // would land at 8 and stops the loop, which caps the wall at six desks.
                Vector3 p = new Vector3(-11.3f, 0, -7f + i * 2.5f);   // дальняя стена
                if (p.z > 6f) break;   // дальше места нет
                Box(new Vector3(1f, 0.06f, 1.7f), Mat(H(0xF7F4EE), 0.5f), _in, p + new Vector3(0, 0.78f, 0), null, true);
                Box(new Vector3(0.9f, 0.75f, 0.08f), Mat(H(0x2F3A4C), 0.3f), _in, p + new Vector3(0, 0.38f, 0.78f), null, true);
                Box(new Vector3(0.9f, 0.75f, 0.08f), Mat(H(0x2F3A4C), 0.3f), _in, p + new Vector3(0, 0.38f, -0.78f), null, true);
                bool missing = r.state == "missing";
                bool busy = r.state == "working";
                // экран: пустой — тёмный, в работе — циановый
                Box(new Vector3(0.04f, 0.42f, 0.70f),
                    missing ? Mat(H(0x3A4352), 0.4f) : Glow(busy ? Code : H(0x9FB6D0), busy ? 1.8f : 0.5f),
                    _in, p + new Vector3(-0.25f, 1.05f, 0), null, false);
                Block(p + new Vector3(0, 0.50f, 0), new Vector3(1.1f, 1f, 1.8f));

                // пустое место — без агента, только табличка
                Vector3 seat = p + new Vector3(0.95f, 0, 0);
                // Only "working" and "failed" pick special animations; every other non-missing
                // state idles. The agent faces -x toward its desk and bobs with phases from 20.
                if (!missing) { var (pt, _) = Agent("code", busy ? "work" : r.state == "failed" ? "wait" : "idle", null); pt.SetParent(_in, false); pt.localPosition = seat; pt.localRotation = Quaternion.Euler(0, -90, 0); if (busy) Bob(pt, seat, 20 + i); }
                // RoleState also supplies the label colour, so the label matches the card text.
                var (stText, stDot) = RoleState(r.state);
                InLabel(seat + Vector3.up * (missing ? 1.4f : 2.3f), r.title, stText, stDot);
                AddPick(seat, 0.8f);
                // The card is built when shown. Skills and the monthly use count appear only when
                // present and positive.
                AddSpot(seat, 1.3f, () =>
                {
                    var lines = new List<string> { "<b>состояние:</b> " + RoleState(r.state).Item1 };
                    if (r.skills != null && r.skills.Length > 0) lines.Add("<b>умения:</b> " + string.Join(", ", r.skills));
                    if (r.uses > 0) lines.Add($"<b>звали за месяц:</b> {r.uses}");
                    return (r.title, lines);
                });
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; any other string, null included, counts as not
        /// busy.
        /// </summary>
        private static bool Busy(string s) => s == "думает" || s == "проверяет" || s == "читает проект" || s == "работает" || s == "пишет код";

        // состояние на понятном языке: что агент сейчас делает и доступен ли он вообще
        private static string StateText(AgentClient.OfficeMember m)
        {
            // A connected member shows "пишет код" while working, otherwise its own state or
            // "свободен" when that is empty. A disconnected one shows "не найден" or "нет ключа"
            // depending on subscription.
            if (m.connected) return m.working ? "пишет код" : (!string.IsNullOrEmpty(m.state) ? m.state : "свободен");
            return m.subscription ? "не найден" : "нет ключа";
        }
        private static Color StateColor(AgentClient.OfficeMember m)
        {
            if (!m.connected) return Dim;
            if (m.working || Busy(m.state)) return Code;
            // Connected members that are not busy get Warm for the two attention states, Done for
            // "ответил" and grey for anything else.
            return m.state == "не отвечает" || m.state == "нужно войти" ? Warm : m.state == "ответил" ? Done : H(0x8A93A3);
        }
        private static (string, Color) RoleState(string s)
        {
            // StateRu is scanned in order and the first key equal to s gives the translated text.
            foreach (var (k, v) in StateRu)
                if (k == s) return (v, s == "working" ? Code : s == "failed" ? Warm : s == "missing" ? Dim : H(0x8A93A3));
            // An unknown state is shown as its raw string, or empty for null, in Dim.
            return (s ?? "", Dim);
        }

        // цвет «марки» ИИ — по имени агента
        private static Color Brand(AgentClient.OfficeMember m)
        {
            // Checks run in order on the lower-cased name and the first substring hit wins, so a
            // name holding two brand words takes the earlier one.
            string name = (m.name ?? "").ToLowerInvariant();
            if (name.Contains("claude")) return H(0xD97757);     // тёплый терракотовый
            if (name.Contains("gpt") || name.Contains("openai")) return H(0x10A37F); // зелёный OpenAI
            if (name.Contains("gemini")) return H(0x4285F4);     // синий Google
            if (name.Contains("deepseek")) return H(0x4D6BFE);
            if (name.Contains("grok")) return H(0xE0E0E0);
            if (name.Contains("kimi")) return H(0x9B6BFF);
            return KindColor["hq"]; // для своих и неизвестных
        }

        // карточка агента: модель, задача, расход — по нажатию на его место (на языке зала, не кода)
        private (string, List<string>) MemberCard(string name)
        {
            // Lookup is by exact name and takes the first match. A member that has left the team
            // gives a card with only its title.
            var m = (_ov?.team ?? new AgentClient.OfficeMember[0]).FirstOrDefault(x => x.name == name);
            if (m == null) return (name, new List<string>());
            var lines = new List<string> { "<b>состояние:</b> " + StateText(m) };
            if (!string.IsNullOrEmpty(m.model)) lines.Add("<b>модель:</b> " + m.model);
            if (!string.IsNullOrEmpty(m.task)) lines.Add("<b>задача:</b> " + Short(m.task, 80));
            if (m.usd > 0) lines.Add($"<b>расход:</b> ${m.usd:0.000}");
            // Up to four log lines, taken from the end of the array and listed last-first.
            foreach (var l in (m.log ?? new string[0]).Reverse().Take(4)) lines.Add(Short(l, 80));
            return (m.name, lines);
        }
        /// <summary>
        /// Newlines become spaces and the string is trimmed before measuring. A 100-character title
        /// with n=70 becomes 69 characters plus "…", exactly 70.
        /// </summary>
        private static string Short(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s = s.Replace("\n", " ").Trim()).Length <= n ? s : s.Substring(0, n - 1) + "…";

        // покачивание на месте
        private void Bob(Transform r, Vector3 at, int ph)
        {
            // The absolute sine keeps motion above the resting point: 0.05 high, repeating every
            // PI/5, about 0.63 s.
            _inAnim.Add((t, dt) => { if (r != null) r.localPosition = at + Vector3.up * Mathf.Abs(Mathf.Sin(t * 5f + ph)) * 0.05f; });
        }
        // пакет летит дугой от a к b
        private void Packet(Vector3 a, Vector3 b, int ph)
        {
            var m = Glow(KindColor["hq"], 2.6f);
            var p = Box(new Vector3(0.26f, 0.18f, 0.04f), m, _in, a, null, false).transform;
            // Speed spreads over five values by phase: ph=7 gives 0.45+2*0.05 = 0.55 trips per
            // second.
            float speed = 0.45f + ph % 5 * 0.05f;
            _inAnim.Add((t, dt) =>
            {
                if (p == null) return;
                // u wraps from 1 back to 0, so the packet restarts at a; the sine arc peaks 1.2
                // above the straight line at u=0.5.
                float u = Mathf.Repeat(t * speed + ph * 0.21f, 1f);
                p.localPosition = Vector3.Lerp(a, b, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 1.2f;
                p.localRotation = Quaternion.Euler(0, t * 120f, 0);
                // растёт к середине пути и тает у концов
                p.localScale = new Vector3(0.26f, 0.18f, 0.04f) * Mathf.Clamp01(Mathf.Sin(u * Mathf.PI) * 4f);
            });
        }
        /// <summary>
        /// The card function is stored rather than called, so its content is computed each time the
        /// spot becomes active.
        /// </summary>
        private void AddSpot(Vector3 local, float r, System.Func<(string, List<string>)> card)
            => _spots.Add(new Spot { pos = local, r = r, card = card });
        /// <summary>
        /// The collider is lifted one unit with a radius 1.3 times r. The unlifted local point is
        /// stored against it for ClickInside.
        /// </summary>
        private void AddPick(Vector3 local, float r)
        {
            var go = new GameObject("Pick");
            go.transform.SetParent(_in, false);
            go.transform.localPosition = local + Vector3.up;
            var col = go.AddComponent<SphereCollider>();
            col.radius = r * 1.3f;
            _inPick[col] = local;
        }
        // метка над местом — в экранных координатах, как метки районов.
        // Белая плашка с цветной полоской сверху: имя и состояние
        private void InLabel(Vector3 local, string name, string state, Color dot)
        {
            var bg = H(0x1D2430);
            // The panel hangs under _inLabelRoot, and the bottom-centre pivot makes the label grow
            // upward from its anchor point.
            var root = ChatUI.Panel(_inLabelRoot, "Lab", Vector2.zero, Vector2.zero, new Vector2(240, 76), Vector2.zero, new Color(1, 1, 1, 0.92f));
            root.pivot = new Vector2(0.5f, 0);
            ChatUI.Panel(root, "Strip", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 6), new Vector2(0, -3), dot).GetComponent<Image>().raycastTarget = false;
            var t1 = ChatUI.Text(root, "Name", _font, 28, TextAnchor.UpperCenter, bg); t1.fontStyle = FontStyle.Bold;
            var t2 = ChatUI.Text(root, "State", _font, 22, TextAnchor.UpperCenter, Color.Lerp(dot, bg, 0.35f));
            t1.text = name; t2.text = state;
            // Width fits the wider of the two texts plus 36, never under 150.
            float w = Mathf.Max(150f, Mathf.Max(t1.preferredWidth, t2.preferredWidth) + 36f);
            root.sizeDelta = new Vector2(w, 76);
            Place(t1.rectTransform, 0, 10, w, 34);
            Place(t2.rectTransform, 0, 42, w, 28);
            // The label is stored with the point InAt + local, which InsideTick projects through
            // _cam each frame.
            _inLabels.Add((root, InAt + local));
        }
        // анимации офиса, метки вне экрана прячутся, карточка — у ближайшего места
        private void InsideTick(float t, float dt)
        {
            // Animation closures get the shared time t, so their phases stay consistent with one
            // another.
            foreach (var a in _inAnim) a(t, dt);

            foreach (var (rt, w) in _inLabels)
            {
                var sp = _cam.WorldToScreenPoint(w);
                // A label counts as visible only in front of the camera and within 100 pixels of
                // the screen edges; SetActive is called only when that changes.
                bool vis = sp.z > 0 && sp.x > -100 && sp.x < Screen.width + 100 && sp.y > -100 && sp.y < Screen.height + 100;
                if (rt.gameObject.activeSelf != vis) rt.gameObject.SetActive(vis);
                if (vis) rt.position = new Vector3(sp.x, sp.y, 0);
            }

            if (_player == null) return;
            // Distances use x and z only, relative to InAt, so height never affects which spot is
            // chosen.
            var p = _player.position - InAt; p.y = 0;
            Spot hit = null; float best = float.MaxValue;
            foreach (var s in _spots)
            {
                float d = Vector3.Distance(p, new Vector3(s.pos.x, 0, s.pos.z));
                // The player must be inside a spot's radius. When spots overlap, the nearest
                // centre wins.
                if (d < s.r && d < best) { best = d; hit = s; }
            }
            // Cards are rebuilt only when the chosen spot changes, not every frame. Leaving all
            // spots hides the card and closes the chat.
            if (hit != _shown)
            {
                _shown = hit;
                if (hit != null) ShowSpot(hit);
                else { HideCard(); CloseChat(false); }
            }
        }
        private void ShowSpot(Spot s)
        {
            // A chat spot hides any open card and opens the chat. Other spots close the chat and
            // evaluate their card function once.
            if (s.chat)
            {
                if (_card != null) _card.gameObject.SetActive(false);
                OpenChat();
            }
            else
            {
                CloseChat(false);
                var (title, rows) = s.card();
                ShowText(title, rows);
            }
        }
        // клик по месту в офисе: подойти к нему
        private bool ClickInside(RaycastHit hit)
        {
            // Returns false for colliders that are not picks, or when there is no agent, so the
            // caller can handle the hit another way.
            if (!_inPick.TryGetValue(hit.collider, out var spot) || _agent == null) return false;
            // встать рядом, чуть ближе к середине зала; путь строит NavMesh
            var toObj = InAt + spot; Vector3 front = InAt + new Vector3(0, 0, 4) - toObj;
            Vector3 seat = InAt + spot + front.normalized * 0.90f;
            // The target is snapped to the NavMesh within 2 units. If sampling fails nothing
            // moves, yet the click still counts as handled.
            if (NavMesh.SamplePosition(seat, out var seatHit, 2f, NavMesh.AllAreas)) { _agent.SetDestination(seatHit.position); _goal = None; }
            return true;
        }

        // ── API: открыть и закрыть город ────────────────────────
        public static bool IsOpen => _me != null && _me._open;
        public static void Show(AgentClient client)
        {
            // The first Show creates the instance; later calls reuse it and only replace the
            // client before entering.
            if (_me == null) _me = new GameObject("IxmeroCity").AddComponent<CityScreen>();
            _me._client = client; _me.Enter();
        }
        /// <summary>
        /// Hide does nothing if Show was never called.
        /// </summary>
        public static void Hide() { if (_me != null) _me.Exit(); }

        // место i на кольцах: кольцо n держит 6·n мест; угол, номер кольца, радиус
        private static (float, int, float) LocalSlot(int i)
        {
            // Ring rn holds 6*rn slots. For i=8, ring 1 takes 6, leaving i=2 on ring 2 of 12
            // slots.
            int rn = 1, keep = 6;
            while (i >= keep) { i -= keep; rn++; keep = 6 * rn; }
            // Even rings shift by half a slot so slots stagger between rings. For i=8 the angle is
            // 2.5/12·2PI + PI/4 and the radius is Ring1 + Step.
            return (((i + (rn % 2 == 0 ? 0.5f : 0)) / keep) * Mathf.PI * 2f + Mathf.PI / 4f, rn, Ring1 + (rn - 1) * Step);
        }
        // радиус острова и дорожки по числу колец
        private static float IsleR(int rings) => Ring1 + (rings - 1) * Step + 9f;
        /// <summary>
        /// Path k runs 6.5 inside ring k.
        /// </summary>
        private static float PathR(int k) => Ring1 + (k - 1) * Step - 6.5f;
    }
}
