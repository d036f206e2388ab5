// Stand-in for the brain server (an AI server that cannot be had here), the update server, the model
// catalogue and the avatar download host. This file: the office (a team of agents working on a goal in
// the background, played out step by step as time passes) and the city drawn from that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxmeroBrain
{
    static partial class Brain
    {
        public static List<Member> Crew(User u)
        {
            if (u.Crew == null)
                u.Crew = Catalog.Crew.Select(c => new Member { id = c.id, name = c.name, provider = c.provider, model = c.model }).ToList();
            return u.Crew;
        }

        /// <summary>A member can work when its provider needs no key, or the user saved one (or an OpenRouter key).</summary>
        public static bool Connected(User u, Member m) =>
            m.provider == "local" || u.Keys.ContainsKey(m.provider) || u.Keys.ContainsKey("openrouter");

        static double _stepAt;
        static string Clock(double t) => DateTimeOffset.FromUnixTimeMilliseconds((long)(t * 1000)).ToLocalTime().ToString("HH:mm:ss");

        static void Note(User u, Member m, string kind, string text, string verdict = "", int rnd = 0)
        {
            double now = _stepAt > 0 ? _stepAt : Now;
            u.Chat.Add(new Msg { at = Clock(now), who = m?.name ?? "ты", kind = kind, text = text, verdict = verdict, rnd = rnd });
            if (u.Chat.Count > 200) u.Chat.RemoveAt(0);
            if (m == null) return;
            m.log.Add(kind + ": " + text);
            if (m.log.Count > 8) m.log.RemoveAt(0);
            m.lastAt = now;
            if (kind == "silent") return;
            // a call costs what its model's prices say for ~1200 tokens in and ~400 out
            m.calls++; m.tin += 1200; m.tout += 400;
            float usd = (float)(1200 * Catalog.Price(m.model, false) + 400 * Catalog.Price(m.model, true));
            m.usd += usd; u.Usd += usd;
        }

        /// <summary>Starts the team on a goal: answers, a merged plan, reviews, one card per task, a report.</summary>
        public static void StartJob(User u, string goal)
        {
            if (string.IsNullOrWhiteSpace(goal)) goal = u.Goal;
            if (string.IsNullOrWhiteSpace(goal)) return;
            var crew = Crew(u);
            var on = crew.Where(m => Connected(u, m)).ToList();
            var job = new Job { No = ++u.Jobs, Goal = goal.Trim(), Start = Now };
            u.Job = job; u.Goal = job.Goal;
            var parts = job.Goal.Split(new[] { " и ", ",", ";" }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).Take(5).ToList();
            var tasks = parts.Count > 1 ? parts : new List<string> { "разобрать: " + job.Goal, "сделать: " + job.Goal, "проверить: " + job.Goal };
            u.Tasks = new List<string>(); u.Cards.Clear(); u.PlanState = ""; u.Planning = true; u.HasPlan = false; u.Stage = 0; u.Answers = 0;
            Note(u, null, "start", job.Goal);
            foreach (var m in crew) m.state = Connected(u, m) ? "думает" : "нужно войти";
            double t = 0;
            foreach (var m in crew)
            {
                var mm = m;
                t += 1.2;
                if (Connected(u, m))
                    job.Plan.Add((t, x => { Note(x, mm, "answer", "Мой план: " + string.Join("; ", tasks)); x.Answers++; mm.state = "ответил"; }));
                else
                    job.Plan.Add((t, x => Note(x, mm, "silent", "нет ключа " + mm.provider)));
            }
            var lead = on.FirstOrDefault() ?? crew[0];
            t += 1.0;
            job.Plan.Add((t, x => { Note(x, lead, "merge", "Общий план: " + string.Join("; ", tasks)); x.Tasks = new List<string>(tasks); x.HasPlan = true; x.Job.Phase = "review"; }));
            var checkers = on.Where(m => m != lead).ToList();
            foreach (var m in checkers)
            {
                var mm = m;
                t += 0.8;
                job.Plan.Add((t, x => { mm.state = "проверяет"; Note(x, mm, "review", "План годится: задач " + tasks.Count, "accept", 1); }));
            }
            t += 0.5;
            job.Plan.Add((t, x => {
                x.Planning = false; x.PlanState = checkers.Count > 0 ? "accepted" : "unchecked"; x.Stage = 1; x.Job.Phase = "work";
                foreach (var m in on) { m.state = "пишет код"; m.working = true; }
            }));
            for (int k = 0; k < tasks.Count; k++)
            {
                var task = tasks[k];
                var mm = on.Count > 0 ? on[k % on.Count] : lead;
                t += 1.5;
                job.Plan.Add((t, x => { x.Cards.Add((task, false)); Note(x, mm, "done", "Сделано: " + task); }));
            }
            t += 0.5;
            job.Plan.Add((t, x => FinishJob(x)));
            Remember(u, "office", "Задача команде: " + job.Goal, 2);
        }

        static void FinishJob(User u)
        {
            var job = u.Job;
            job.Done = true; job.Phase = "done";
            u.Stage = 2;
            u.Last = $"Готово: {job.Goal} — задач {u.Cards.Count}";
            foreach (var m in Crew(u)) { m.working = false; m.state = Connected(u, m) ? "ответил" : "нужно войти"; }
            string path = "";
            try
            {
                string dir = Path.GetFullPath(Path.Combine(DataDir, "office", Safe(u.Id)));
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, $"report-{job.No}.md");
                File.WriteAllText(path, $"# {job.Goal}\n\n" + string.Join("\n", u.Tasks.Select(x => "- [x] " + x))
                    + "\n\n## Чат\n\n" + string.Join("\n", u.Chat.Select(c => $"{c.at} {c.who} ({c.kind}): {c.text}")) + "\n");
            }
            catch (Exception) { path = ""; }
            if (path != "") u.Card = new Card { title = "Команда закончила", subtitle = job.Goal, summary = u.Last, path = path };
            ForeignTurn(u, $"Команда закончила «{job.Goal}». Сделано задач: {u.Cards.Count}." + (path != "" ? " Отчёт лежит в папке данных." : ""), "радость");
            Remember(u, "office", u.Last, 2);
        }

        public static string Safe(string s) => new string((s ?? "").Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());

        public static void StopJob(User u)
        {
            if (u.Job == null || !u.Job.Running) return;
            u.Job.Stopped = true; u.Job.Phase = "stopped";
            u.Planning = false;
            u.Last = "Остановлено: " + u.Job.Goal;
            foreach (var m in Crew(u)) { m.working = false; m.state = Connected(u, m) ? "свободен" : "нужно войти"; }
            Note(u, null, "stop", "стоп");
        }

        /// <summary>Plays out the job's steps whose time has come.</summary>
        public static void Tick(User u)
        {
            var job = u.Job;
            if (job == null || !job.Running) return;
            double el = Now - job.Start;
            // each step is stamped with its own time, not the time it is looked at
            while (job.Running && job.Next < job.Plan.Count && job.Plan[job.Next].at <= el)
            {
                _stepAt = job.Start + job.Plan[job.Next].at;
                try { job.Plan[job.Next++].act(u); }
                finally { _stepAt = 0; }
            }
        }

        public static object Team(User u)
        {
            var job = u.Job;
            var on = Crew(u).Where(m => Connected(u, m)).ToList();
            return new {
                turn = job.No, mode = "team", state = job.Running ? "working" : job.Stopped ? "error" : "done", phase = job.Phase,
                round = u.PlanState == "" ? 0 : 1, rounds_total = 1, people = on.Count,
                coordinator = on.FirstOrDefault()?.name ?? "", verifier = on.Skip(1).FirstOrDefault()?.name ?? "",
                spoken_by = u.Chat.LastOrDefault()?.who ?? "", ms = (int)((Now - job.Start) * 1000),
                spend = new { calls = on.Sum(m => m.calls), tin = on.Sum(m => m.tin), tout = on.Sum(m => m.tout), usd = u.Usd, estimated = true },
                containers = on.Select(m => new { m.id, m.provider, m.model, role = m == on[0] ? "coordinator" : "member", specialty = "code",
                    round = 1, status = m.state, ms = m.lastAt > 0 ? (int)((m.lastAt - job.Start) * 1000) : 0, m.tin, m.tout, m.usd }).ToArray(),
                disagreements = new object[0],
                check = new { kind = "review", cmd = "", ok = u.PlanState == "accepted", evidence = u.Chat.LastOrDefault(c => c.kind == "review")?.text ?? "" },
                result = u.Last
            };
        }

        public static Act JobStatus(User u)
        {
            var job = u.Job;
            var steps = u.Tasks.Select((x, i) => new Row { text = x, what = "", state = i < u.Cards.Count ? "done" : i == u.Cards.Count && job.Phase == "work" ? "run" : "wait" }).ToArray();
            return new Act { name = "executing", phase = "started", label = Doing(u), progress = job.Progress(Now),
                steps = steps, team = Team(u) };
        }

        /// <summary>GET /office: Codex works through its own CLI on the user's subscription (a bench in the office), the rest on API keys.</summary>
        public static object OfficeView(User u) => new {
            team = Crew(u).Select(m => new { m.name, state = m.state == "" ? (Connected(u, m) ? "свободен" : "нужно войти") : m.state, task = m.working ? u.Tasks.ElementAtOrDefault(u.Cards.Count) ?? "" : "",
                m.id, model = m.model + (m.effort != "" ? " · " + m.effort : ""), connected = Connected(u, m), subscription = m.id == "codex", m.working, m.usd, log = m.log.ToArray() }).ToArray(),
            cards = u.Cards.Select(c => new { c.title, c.failed }).ToArray(),
            chat = u.Chat.ToArray(),
            plan_state = u.PlanState, planning = u.Planning, tasks = u.Tasks.ToArray(),
            project = u.Project, folder = u.Folder, goal = u.Goal, busy = Doing(u), last = u.Last,
            answers = u.Answers, stage = u.Stage, plan = u.HasPlan, usd = u.Usd
        };

        /// <summary>POST /office/{uid}/{what}: the first form field carries the value.</summary>
        public static bool OfficeDo(User u, string what, string field, string value)
        {
            value = (value ?? "").Trim();
            string key = what == "set" ? field : what;
            switch (key)
            {
                case "goal": u.Goal = value; break;
                case "project": u.Project = value; break;
                case "folder": u.Folder = value; if (value != "" && !u.Permits.Contains(value)) u.Permits.Add(value); break;
                case "task": if (value != "") u.Tasks.Add(value); break;
                case "start": case "do": case "run": if (!Working(u)) StartJob(u, value != "" ? value : u.Goal); break;
                case "stop": StopJob(u); break;
                case "accept": u.PlanState = "accepted"; u.Planning = false; break;
                case "reject": u.PlanState = "rejected"; u.Planning = false; break;
                case "clear": if (!Working(u)) { u.Chat.Clear(); u.Cards.Clear(); u.Tasks.Clear(); u.PlanState = ""; u.HasPlan = false; u.Stage = 0; u.Last = ""; } break;
                case "say": case "chat": if (value != "") Note(u, null, "note", value); break;
                default: return false;
            }
            return true;
        }

        // --- city ---

        static string RoomState(bool working, bool failed, double lastAt, bool missing = false)
        {
            if (missing) return "missing";
            if (working) return "working";
            if (failed) return "failed";
            if (lastAt <= 0) return "never";
            return Now - lastAt < 86400 ? "today" : "idle";
        }

        static object Room(string id, string title, string item, string state, double at, int uses, string about, params string[] skills) =>
            new { id, title, item, state, at = at > 0 ? Clock(at) : "", skills, uses, about, tools = skills };

        static object Building(string id, string title, string kind, string now, float progress, string[] log, params (string title, object[] rooms)[] floors) =>
            new { id, title, kind, floors = floors.Select(f => new { f.title, rooms = f.rooms }).ToArray(), now, progress, log };

        static double At(User u, string skill) => u.SkillAt.TryGetValue(skill, out var t) ? t : 0;
        static int Uses(User u, string skill) => u.SkillUses.TryGetValue(skill, out var k) ? k : 0;

        public static object City(User u)
        {
            var crew = Crew(u);
            bool busy = Working(u);
            var talk = u.Events.LastOrDefault(e => e.kind == "assistant");
            var job = u.Job;
            float jp = job != null && job.Running ? job.Progress(Now) : 0f;
            double showAt = u.Shows.Count > 0 ? u.Shows[u.Shows.Count - 1].finished_at : 0;
            var list = new List<object> {
                Building("hq", "Ixmero", "hq", Running(u) != null ? "разговор" : "", 0, u.Events.Skip(Math.Max(0, u.Events.Count - 5)).Select(e => e.kind + ": " + Short(e.text, 60)).ToArray(),
                    ("Штаб", new[] {
                        Room("ixmero", "Ixmero", "desk", RoomState(Running(u) != null, false, talk?.created_at ?? 0), talk?.created_at ?? 0, u.Events.Count(e => e.kind == "assistant"), "разговор с тобой", "talk"),
                        Room("memory", "Память", "shelf", RoomState(false, false, u.Events.LastOrDefault(e => e.kind == "fact")?.created_at ?? 0), 0, u.Facts.Count, "фактов: " + u.Facts.Count, "memory") })),
                Building("dev", u.Project != "" ? u.Project : "Разработка", "office", busy ? Doing(u) : "", jp, u.Chat.Skip(Math.Max(0, u.Chat.Count - 5)).Select(c => c.who + ": " + Short(c.text ?? "", 60)).ToArray(),
                    (u.Goal != "" ? u.Goal : "Проект", crew.Select(m => Room(m.id, m.name, "laptop",
                        RoomState(m.working, job != null && job.Stopped && m.lastAt >= job.Start, m.lastAt, !Connected(u, m)), m.lastAt, m.calls, m.model, "code")).ToArray())),
                Building("studio", "Студия", "office", u.Live != "" ? "эфир @" + u.Live : "", 0, u.Shows.Select(s => "@" + s.channel + ": " + s.topic).TakeLast(5).ToArray(),
                    ("Эфир", new[] {
                        Room("host", "Ведущая", "mic", RoomState(u.Live != "", false, showAt), showAt, u.Shows.Count, u.Live != "" ? "в эфире" : "ждёт эфира", "live"),
                        Room("chat", "Чат эфира", "screen", RoomState(u.Live != "", false, showAt), showAt, u.Shows.Sum(s => s.comments) + (u.OnAir?.comments ?? 0), "реплики зрителей", "chat"),
                        Room("music", "Музыка", "speaker", RoomState(u.Live != "", false, showAt, false), showAt, 0, "фон передачи", "music") }),
                    ("Монтаж", new[] { Room("editor", "Монтажёр", "laptop", RoomState(false, false, showAt), showAt, u.Shows.Count, "передач: " + u.Shows.Count, "video") })),
                Building("research", "Исследования", "office", "", 0, new string[0],
                    ("Поиск", new[] { Room("search", "Поиск", "globe", RoomState(false, false, At(u, "search")), At(u, "search"), Uses(u, "search"), "ищет по сказанному", "search") })),
                Building("secretariat", "Секретариат", "office", "", 0, new string[0],
                    ("Почта", new[] { Room("mail", "Почта", "letter", RoomState(u.SkillBusy.Contains("mail"), false, At(u, "mail"), !SkillConnected(u, "mail")), At(u, "mail"), Uses(u, "mail"), "письма", "mail") })),
                Building("calendar", "Календарь", "office", "", 0, new string[0],
                    ("Расписание", new[] { Room("calendar", "Календарь", "clock", RoomState(u.SkillBusy.Contains("calendar"), false, At(u, "calendar"), !SkillConnected(u, "calendar")), At(u, "calendar"), Uses(u, "calendar"), "встречи", "calendar") })),
                Building("finance", "Финансы", "office", "", 0, new string[0],
                    ("Счёт", new[] { Room("spend", "Расходы", "coin", RoomState(false, false, u.Usd > 0 ? crew.Max(m => m.lastAt) : 0), 0, crew.Sum(m => m.calls), string.Format(System.Globalization.CultureInfo.InvariantCulture, "потрачено ${0:0.0000}", u.Usd), "finance") })),
            };
            return new { ok = true, buildings = list };
        }
    }
}
