// Stand-in for the brain server (an AI server that cannot be had here), the update server, the model
// catalogue and the avatar download host. This file: conversation. A text gets a reply made from what was
// said and what is remembered of the user, an emotion and actions chosen by keywords, a synthesised voice,
// and is delivered either at once (typed) or as streamed chunks (voice, turns started elsewhere).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxmeroBrain
{
    static partial class Brain
    {
        public static readonly object Gate = new object();
        static readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        public static string DataDir = "data";
        public static readonly CultureInfo Ru = new CultureInfo("ru-RU");

        public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        public static string Iso(double t) => DateTimeOffset.FromUnixTimeMilliseconds((long)(t * 1000)).ToString("yyyy-MM-ddTHH:mm:ssZ");

        public static User U(string id)
        {
            if (!Users.TryGetValue(id ?? "", out var u)) Users[id ?? ""] = u = new User { Id = id ?? "" };
            Tick(u);
            return u;
        }
        public static bool Forget(string id) => Users.Remove(id ?? "");
        public static IEnumerable<User> All => Users.Values;

        // --- voice clips: kept as text + voice, synthesised when fetched ---
        static readonly Dictionary<string, (string text, VoiceDef voice, string style)> Clips = new Dictionary<string, (string, VoiceDef, string)>();
        static readonly Queue<string> ClipOrder = new Queue<string>();
        static int _clipSeq;

        public static string Clip(string text, VoiceDef voice, string style)
        {
            string id = (++_clipSeq).ToString("x6");
            Clips[id] = (text, voice, style);
            ClipOrder.Enqueue(id);
            while (ClipOrder.Count > 500) Clips.Remove(ClipOrder.Dequeue());
            return "/audio/" + id + ".wav";
        }
        public static bool ClipOf(string id, out (string text, VoiceDef voice, string style) c) => Clips.TryGetValue(id, out c);

        /// <summary>The voice she speaks with; a paid voice without a key falls back to a free one of the same sex.</summary>
        public static VoiceDef VoiceFor(User u, out string note)
        {
            note = "";
            var want = Catalog.Voices.FirstOrDefault(v => v.id == u.Voice)
                ?? Catalog.Voices.First(v => v.free && v.sex == (u.AvatarSex == "male" ? "male" : "female"));
            if (want.free || u.Keys.ContainsKey(want.provider)) return want;
            var free = Catalog.Voices.First(v => v.free && v.sex == want.sex);
            note = string.Format("Для голоса «{0}» нужен ключ {1} — пока говорю голосом «{2}».", want.title, want.provider, free.title);
            return free;
        }
        static string Say(User u, string text) => Clip(text, VoiceFor(u, out _), u.VoiceStyle);

        public static void Remember(User u, string kind, string text, int importance = 1)
        {
            u.Events.Add(new MemEvent { kind = kind, text = text, created_at = Now, importance = importance });
            if (u.Events.Count > 1000) u.Events.RemoveAt(0);
        }

        // --- words -> meaning ---
        static readonly (string emo, string[] keys)[] Moods = {
            ("смех", new[] { "хаха", "ха-ха", "смешн", "шутк", "lol", "haha" }),
            ("восторг", new[] { "ура", "восторг", "потрясающ", "салют", "фейерверк", "wow", "amazing" }),
            ("нежность", new[] { "обнима", "нежн", "милая", "лепест", "hug" }),
            ("радость", new[] { "спасибо", "рад", "рада", "круто", "класс", "отлично", "супер", "люблю", "нравит", "монет", "thanks", "great", "love" }),
            ("грусть", new[] { "грустн", "печал", "жаль", "скучаю", "плохо", "тоск", "sad" }),
            ("злость", new[] { "злюсь", "бесит", "ненавиж", "злой", "angry" }),
            ("страх", new[] { "страшн", "боюсь", "ужас", "scared" }),
            ("удивление", new[] { "ого", "неужели", "вау", "удивительн", "really" }),
            ("усталость", new[] { "устал", "устала", "tired" }),
            ("сонливость", new[] { "спать", "сонн", "sleep" }),
            ("смущение", new[] { "красивая", "красотка", "beautiful" }),
            ("задумчивость", new[] { "почему", "зачем", "как думаешь", "why" }),
            ("интерес", new[] { "расскажи", "интересн", "что такое", "как", "tell me" }),
        };

        static readonly string[] AirOff = { "закончи", "заканчива", "заверш", "останови", "выключи", "стоп", "хватит", "конец" };

        /// <summary>Lower case with ё as е, as the keywords are written.</summary>
        static string Norm(string s) => (s ?? "").ToLowerInvariant().Replace('ё', 'е');
        static string[] Words(string t) => Regex.Split(t, @"[^\p{L}\p{N}\-]+").Where(w => w.Length > 0).ToArray();

        static bool Has(string t, string[] words, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (k.Contains(' ')) { if (t.Contains(k)) return true; continue; }
                foreach (var w in words)
                    if (k.Length <= 3 ? w == k : w.StartsWith(k)) return true;
            }
            return false;
        }

        public static string Mood(string text, string fallback = "нейтраль")
        {
            string t = Norm(text);
            var w = Words(t);
            foreach (var (emo, keys) in Moods)
                if (Has(t, w, keys)) return emo;
            return t.Contains('?') ? "интерес" : fallback;
        }

        static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
        static string Clean(string s) => (s ?? "").Trim().Trim('«', '»', '"', '\'', '.', '!', '?', ',', ':', ' ');
        static string Short(string s, int n) => s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        static string Y(User u, string ty, string vy) => u.Formal ? vy : ty;

        static readonly (string word, int form)[] Forms = {
            ("сфер", 0), ("волн", 1), ("рой", 2), ("кольц", 3), ("спектр", 4), ("туманн", 5), ("вод", 6), ("систем", 7),
            ("планет", 8), ("портал", 9), ("электр", 10), ("огн", 11), ("огон", 11), ("сердц", 14), ("молни", 15), ("гроз", 16), ("календар", 19),
        };
        static readonly (string word, string hex)[] Colors = {
            ("красн", "#FF3B1F"), ("оранж", "#FF8A4D"), ("желт", "#FFD27A"), ("зелен", "#3DF5C8"), ("голуб", "#4FD8FF"),
            ("син", "#2E6BFF"), ("фиолет", "#8A5CFF"), ("розов", "#FF4FB8"), ("бел", "#E8F0FF"), ("золот", "#FFC44D"),
        };

        /// <summary>Reads one text and works out the answer: reply, mood, actions, effects, wishes, memory.</summary>
        public static Answer Think(User u, string text, string ui, string contextId, string mode = "text")
        {
            var a = new Answer();
            string raw = (text ?? "").Trim();
            string t = Norm(raw);
            var w = Words(t);
            // the UI language the user chose, else the text's own
            bool en = u.Lang == "en" || (u.Lang != "ru" && !Regex.IsMatch(raw, @"\p{IsCyrillic}") && Regex.IsMatch(raw, @"[A-Za-z]"));
            var parts = new List<string>();
            string who = !string.IsNullOrEmpty(u.Address) ? u.Address : u.Name;
            Match m;

            // memory: name, likes, age, home, "remember that"
            if ((m = Regex.Match(raw, @"(?:меня зовут|зови меня|my name is|call me)\s+([\p{L}\-]+)", RegexOptions.IgnoreCase)).Success)
            {
                string name = Cap(m.Groups[1].Value);
                bool call = m.Value.ToLowerInvariant().StartsWith("зови") || m.Value.ToLowerInvariant().StartsWith("call");
                if (call) u.Address = name; else u.Name = name;
                AddFact(u, (call ? "Просит звать себя: " : "Зовут: ") + name);
                parts.Add(en ? $"Nice to meet you, {name}!" : $"Приятно познакомиться, {name}! Запомнила.");
                who = call || string.IsNullOrEmpty(u.Address) ? name : u.Address;
                a.Emotion = "радость";
            }
            foreach (Match lm in Regex.Matches(raw, @"(?:я люблю|мне нравится|мне нравятся|i love|i like)\s+([^.,!?;]+)", RegexOptions.IgnoreCase))
            {
                string like = Clean(lm.Groups[1].Value);
                if (like.Length == 0) continue;
                if (!u.Likes.Contains(like)) u.Likes.Add(like);
                AddFact(u, "Любит: " + like);
                parts.Add(en ? $"Noted: you love {like}." : Y(u, $"Запомнила: ты любишь {like}.", $"Запомнила: вы любите {like}."));
                a.Emotion = "радость";
            }
            if ((m = Regex.Match(t, @"мне\s+(\d{1,3})\s+(?:год|лет|года)")).Success) { AddFact(u, "Возраст: " + m.Groups[1].Value); parts.Add("Запомнила возраст."); }
            if ((m = Regex.Match(raw, @"я живу в\s+([^.,!?;]+)", RegexOptions.IgnoreCase)).Success) { AddFact(u, "Живёт в " + Clean(m.Groups[1].Value)); parts.Add("Запомнила, где " + Y(u, "ты живёшь.", "вы живёте.")); }
            if ((m = Regex.Match(raw, @"запомни[,:]?\s+(?:что\s+)?([^.!?]+)", RegexOptions.IgnoreCase)).Success) { AddFact(u, Cap(Clean(m.Groups[1].Value))); parts.Add("Запомнила."); }
            if (Regex.IsMatch(t, @"на вы\b|обращайся ко мне на вы")) { u.Formal = true; parts.Add("Хорошо, буду на «вы»."); }
            else if (Regex.IsMatch(t, @"на ты\b|давай на ты")) { u.Formal = false; parts.Add("Договорились, на «ты»."); }

            // questions about memory
            if (Regex.IsMatch(t, @"как меня зовут|what is my name|what's my name"))
                parts.Add(string.IsNullOrEmpty(u.Name) ? Y(u, "Ты ещё не сказал, как тебя зовут.", "Вы ещё не сказали, как вас зовут.") : Y(u, "Тебя зовут ", "Вас зовут ") + u.Name + ".");
            if (Regex.IsMatch(t, @"что (?:ты|вы) (?:обо мне |про меня )?(?:знаешь|помнишь|знаете|помните)|что я люблю"))
                parts.Add(u.Facts.Count == 0 ? "Пока я ничего о тебе не знаю." : "Вот что я помню: " + string.Join("; ", u.Facts.Take(8)) + ".");

            // dances
            bool dance = Has(t, w, "танц", "станц", "потанц", "пляс", "спляш", "dance", "связк");
            bool halt = Regex.IsMatch(t, @"(?:хватит|стоп|перестань|прекрати|не|stop)\s+(?:\p{L}+\s+)?(?:танц|пляс|dancing)") || Has(t, w, "остановись", "замри");
            if (halt)
            {
                a.Actions.Add(new Act { name = "groove_stop", phase = "completed" });
                parts.Add(en ? "Stopping." : "Всё, останавливаюсь.");
            }
            else if (dance)
            {
                string style = DanceStyle(t, w, ui);
                if (style == "dance_combo") a.Actions.Add(new Act { name = "dance_combo", phase = "started", label = "Связка" });
                else a.Actions.Add(new Act { name = "groove", phase = "started", label = style });
                string shown = style == "all" ? "все танцы по очереди" : style == "" ? "что-нибудь своё" : style == "dance_combo" ? "связку"
                    : style == "bboy1" ? "брейк" : style == "bboy2" ? "брейк 2" : style == "bboy3" ? "брейк на голове" : style == "gangnam" ? "Gangnam Style" : style;
                parts.Add(en ? "Dancing!" : $"Танцую: {shown}!");
                a.Emotion = "восторг";
                a.Steps.Add(new Row { text = "Выбираю танец", what = shown });
            }

            // screen effects and pictures
            foreach (var (key, name, said) in new[] { ("салют", "салют", "Салют!"), ("фейерверк", "салют", "Салют!"), ("лепест", "лепестки", "Лепестки для тебя."), ("монет", "монеты", "Лови монеты!") })
                if (Has(t, w, key) && !a.Effects.Exists(f => f.name == name))
                {
                    // a count next to the word: "50 монет", "салют из 20"
                    var c = Regex.Match(t, @"(\d{1,3})\s*(?:\p{L}+\s)?" + key + @"|" + key + @"\p{L}*\s*(?:из\s*|в\s*)?(\d{1,3})");
                    int n = c.Success ? Math.Min(300, int.Parse(c.Groups[1].Success ? c.Groups[1].Value : c.Groups[2].Value)) : 0;
                    a.Effects.Add(new Fx { name = name, amount = n });
                    parts.Add(said);
                    a.Steps.Add(new Row { text = "Готовлю эффект", what = name });
                }
            if (Regex.IsMatch(t, @"(?:убери|скрой|спрячь|закрой) (?:картинку|фото|изображение)"))
            {
                a.Effects.Add(new Fx { name = "картинка_скрыть" });
                parts.Add("Убрала картинку.");
            }
            foreach (Match um in Regex.Matches(raw, @"https?://[^\s«»""']+"))
            {
                string url = um.Value.TrimEnd('.', ',', '!', '?', ')');
                a.Effects.Add(new Fx { url = url, hold = 12 });
                parts.Add("Показываю картинку.");
            }
            if ((m = Regex.Match(raw, @"(?:покажи|показать)\s+(?:картинку\s+)?([\w\-]+\.(?:png|jpe?g|gif|webp))", RegexOptions.IgnoreCase)).Success
                && System.IO.File.Exists(System.IO.Path.Combine(DataDir, "pics", m.Groups[1].Value)))
            {
                a.Effects.Add(new Fx { url = "/pics/" + m.Groups[1].Value, hold = 12 });
                parts.Add("Вот она.");
            }
            if ((m = Regex.Match(raw, @"открой\s+(?:картинку\s+|файл\s+|папку\s+)?((?:[A-Za-z]:\\|/|~)\S*)", RegexOptions.IgnoreCase)).Success)
            {
                a.OpenPicture = m.Groups[1].Value;
                parts.Add("Открываю.");
            }
            if ((m = Regex.Match(raw, @"((?:[A-Za-z]:\\|/)[^\s,;«»""]+)")).Success && Has(t, w, "разреша", "можно", "доступ", "allow"))
            {
                string folder = m.Groups[1].Value.TrimEnd('.', '!');
                if (!u.Permits.Contains(folder)) u.Permits.Add(folder);
                parts.Add("Папка разрешена: " + folder + ".");
            }

            // looks: the orb or an avatar by name
            if (Regex.IsMatch(t, @"(?:сними|убери|выключи) (?:шар|орб|вид из частиц)|без шара|стань собой"))
            {
                a.Orb = new OrbWish { op = "off" };
                parts.Add("Снимаю шар.");
            }
            else if ((m = Regex.Match(raw, @"(?:сделай|создай|собери)\s+(?:себе\s+)?(нов\w*\s+)?(?:шар|вид|облик|орб)\w*\s*(.*)", RegexOptions.IgnoreCase)).Success)
            {
                string name = Cap(Clean(Regex.Replace(m.Groups[2].Value, @"^(?:под названием|с именем|называется)\s+", "").Split(',')[0]));
                a.Orb = new OrbWish { op = m.Groups[1].Success ? "new" : "make", preset = Preset(name.Length > 0 ? name : "Мой вид", t) };
                parts.Add($"Собрала вид «{a.Orb.preset.name}» и надела.");
            }
            else if ((m = Regex.Match(raw, @"(?:надень|стань|превратись в|переоденься в|включи вид|выгляди как|покажись как)\s+(.+)", RegexOptions.IgnoreCase)).Success)
            {
                string name = Clean(Regex.Replace(Clean(m.Groups[1].Value), @"^(?:шар|вид|облик|аватар|аватара)\s+", "", RegexOptions.IgnoreCase));
                // "надень Луну": one word in the accusative is put back to -а/-я, as the names are spelled
                if (!name.Contains(' ') && name.Length > 2 && (name.EndsWith("у") || name.EndsWith("ю")))
                    name = name.Substring(0, name.Length - 1) + (name.EndsWith("у") ? "а" : "я");
                if (name.Length > 0) { a.Orb = new OrbWish { op = "wear", name = name }; parts.Add($"Надеваю: {name}."); }
            }

            // on air
            bool air = Has(t, w, "эфир", "стрим", "трансляц");
            if (air && Has(t, w, AirOff))
            {
                if (u.Live != "") { EndLive(u); parts.Add("Эфир закончен. Спасибо всем!"); }
                else parts.Add("Эфира сейчас нет.");
            }
            else if (air && Has(t, w, "начни", "начина", "начать", "выйди", "выходи", "включи", "запусти", "иди", "пойдем", "go live"))
            {
                var ch = Regex.Match(raw, @"@(\w+)");
                StartLive(u, ch.Success ? ch.Groups[1].Value : "ixmero", raw);
                parts.Add($"Выхожу в эфир @{u.Live}!");
                a.Emotion = "восторг";
            }

            // work for the team
            if ((m = Regex.Match(raw, @"(?:поручи команде|задача команде|задача для команды|команда,|команде,|команде:)\s*(.+)", RegexOptions.IgnoreCase)).Success)
            {
                string goal = Clean(m.Groups[1].Value);
                if (u.Job != null && u.Job.Running) parts.Add($"Команда ещё занята: «{u.Job.Goal}».");
                else { StartJob(u, goal); parts.Add($"Поручила команде: «{goal}». Скажу, когда закончат."); }
                a.Steps.Add(new Row { text = "Ставлю задачу команде", what = goal });
            }

            // status name for the live work view
            if (Has(t, w, "найди", "поищи", "найти", "погугли", "search", "find")) { a.ActName = "searching"; a.ActLabel = "Ищу"; Use(u, "search"); }
            else if (Has(t, w, "прочитай", "прочти", "read")) { a.ActName = "reading"; a.ActLabel = "Читаю"; }
            else if (Has(t, w, "напиши", "write")) { a.ActName = "writing"; a.ActLabel = "Пишу"; }
            if (Has(t, w, "браузер", "сайт", "browser")) a.App = "browser:tabs";
            else if (Has(t, w, "почт", "письм", "mail")) { a.App = "mail:inbox"; Use(u, "mail"); }
            else if (Has(t, w, "календар", "встреч", "calendar")) { a.App = "calendar:today"; Use(u, "calendar"); }

            // the feed item being looked at
            var item = string.IsNullOrEmpty(contextId) ? null : u.Feed.FirstOrDefault(f => f.context_id == contextId || f.external_id == contextId);
            if (item != null) parts.Add($"Про «{item.title}»: {item.summary}");

            // a voice heard but not understood
            if (raw.StartsWith("[голос"))
            {
                // Speech is never recognised in this stub: a heard sound arrives only as the
                // bracketed length-and-loudness text that Describe makes, so everything matched
                // above is dropped and the reply asks for typed text instead.
                parts.Clear();
                parts.Add($"Слышу {Y(u, "тебя", "вас")}: {raw.Trim('[', ']')}. Слов не разберу — распознавания речи здесь нет. {Y(u, "Напиши", "Напишите")} мне текстом.");
                a.Emotion = "задумчивость";
            }
            else if (parts.Count == 0 && mode == "air") parts.Add(Cap(Regex.Replace(raw, @"\s*@\w+", "")));   // a cue is said on air as it is
            else if (parts.Count == 0)
            {
                string said = Short(raw, 160);
                if (en) parts.Add((who != "" ? who + ", you wrote" : "You wrote") + $": «{said}».");
                else if (mode == "voice") parts.Add((who != "" ? who + ", " + Y(u, "ты говоришь", "вы говорите") : Y(u, "Ты говоришь", "Вы говорите")) + $": «{said}».");
                else parts.Add((who != "" ? who + ", " + Y(u, "ты пишешь", "вы пишете") : Y(u, "Ты пишешь", "Вы пишете")) + $": «{said}».");
                if (raw.Contains('?')) parts.Add(en ? "I can only answer from what you told me." : "Отвечаю только тем, что " + Y(u, "ты рассказал", "вы рассказали") + " и что я запомнила.");
                if (u.Likes.Count > 0) parts.Add((en ? "I remember you love " : Y(u, "Помню, ты любишь ", "Помню, вы любите ")) + u.Likes[Math.Abs(raw.Length) % u.Likes.Count] + ".");
            }
            else if (who != "" && !parts[0].Contains(who)) parts[0] = who + ", " + char.ToLower(parts[0][0]) + parts[0].Substring(1);

            // engine state: a provider that needs a key, a model nobody offers
            var prov = Catalog.Providers.FirstOrDefault(p => p.id == u.Provider);
            if (prov.id != null && !prov.keyless && !u.Keys.ContainsKey(u.Provider) && !u.Keys.ContainsKey("openrouter"))
            {
                a.NeedsKey = true;
                parts.Add($"Для {prov.title} нужен ключ — впиши его в настройках.");
            }
            else if (!Catalog.Known(u.Model)) { a.NeedsModel = true; parts.Add($"Модели «{u.Model}» нет в каталоге — выбери другую."); }

            a.Text = string.Join(" ", parts);
            if (a.Emotion == "нейтраль") a.Emotion = Mood(raw);
            a.Steps.Insert(0, new Row { text = "Читаю: «" + Short(raw, 40) + "»", what = "" });
            if (u.Facts.Count > 0) a.Steps.Insert(1, new Row { text = "Вспоминаю", what = "фактов: " + u.Facts.Count });
            a.Steps.Add(new Row { text = "Отвечаю", what = "" });
            Remember(u, "user", raw);
            return a;
        }

        static void AddFact(User u, string fact)
        {
            // A new fact of the same kind ("Зовут: …") replaces the old one.
            int colon = fact.IndexOf(':');
            if (colon > 0 && !fact.StartsWith("Любит")) u.Facts.RemoveAll(f => f.StartsWith(fact.Substring(0, colon + 1)));
            if (!u.Facts.Contains(fact)) u.Facts.Add(fact);
            Remember(u, "fact", fact, 3);
        }

        static void Use(User u, string skill)
        {
            u.SkillUses[skill] = (u.SkillUses.TryGetValue(skill, out int k) ? k : 0) + 1;
            u.SkillAt[skill] = Now;
        }

        /// <summary>Dance wish: "all", a break number (bboy1..3), a named style, or one of the avatar's dances from ui_context.</summary>
        static string DanceStyle(string t, string[] w, string ui)
        {
            if (Has(t, w, "связк")) return "dance_combo";
            if (Has(t, w, "все", "по очереди", "подряд", "all")) return "all";
            if (Has(t, w, "брейк", "break", "bboy"))
            {
                if (t.Contains("на голове")) return "bboy3";
                var d = Regex.Match(t, @"(?:брейк|break|bboy)\D{0,3}([1-3])");
                return "bboy" + (d.Success ? d.Groups[1].Value : "1");
            }
            if (Has(t, w, "гангнам", "gangnam")) return "gangnam";
            if (Regex.IsMatch(t, "хип-?хоп|hip-?hop")) return t.Contains("рук") ? "Хип-хоп руками" : "Хип-хоп";
            if (Has(t, w, "грац", "плавн")) return "Грация";
            var list = Regex.Match(ui ?? "", @"твои танцы:\s*([^\n]+)");
            if (list.Success)
                foreach (var name in list.Groups[1].Value.Split(','))
                {
                    string n = Norm(name.Trim());
                    if (n.Length > 2 && t.Contains(n)) return name.Trim();
                }
            return "";
        }

        static OrbPreset Preset(string name, string t)
        {
            var p = new OrbPreset { name = name };
            foreach (var (word, form) in Forms) if (t.Contains(word)) { p.form = form; break; }
            var cols = Colors.Where(c => t.Contains(c.word)).Select(c => c.hex).ToList();
            if (cols.Count > 0) p.core = cols[0];
            if (cols.Count > 1) p.glow = cols[1];
            if (t.Contains("быстр")) p.speed = 1.6f;
            if (t.Contains("медлен")) p.speed = 0.6f;
            if (t.Contains("густ") || t.Contains("плотн")) p.density = 1.5f;
            return p;
        }

        // --- turns ---

        static Turn NewTurn(User u, Answer a, bool foreign, bool streamed, double think)
        {
            var tn = new Turn { Id = ++u.TurnSeq, Start = Now, Think = think, A = a, Text = a.Text, Emotion = a.Emotion };
            u.Turns[tn.Id] = tn;
            foreach (var old in u.Turns.Keys.Where(k => k < tn.Id - 50).ToList()) u.Turns.Remove(old);
            if (foreign) { u.Foreign = tn.Id; u.ForeignAt = Now; }
            if (streamed) Split(u, tn);
            Remember(u, "assistant", a.Text);
            return tn;
        }

        /// <summary>Sentence by sentence: each chunk its own clip; an effect rides the chunk that names it.</summary>
        static void Split(User u, Turn tn)
        {
            tn.Chunks = new List<Chunk>();
            var voice = VoiceFor(u, out tn.VoiceNote);
            var left = new List<Fx>(tn.A.Effects);
            // A named effect waits for the first four letters of its name in the chunk (ArmAnchored fires it there).
            string Key(Fx f) => string.IsNullOrEmpty(f.name) || f.name.Length < 4 || f.name.Contains('_') ? null : f.name.Substring(0, 4);
            foreach (var s in Regex.Split(tn.Text, @"(?<=[.!?…])\s+").Where(s => s.Trim().Length > 0))
            {
                var mine = left.Where(f => Key(f) != null && s.ToLowerInvariant().Contains(Key(f))).ToList();
                left.RemoveAll(mine.Contains);
                mine = mine.Select(f => new Fx { name = f.name, amount = f.amount, after = Key(f) }).ToList();
                if (tn.Chunks.Count == 0) { mine.AddRange(left.Where(f => Key(f) == null)); left.RemoveAll(f => Key(f) == null); }
                tn.Chunks.Add(new Chunk {
                    text = s, audioUrl = Clip(s, voice, u.VoiceStyle), subtitle = s,
                    emotion = tn.Chunks.Count == 0 ? tn.Emotion : Mood(s, ""), effects = mine.ToArray() });
                tn.ChunkSec.Add(Wav.Seconds(s, u.VoiceStyle));
            }
            if (left.Count > 0 && tn.Chunks.Count > 0) tn.Chunks[0].effects = tn.Chunks[0].effects.Concat(left).ToArray();
        }

        /// <summary>A turn this user's window did not start itself: the watcher plays it through /talk/current and /talk/poll.</summary>
        public static Turn ForeignTurn(User u, string text, string emotion, Act[] actions = null, List<Fx> fx = null)
        {
            var a = new Answer { Text = text, Emotion = emotion ?? Mood(text) };
            if (actions != null) a.Actions.AddRange(actions);
            if (fx != null) a.Effects.AddRange(fx);
            a.Steps.Add(new Row { text = "Говорю сама", what = Short(text, 30) });
            return NewTurn(u, a, true, true, 0.3);
        }

        /// <summary>POST /talk. Typed text answers in one reply after a short think; voice and other clients stream.</summary>
        public static (object reply, Turn turn) Talk(User u, string text, string ui, string contextId, bool voice, bool foreign, string heard)
        {
            var a = Think(u, text, ui, contextId, voice ? "voice" : "text");
            u.Held = false;   // the user's turn came: the hold for their voice is over
            // one-shot wishes the client takes from /talk/current
            if (!voice && !foreign) u.Effects.AddRange(a.Effects);
            if (a.Orb != null) u.Orb = a.Orb;
            double think = 0.35 + 0.25 * a.Steps.Count;
            var tn = NewTurn(u, a, foreign, voice || foreign, think);
            if (voice || foreign)
                return (new { streaming = true, turn = tn.Id, heard = heard ?? "", text = "", silence = false, working = Working(u), doing = Doing(u) }, tn);
            string audio = Say(u, a.Text);
            tn.SpeakUntil = tn.Start + think + Wav.Seconds(a.Text, u.VoiceStyle);
            return (new {
                heard = "", text = a.Text, emotion = a.Emotion, audioUrl = audio, cards = new Card[0], actions = a.Actions,
                silence = false, working = Working(u), streaming = false, turn = tn.Id,
                needs_key = a.NeedsKey, needs_money = false, needs_model = a.NeedsModel, payUrl = "",
                live = u.Live, open_picture = a.OpenPicture, effects = a.Effects, orb = a.Orb, doing = Doing(u)
            }, tn);
        }

        public static bool Working(User u) => u.Job != null && u.Job.Running;
        public static string Doing(User u) => Working(u) ? "Команда: " + u.Job.Goal : "";

        /// <summary>GET /talk/poll: chunks ready after `after`, then done + final.</summary>
        public static object Poll(User u, int turn, int after)
        {
            if (!u.Turns.TryGetValue(turn, out var tn) || tn.Chunks == null)
                return new { chunks = new Chunk[0], next = after, done = true, final = new { text = "", emotion = "", error = "хода " + turn + " нет" } };
            double now = Now;
            var list = new List<Chunk>();
            bool held = u.Held && now - u.HeldAt < 5;
            if (!tn.Stopped && !held)
                for (int i = Math.Max(0, after); i < tn.Chunks.Count && tn.ReadyAt(i) <= now; i++)
                {
                    list.Add(tn.Chunks[i]);
                    tn.SpeakUntil = Math.Max(tn.SpeakUntil, now) + tn.ChunkSec[i];
                }
            int next = after + list.Count;
            tn.Delivered = Math.Max(tn.Delivered, next);
            bool done = tn.Stopped || next >= tn.Chunks.Count;
            object status = done || list.Count > 0 ? null : StatusOf(u, tn, now);
            return new {
                chunks = list, next, done, status, effects = new Fx[0],
                final = done ? new {
                    text = tn.Said ?? tn.Text, emotion = tn.Emotion, cards = new Card[0], actions = tn.A.Actions,
                    error = "", voiceNote = tn.VoiceNote, payUrl = "" } : null
            };
        }

        /// <summary>GET /talk/current: the latest turn started elsewhere, live show, background work, one-shot wishes.</summary>
        public static object Current(User u)
        {
            var fx = u.Effects.ToArray(); u.Effects.Clear();
            var orb = u.Orb; u.Orb = null;
            var card = u.Card; u.Card = null;
            bool fresh = u.Foreign > 0 && Now - u.ForeignAt < 120;
            // a music skill setting while on air: the path set, else the app's own music
            string OnAir(string key) => u.Live == "" ? "" : Values(u, "music").GetValueOrDefault(key, "") is string f && f != "" ? f : "builtin";
            return new {
                turn = fresh ? u.Foreign : 0, working = Working(u), doing = Doing(u),
                live = u.Live, music = OnAir("folder"), dance_music = OnAir("dance"),
                effects = fx, orb, show_card = card
            };
        }

        static Turn Running(User u)
        {
            double now = Now;
            return u.Turns.Values.Where(x => x.Running(now)).OrderByDescending(x => x.Id).FirstOrDefault();
        }

        /// <summary>GET /status: the running turn's plan, else the team's work, else idle.</summary>
        public static Act Status(User u)
        {
            var tn = Running(u);
            if (tn != null) return StatusOf(u, tn, Now);
            if (Working(u)) return JobStatus(u);
            return new Act { name = "idle", phase = "completed", label = "", progress = 0 };
        }

        static Act StatusOf(User u, Turn tn, double now)
        {
            double el = now - tn.Start;
            if (el >= tn.Think)
            {
                double len = Math.Max(0.1, tn.SpeakUntil - tn.Start - tn.Think);
                return new Act { name = "speaking", phase = "started", label = "Говорю", progress = (float)Math.Clamp((el - tn.Think) / len, 0, 1),
                    app = tn.A.App, aside = tn.A.App != "", team = Working(u) ? Team(u) : null };
            }
            var rows = tn.A.Steps;
            double step = tn.Think / Math.Max(1, rows.Count);
            var plan = rows.Select((r, i) => new Row { text = r.text, what = r.what,
                state = el >= (i + 1) * step ? "done" : el >= i * step ? "run" : "wait" }).ToArray();
            return new Act { name = tn.A.ActName, phase = "started", label = tn.A.ActLabel, progress = (float)(el / tn.Think),
                plan = plan, steps = plan, app = tn.A.App, aside = tn.A.App != "", team = Working(u) ? Team(u) : null };
        }

        /// <summary>POST /talk/stop: stops the running turn; a text with it becomes a new turn of its own.</summary>
        public static bool Stop(User u, string text)
        {
            var tn = Running(u);
            if (tn != null)
            {
                tn.Stopped = true;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var a = Think(u, text, "", "", "text");
                    if (a.Orb != null) u.Orb = a.Orb;
                    NewTurn(u, a, true, true, 0.35 + 0.25 * a.Steps.Count);
                }
                return true;
            }
            if (string.IsNullOrWhiteSpace(text) && Working(u)) { StopJob(u); return true; }
            return false;
        }

        /// <summary>POST /talk/cut: she was cut off; remember how far she got.</summary>
        public static void Cut(User u, int turn, string said)
        {
            if (!u.Turns.TryGetValue(turn, out var tn)) return;
            tn.Stopped = true;
            tn.Said = said ?? "";
            var ev = u.Events.LastOrDefault(e => e.kind == "assistant" && e.text == tn.Text);
            if (ev != null) ev.text = tn.Said + "… (перебили)";
        }

        public static void Hold(User u, string why)
        {
            u.Held = why != "release";
            u.HeldAt = Now;
        }

        /// <summary>A short description of a heard sound from its own measures (no speech recognition here).</summary>
        public static string Describe(Wav.Heard h) =>
            string.Format(Ru, "[голос {0:0.0} с из {1:0.0} с, {2:0} дБ]", h.speech, h.ms / 1000.0, h.Db);

        // --- live show ---

        public static void StartLive(User u, string channel, string topic)
        {
            if (u.Live != "") return;
            u.Live = channel;
            u.OnAir = new Show { channel = channel, topic = Short(topic ?? "", 80), reason = "по просьбе", program = "разговор", started_at = Now };
            Remember(u, "live", "Эфир @" + channel);
        }

        public static void EndLive(User u)
        {
            if (u.OnAir != null)
            {
                var s = u.OnAir;
                s.finished_at = Now;
                s.minutes = (int)Math.Round((s.finished_at - s.started_at) / 60);
                u.Shows.Add(s);
                u.OnAir = null;
            }
            u.Live = "";
        }

        /// <summary>POST /live/{uid}/cue: a word into the show; she answers it on air.</summary>
        public static bool Cue(User u, string text)
        {
            string t = Norm(text);
            var w = Words(t);
            if (Has(t, w, "эфир", "стрим") && Has(t, w, AirOff))
            {
                if (u.Live == "") return false;
                ForeignTurn(u, "Эфир заканчиваю. Спасибо, что были с нами!", "нежность");
                EndLive(u);
                return true;
            }
            if (u.Live == "")
            {
                var ch = Regex.Match(text ?? "", @"@(\w+)");
                StartLive(u, ch.Success ? ch.Groups[1].Value : "ixmero", text);
            }
            var s = u.OnAir;
            s.comments++; s.answers++; s.writers = Math.Max(s.writers, 1); s.talked_to = s.writers;
            var acts = new List<Act>();
            if (Has(t, w, "танц", "станц", "dance")) { s.wants.dance++; acts.Add(new Act { name = "dance_combo", phase = "started", label = "Связка" }); }
            if (t.Contains('?')) s.wants.questions++;
            if (Has(t, w, "привет", "здравствуй", "hello", "hi")) s.wants.greetings++;
            var topics = s.topics.ToList();
            foreach (var word in w.Where(x => x.Length > 4))
            {
                var tp = topics.FirstOrDefault(x => x.topic == word);
                if (tp == null) topics.Add(tp = new ShowTopic { topic = word });
                tp.count++;
            }
            s.topics = topics.OrderByDescending(x => x.count).Take(10).ToArray();
            var a = Think(u, text, "", "", "air");
            string say = a.Text;
            s.voice_chars += say.Length;
            ForeignTurn(u, say, a.Emotion, acts.Concat(a.Actions).ToArray(), a.Effects);
            return true;
        }
    }
}
