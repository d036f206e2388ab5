// Stand-in for the brain server (an AI server that cannot be had here), the update server, the model
// catalogue and the avatar download host. This file: the wire shapes it answers with and the state it
// keeps per user, in memory.
using System;
using System.Collections.Generic;

namespace IxmeroBrain
{
    // Wire shapes: field names are the JSON keys the client reads (camelCase and snake_case as it spells them).
    class Row { public string text, what, state; }
    class Fx { public string name; public int amount; public float delay; public string after, url; public float hold, timer; }
    class Card { public string title, subtitle, summary, url, image, icon, path; public bool auto; }
    class OrbPreset
    {
        public string id = "", name = "", core = "#8A5CFF", glow = "#FF59D8", back = "#0C0520";
        public int form;
        public float speed = 1, density = 1, reach = 1, spin = 0.4f, glowAmt = 1;
    }
    class OrbWish { public string op, name; public OrbPreset preset; }
    class Act { public string name, phase, label, app; public float progress; public bool aside; public object team; public Row[] plan, steps; }
    class Chunk { public string text, audioUrl, emotion, subtitle; public Fx[] effects; }
    class Msg { public string at, who, kind, verdict, text; public int rnd; }
    class Wants { public int greetings, questions, dance; }
    class ShowTopic { public string topic; public int count; }
    class Show
    {
        public string channel, topic, reason, program;
        public double started_at, finished_at, voice_usd;
        public int minutes, peak_viewers, comments, answers, followers, gifts, voice_chars, blocked, passed_over, writers, talked_to;
        public Wants wants = new Wants();
        public ShowTopic[] topics = new ShowTopic[0];
    }
    class FeedItem
    {
        public int id, saved;
        public string external_id, specialist, kind, title, summary, source, url, image, published_at, read_at;
        public string source_type, evidence_level, source_label, verified_at, context_id;
        public double created_at;
        public string[] actions;
    }
    class MemEvent { public string kind, text; public double created_at; public int importance; }

    /// <summary>What one answer holds before it is sent as a reply or as streamed chunks.</summary>
    class Answer
    {
        public string Text = "", Emotion = "нейтраль", OpenPicture = "", ActName = "thinking", ActLabel = "Думаю", App = "";
        public List<Act> Actions = new List<Act>();
        public List<Fx> Effects = new List<Fx>();
        public List<Row> Steps = new List<Row>();
        public OrbWish Orb;
        public bool NeedsKey, NeedsModel;
    }

    class Turn
    {
        public int Id, Delivered;
        public bool Stopped;
        public double Start, Think, SpeakUntil;
        public string Text = "", Emotion = "", Said, VoiceNote = "";
        public Answer A;
        public List<Chunk> Chunks;           // null: a typed turn answered in one reply
        public List<double> ChunkSec = new List<double>();
        public double ReadyAt(int i) => Start + Think + 0.15 * i;
        public bool Running(double now) => !Stopped && now - Start < 120
            && (now < Start + Think || (Chunks != null && Delivered < Chunks.Count) || now < SpeakUntil);
    }

    /// <summary>Office background work: a list of timed steps played out as time passes.</summary>
    class Job
    {
        public int No, Next;
        public string Goal, Phase = "plan";
        public double Start;
        public bool Done, Stopped;
        public List<(double at, Action<User> act)> Plan = new List<(double, Action<User>)>();
        public double End => Plan.Count > 0 ? Plan[Plan.Count - 1].at : 0;
        public bool Running => !Done && !Stopped;
        public float Progress(double now) => (float)Math.Clamp((now - Start) / Math.Max(1, End), 0, 1);
    }

    class Member
    {
        public string id, name, provider, model, effort = "medium", state = "";
        public bool working;
        public float usd;
        public int tin, tout, calls;
        public double lastAt;
        public List<string> log = new List<string>();
    }

    class User
    {
        public string Id;
        // profile and memory
        public string Name = "", Address = "", About = "", Avatar = "", Worn = "";
        public bool Formal;
        public List<string> Facts = new List<string>(), Likes = new List<string>();
        public List<MemEvent> Events = new List<MemEvent>();
        // feed
        public List<string> Specialists = new List<string> { "general" }, Topics = new List<string>();
        public string Frequency = "daily";
        public List<FeedItem> Feed = new List<FeedItem>();
        public double FeedAt;
        public int FeedSeq;
        // skills: values per skill and field; busy skills; uses
        public Dictionary<string, Dictionary<string, string>> SkillValues = new Dictionary<string, Dictionary<string, string>>();
        public HashSet<string> SkillBusy = new HashSet<string>();
        public Dictionary<string, int> SkillUses = new Dictionary<string, int>();
        public Dictionary<string, double> SkillAt = new Dictionary<string, double>();
        // office
        public string Project = "", Folder = "", Goal = "", Last = "", PlanState = "";
        public bool Planning, HasPlan;
        public int Stage, Answers, Jobs;
        public float Usd;
        public List<string> Tasks = new List<string>();
        public List<Msg> Chat = new List<Msg>();
        public List<(string title, bool failed)> Cards = new List<(string, bool)>();
        public List<Member> Crew;
        public Job Job;
        // permits and engine
        public List<string> Permits = new List<string>();
        public string Provider = "local", Model = Catalog.LocalModel, Voice = "", Lang = "", AvatarSex = "female", VoiceStyle = "";
        public Dictionary<string, string> Keys = new Dictionary<string, string>();
        // live show
        public string Live = "";
        public Show OnAir;
        public List<Show> Shows = new List<Show>();
        // turns
        public int TurnSeq, Foreign;
        public double ForeignAt;
        public Dictionary<int, Turn> Turns = new Dictionary<int, Turn>();
        public bool Held;
        public double HeldAt;
        // one-shot things for /talk/current, delivered once
        public List<Fx> Effects = new List<Fx>();
        public OrbWish Orb;
        public Card Card;
    }

