// Stand-in for the brain server (an AI server that cannot be had here), the update server, the model
// catalogue and the avatar download host. This file: the settings and data answers (profile, memory,
// feed, skills, engine and keys, models, voices, subscription), each built from the user's stored state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace IxmeroBrain
{
    static partial class Brain
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Profile(User u) => new {
            known = u.Name != "" || u.Facts.Count > 0,
            user = new { name = u.Name, address = u.Address, about = u.About, formal = u.Formal },
            avatar = u.Avatar != "" ? u.Avatar : u.Worn
        };

        public static void SaveProfile(User u, JsonElement b)
        {
            string name = Str(b, "name");
            if (name != null && name.Trim() != u.Name) { u.Name = name.Trim(); if (u.Name != "") AddFact(u, "Зовут: " + u.Name); }
            u.Address = Str(b, "address")?.Trim() ?? u.Address;
            u.About = Str(b, "about")?.Trim() ?? u.About;
            if (b.ValueKind == JsonValueKind.Object && b.TryGetProperty("formal", out var f) && (f.ValueKind == JsonValueKind.True || f.ValueKind == JsonValueKind.False)) u.Formal = f.GetBoolean();
            u.Avatar = Str(b, "avatar_name") ?? u.Avatar;
        }

        public static object Memory(User u, int limit, string q)
        {
            q = (q ?? "").Trim().ToLowerInvariant();
            bool Hit(string s) => q == "" || (s ?? "").ToLowerInvariant().Contains(q);
            var ev = u.Events.Where(e => Hit(e.text)).ToList();
            if (limit <= 0) limit = 40;
            return new { facts = u.Facts.Where(Hit).ToArray(), events = ev.Skip(Math.Max(0, ev.Count - limit)).ToArray() };
        }

        // --- feed: items from the user's topics and what they said they love ---

        static double Period(string f) => f == "hourly" ? 3600 : f == "weekly" ? 7 * 86400 : 86400;

        public static object FeedPrefs(User u) => new { specialists = u.Specialists.ToArray(), topics = u.Topics.ToArray(), frequency = u.Frequency };

        public static void FeedBuild(User u)
        {
            double now = Now;
            var topics = u.Topics.Concat(u.Likes).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
            var specs = u.Specialists.Count > 0 ? u.Specialists : new List<string> { "general" };
            var items = new List<FeedItem>();
            u.FeedAt = now;
            foreach (var topic in topics)
                foreach (var spec in specs)
                {
                    int id = ++u.FeedSeq;
                    var said = u.Facts.FirstOrDefault(f => f.IndexOf(topic, StringComparison.OrdinalIgnoreCase) >= 0);
                    items.Add(new FeedItem {
                        id = id, external_id = $"{spec}:{topic}:{id}", specialist = spec, kind = "note",
                        title = Cap(topic) + (spec == "general" ? "" : " · " + spec),
                        summary = said != null ? $"Из разговора: {said}. Подборка по теме «{topic}»." : $"Тема «{topic}» из {Y(u, "твоих", "ваших")} настроек.",
                        source = "память", url = "", image = "", published_at = Iso(now), created_at = now, read_at = "",
                        source_type = "memory", evidence_level = "from_talk", source_label = "из разговора", verified_at = Iso(now),
                        context_id = "feed:" + id, actions = new[] { "read", "ask" } });
                }
            u.Feed = items;
        }

        public static object Feed(User u, int limit)
        {
            if (u.Feed.Count == 0 && u.FeedAt == 0) FeedBuild(u);
            return new {
                preferences = FeedPrefs(u), items = u.Feed.Take(limit > 0 ? limit : 40).ToArray(), saved = u.Feed.Count(f => f.saved > 0),
                refresh_due = Now - u.FeedAt > Period(u.Frequency), last_refreshed_at = u.FeedAt
            };
        }

        public static void SavePrefs(User u, JsonElement b)
        {
            u.Specialists = Strs(b, "specialists") ?? u.Specialists;
            u.Topics = Strs(b, "topics") ?? u.Topics;
            u.Frequency = Str(b, "frequency") ?? u.Frequency;
        }

        public static object FeedRead(User u, string cid)
        {
            var item = u.Feed.FirstOrDefault(f => f.context_id == cid || f.external_id == cid);
            if (item != null) item.read_at = Iso(Now);
            return new { ok = item != null, context_id = cid ?? "" };
        }

        // --- skills ---

        static Dictionary<string, string> Values(User u, string skill)
        {
            if (!u.SkillValues.TryGetValue(skill, out var d)) u.SkillValues[skill] = d = new Dictionary<string, string>();
            return d;
        }

        static (string key, string label, bool need)[] Fields(string spec) => spec.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => { var kv = f.Split(':'); return (kv[0], kv[1].TrimEnd('*'), kv[1].EndsWith("*")); }).ToArray();

        public static bool SkillConnected(User u, string name)
        {
            var s = Catalog.Skills.FirstOrDefault(x => x.name == name);
            if (s.name == null || s.soon) return false;
            var v = Values(u, name);
            return s.builtin || Fields(s.fields).Where(f => f.need).All(f => v.TryGetValue(f.key, out var x) && x != "");
        }

        public static object Skill(User u, string name)
        {
            var s = Catalog.Skills.FirstOrDefault(x => x.name == name);
            if (s.name == null) return null;
            var v = Values(u, name);
            bool on = SkillConnected(u, name), busy = u.SkillBusy.Contains(name);
            var missing = Fields(s.fields).Where(f => f.need && (!v.TryGetValue(f.key, out var x) || x == "")).Select(f => f.label).ToList();
            return new {
                s.name, s.title, s.hint, s.builtin, connected = on,
                note = s.soon ? "скоро" : on ? (Uses(u, name) > 0 ? "пользовалась: " + Uses(u, name) : "готово") : "не хватает: " + string.Join(", ", missing),
                brief = s.hint,
                fields = Fields(s.fields).Select(f => new {
                    f.key, f.label, hint = f.need ? "нужно" : "по желанию",
                    options = f.key == "folder" ? new[] { new { value = "builtin", label = "Встроенная", about = "своя музыка приложения" } } : null,
                    tabs = false, f.need, value = f.key == "password" || f.key == "token" ? (v.ContainsKey(f.key) ? "••••" : "") : v.GetValueOrDefault(f.key, "") }).ToArray(),
                busy, waiting = false,
                action_label = s.action == "" ? "" : busy ? "Остановить" : s.action, action_do = s.action == "" ? "" : busy ? "stop" : "start",
                s.soon
            };
        }

        public static object Health(User u) => new {
            skills = Catalog.Skills.Where(s => SkillConnected(u, s.name)).Select(s => s.name).ToArray(),
            voice = VoiceFor(u, out _).id,
            capabilities = Catalog.Skills.Select(s => Skill(u, s.name)).ToArray()
        };

        public static object Connect(User u, string name, string field, string value)
        {
            var s = Catalog.Skills.FirstOrDefault(x => x.name == name);
            if (s.name == null || s.soon) return null;
            var fs = Fields(s.fields);
            if (string.IsNullOrEmpty(field)) field = fs.Length > 0 ? fs[0].key : "value";
            Values(u, name)[field] = (value ?? "").Trim();
            return Skill(u, name);
        }

        public static object Press(User u, string name, string action)
        {
            var s = Catalog.Skills.FirstOrDefault(x => x.name == name);
            if (s.name == null || !SkillConnected(u, name)) return null;
            if (action == "stop") u.SkillBusy.Remove(name);
            else { u.SkillBusy.Add(name); Use(u, name); }
            return Skill(u, name);
        }

        // --- engine, keys, models ---

        static string Mask(string k) => string.IsNullOrEmpty(k) ? "" : k.Length <= 8 ? "••••" : k.Substring(0, 4) + "…" + k.Substring(k.Length - 4);

        public static object Engine(User u)
        {
            var v = VoiceFor(u, out _);
            var active = new List<object> { new { provider = u.Provider, model = u.Model } };
            foreach (var m in Crew(u).Where(m => Connected(u, m) && m.model != u.Model)) active.Add(new { m.provider, m.model });
            return new {
                provider = u.Provider, model = u.Model, voice = v.id, voice_sex = v.sex, using_own_key = u.Keys.ContainsKey(u.Provider),
                active_models = active.ToArray(),
                providers = Catalog.Providers.Select(p => new { p.id, p.title, p.hint, keys_url = p.keys, pay_url = "",
                    key = Mask(u.Keys.GetValueOrDefault(p.id, "")), p.tts, p.chat, p.keyless }).ToArray()
            };
        }

        public static void EngineSet(User u, JsonElement b)
        {
            string prov = Str(b, "provider"), key = Str(b, "api_key"), model = Str(b, "model");
            if (prov != null && key != null)
            {
                if (key.Trim() == "") u.Keys.Remove(prov); else u.Keys[prov] = key.Trim();
            }
            if (prov != null && model != null) { u.Provider = prov; u.Model = model; }
            u.Voice = Str(b, "voice") ?? u.Voice;
            u.Lang = Str(b, "lang") ?? u.Lang;
            u.VoiceStyle = Str(b, "voice_style") ?? u.VoiceStyle;
            string sex = Str(b, "avatar_sex");
            if (sex == "female" || sex == "male") u.AvatarSex = sex;
        }

        /// <summary>Judges a key by its shape only (nothing outside can be asked here).</summary>
        static bool KeyShape(string provider, string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 20 || key.Any(char.IsWhiteSpace)) return false;
            switch (provider)
            {
                case "openrouter": return key.StartsWith("sk-or-");
                case "anthropic": return key.StartsWith("sk-ant-");
                case "openai": return key.StartsWith("sk-");
                case "google": return key.StartsWith("AIza");
                default: return true;
            }
        }

        public static object KeyCheck(User u)
        {
            var p = Catalog.Providers.FirstOrDefault(x => x.id == u.Provider);
            string key = u.Keys.GetValueOrDefault(u.Provider, "");
            bool ok = p.keyless || KeyShape(u.Provider, key);
            string detail = p.keyless ? "встроенный мозг, ключ не нужен"
                : key == "" ? "ключа нет" : ok ? "ключ " + Mask(key) + " похож на ключ " + p.title : "ключ " + Mask(key) + " не похож на ключ " + p.title;
            var v = VoiceFor(u, out string note);
            double hour = 60000 * (Catalog.Price(u.Model, false) * 0.75 + Catalog.Price(u.Model, true) * 0.25);
            bool free = Catalog.Price(u.Model, false) == 0 && Catalog.Price(u.Model, true) == 0;
            return new {
                brain = new { ok, connected = ok, detail, audioUrl = "" },
                voice = new { ok = true, connected = true, detail = "голос " + v.title + (note != "" ? " — " + note : ""), audioUrl = Say(u, "Проверка голоса.") },
                hear = new { ok = true, connected = true, detail = "слышу длину и громкость; слов не распознаю", audioUrl = "" },
                verdict = ok ? "ok" : "no_key", advice = ok ? "Всё готово." : $"Впиши ключ {p.title} или выбери встроенный мозг.",
                provider = u.Provider, pay_url = "", hour_usd = (float)Math.Round(hour, 4), free_note = free ? "модель бесплатная" : ""
            };
        }

        public static IEnumerable<(string id, string name, string pin, string pout)> ModelsOf(string provider) =>
            Catalog.Models.Where(m => string.IsNullOrEmpty(provider) || Catalog.Serves(provider, m.id));

        public static object ModelList(IEnumerable<(string id, string name, string pin, string pout)> list, bool freeOnly)
        {
            var models = list.Select(m => {
                double pin = double.Parse(m.pin, Inv) * 1e6, pout = double.Parse(m.pout, Inv) * 1e6;
                bool free = pin == 0 && pout == 0;
                return new { m.id, title = m.name, hint = free ? "бесплатно" : string.Format(Inv, "${0:0.###} / ${1:0.###} за 1M", pin, pout),
                    @in = (float)Math.Round(pin, 3), @out = (float)Math.Round(pout, 3), free };
            }).Where(m => !freeOnly || m.free).OrderBy(m => m.free ? 0 : 1).ThenBy(m => m.@in + m.@out).ToArray();
            return new { models };
        }

        public static object Voices(User u)
        {
            var v = VoiceFor(u, out string note);
            string chosen = u.Voice != "" ? u.Voice : v.id;
            var want = Catalog.Voices.FirstOrDefault(x => x.id == chosen) ?? v;
            return new {
                current = chosen,
                options = Catalog.Voices.Select(x => new { x.id, x.title, x.hint, x.sex, x.free }).ToArray(),
                styles = new { current = u.VoiceStyle, options = Catalog.Styles.Select(s => new { s.id, s.title, s.hint }).ToArray() },
                needs = note != "" ? "key:" + want.provider : "",
                free = "бесплатные: " + string.Join(", ", Catalog.Voices.Where(x => x.free).Select(x => x.title))
            };
        }

        public static object Preview(string voiceId, string style)
        {
            var v = Catalog.Voices.FirstOrDefault(x => x.id == voiceId) ?? Catalog.Voices[0];
            string text = $"Привет! Это голос «{v.title}».";
            return new { audioUrl = Clip(text, v, style ?? ""), text };
        }

        // --- subscription: always unpaid here ---

        public static object Sub(string error = "") => new {
            ok = error == "", ready = true, connected = false, active = false, offline = false, code = "", plan = "", status = "none",
            reason = "подписки нет", error, until = 0L, days_left = 0
        };

        // --- JSON body helpers ---

        public static JsonElement Parse(string raw)
        {
            // The client escapes quotes and newlines only; other control characters would break a strict parser.
            var clean = new string((raw ?? "").Select(c => c < ' ' ? ' ' : c).ToArray());
            try { return JsonDocument.Parse(clean.Trim() == "" ? "{}" : clean).RootElement.Clone(); }
            catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
        }

        public static string Str(JsonElement b, string key) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null
                ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;

        static List<string> Strs(JsonElement b, string key) =>
            b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString().Trim()).Where(x => x != "").ToList() : null;
    }
}