    /// <summary>Models, providers, voices and skills this stand-in offers.</summary>
    static class Catalog
    {
        public const string LocalModel = "local/ixmero-standin";

        // id, name, prompt and completion price per token (strings, as the public catalogue gives them)
        public static readonly (string id, string name, string pin, string pout)[] Models = {
            (LocalModel, "Встроенная (без ключа)", "0", "0"),
            ("meta-llama/llama-3.3-70b-instruct:free", "Llama 3.3 70B Instruct (free)", "0", "0"),
            ("qwen/qwen3-8b:free", "Qwen3 8B (free)", "0", "0"),
            ("mistralai/mistral-small-3.2-24b-instruct", "Mistral Small 3.2", "0.0000001", "0.0000003"),
            ("openai/gpt-4o-mini", "GPT-4o mini", "0.00000015", "0.0000006"),
            ("openai/gpt-5", "GPT-5", "0.00000125", "0.00001"),
            ("anthropic/claude-sonnet-4", "Claude Sonnet 4", "0.000003", "0.000015"),
            ("google/gemini-2.5-flash", "Gemini 2.5 Flash", "0.0000003", "0.0000025"),
        };

        public static double Price(string model, bool output)
        {
            foreach (var m in Models)
                if (m.id == model)
                    return double.Parse(output ? m.pout : m.pin, System.Globalization.CultureInfo.InvariantCulture);
            return 0;
        }

        public static bool Known(string model) => Array.Exists(Models, m => m.id == model);

        /// <summary>Which provider serves a model id: its prefix, or openrouter for the rest.</summary>
        public static bool Serves(string provider, string model)
        {
            if (provider == "openrouter") return model != LocalModel;
            if (provider == "local") return model == LocalModel;
            string pre = provider == "google" ? "google/" : provider == "anthropic" ? "anthropic/" : provider == "openai" ? "openai/" : provider + "/";
            return model.StartsWith(pre);
        }

        // id, title, hint, keys page, chat, tts, keyless
        public static readonly (string id, string title, string hint, string keys, bool chat, bool tts, bool keyless)[] Providers = {
            ("local", "Встроенный", "без ключа; отвечает просто, из сказанного и запомненного", "", true, true, true),
            ("openrouter", "OpenRouter", "один ключ — много моделей", "https://openrouter.ai/keys", true, false, false),
            ("openai", "OpenAI", "модели GPT и голоса", "https://platform.openai.com/api-keys", true, true, false),
            ("anthropic", "Anthropic", "модели Claude", "https://console.anthropic.com/settings/keys", true, false, false),
            ("google", "Google", "модели Gemini", "https://aistudio.google.com/apikey", true, false, false),
            ("elevenlabs", "ElevenLabs", "голоса", "https://elevenlabs.io/app/settings/api-keys", false, true, false),
        };

        public static readonly VoiceDef[] Voices = {
            new VoiceDef { id = "mira", title = "Мира", hint = "тёплый женский", sex = "female", provider = "local", free = true, f0 = 215 },
            new VoiceDef { id = "sol", title = "Сол", hint = "спокойный мужской", sex = "male", provider = "local", free = true, f0 = 118 },
            new VoiceDef { id = "nova", title = "Нова", hint = "звонкий женский", sex = "female", provider = "openai", free = false, f0 = 245 },
            new VoiceDef { id = "lev", title = "Лев", hint = "низкий мужской", sex = "male", provider = "openai", free = false, f0 = 100 },
            new VoiceDef { id = "aria", title = "Ария", hint = "мягкий женский", sex = "female", provider = "elevenlabs", free = false, f0 = 200 },
        };

        public static readonly (string id, string title, string hint)[] Styles = {
            ("", "Обычно", "как есть"), ("calm", "Спокойно", "медленнее"), ("lively", "Живо", "быстрее"), ("whisper", "Шёпотом", "без тона"),
        };

        // name, title, hint, builtin, fields (key:label, * = needed), action label
        public static readonly (string name, string title, string hint, bool builtin, string fields, string action, bool soon)[] Skills = {
            ("search", "Поиск", "ищет по тому, что ты рассказал", true, "", "", false),
            ("mail", "Почта", "читает и пишет письма", false, "address:Адрес*,password:Пароль приложения*", "Проверить почту", false),
            ("calendar", "Календарь", "встречи и напоминания", false, "url:Ссылка на календарь (iCal)*", "Обновить", false),
            ("telegram", "Telegram", "пишет тебе в Telegram", false, "token:Токен бота*,chat:Чат", "", false),
            ("music", "Музыка в эфире", "фон для передач", true, "folder:Папка с музыкой,dance:Файл для танца", "Запустить", false),
            ("browser", "Браузер", "открывает сайты сама", false, "", "", true),
        };

        // id, name, provider, model
        public static readonly (string id, string name, string provider, string model)[] Crew = {
            ("ixmero", "Ixmero", "local", LocalModel),
            ("claude", "Claude", "anthropic", "anthropic/claude-sonnet-4"),
            ("codex", "Codex", "openai", "openai/gpt-5"),
            ("gemini", "Gemini", "google", "google/gemini-2.5-flash"),
        };
    }
}
