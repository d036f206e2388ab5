/*
 * Connects an IxmeroFace avatar to an HTTP backend. It finds or launches the backend process,
 * sends typed text or recorded speech to /talk, and plays the answer as emotions, actions, screen
 * effects and downloaded MP3 speech. Each frame, Update takes microphone samples from WinAecMic or
 * from Unity's Microphone, tracks a noise floor, cuts phrases by level and silence, and asks the
 * backend whether a turn is finished or an interruption is real speech. Coroutines share state
 * through fields: _ready and _backend gate the requests, while Busy and _talkToken mark the
 * current turn so that stale coroutines stop. Turns started elsewhere are polled once a second and
 * played the same way as streamed voice answers, and the nested Serializable classes are the JSON
 * shapes that JsonUtility reads and writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Ixmero
{
    /// <summary>
    /// Клиент к агенту. Шлёт текст/аудио на /talk и получает
    /// ответ: эмоцию + MP3 озвучки. Сам привязывается к IxmeroFace.
    /// </summary>
    [RequireComponent(typeof(IxmeroFace))]
    public class AgentClient : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for a backend URL entered by the user. Backends() tries that URL before
        /// the local address.
        /// </summary>
        public const string BrainUrlKey = "argus_brain_url";
        /// <summary>
        /// PlayerPrefs key under which the generated user id is kept, so every request path uses
        /// the same id across runs.
        /// </summary>
        const string UserIdKey = "argus_user_id";
        /// <summary>
        /// Base URL of the backend that answered /health, with no trailing slash. It is empty until
        /// FindBrain succeeds, and Handle resets it to empty on a connection error.
        /// </summary>
        string _backend = "";

        /// <summary>
        /// JSON shape of the /hear answer that HearFirst reads. ok gates the rest, echo marks her
        /// own voice, stop without command ends the current work, and command forces the heard text
        /// to be sent at once.
        /// </summary>
        [Serializable] class HeardCheck
        {
            public bool ok;
            public string text;
            public bool echo;
            public bool command;
            public bool stop;
        }

        /// <summary>
        /// Set once a /health probe succeeds. While it is false, Get, Post, PostForm and Delete
        /// return null or false at once without a request.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Keeps FindBrain from running twice. It is cleared only when a backend is found, so a
        /// running search is never duplicated by SendText or Handle.
        /// </summary>
        bool _finding;
        string _connectionStatus = "запуск связи…";
        /// <summary>
        /// Incremented by SendJson, SendVoice and Hush. Each turn coroutine keeps its own copy and
        /// quits once the field has moved on, so an interrupted or replaced answer cannot resume.
        /// </summary>
        int _talkToken;
        /// <summary>
        /// Holds at most one message typed while offline or busy, because later ones are not stored
        /// while it is filled. SendPendingText sends it and clears it.
        /// </summary>
        string _pendingText = "";
        /// <summary>
        /// Saved under MicKey. Start reads it and opens the microphone only when it is on.
        /// </summary>
        public bool MicOn { get; private set; } = true;

        /// <summary>Работают ли фоновые задачи за пределами чата.</summary>
        public bool BackgroundWork { get; private set; }
        /// <summary>Что именно делается в фоне; UI может это показать.</summary>
        public string BackgroundLabel { get; private set; } = "";
        /// <summary>
        /// True while a turn started outside this window shows its plan steps and has not yet
        /// produced its first spoken chunk.
        /// </summary>
        public bool ForeignWorking { get; private set; }

        /// <summary>
        /// Smoothed input level from 0 to 1 for the UI. Update refreshes it from every frame of
        /// samples, even when it is not listening for speech.
        /// </summary>
        public float MicLevel { get; private set; }
        /// <summary>
        /// Set by StartMic once a capture path is open, and cleared by SetMic(false).
        /// </summary>
        public bool Listening { get; private set; }
        /// <summary>
        /// Hearing and UserTalking both report whether a phrase is being captured right now.
        /// </summary>
        public bool Hearing { get { return _capturing; } }
        public bool UserTalking { get { return _capturing; } }
        /// <summary>
        /// Set from outside. While it is true, Update treats the microphone as deaf and drops any
        /// phrase in progress.
        /// </summary>
        public bool MicMuted { get; set; }

        /// <summary>
        /// Raised with the server's transcription of a voice request, when the answer carries one.
        /// </summary>
        public event Action<string> OnHeard;

        // --- микрофон ---------------------------------------------
        const int Rate = 16000;     // 16 кГц достаточно для речи
        /// <summary>
        /// On the Unity microphone path the looping clip is this many seconds long, 160000 samples
        /// at 16 kHz. FillReadBuffer must read within that span or older samples are overwritten.
        /// </summary>
        const int BufferSeconds = 10; // кольцевой буфер микрофона
        /// <summary>
        /// Actual capture rate. Durations in Update are sample counts divided by it, so 1600
        /// samples at 16000 Hz are 0.1 s.
        /// </summary>
        int _micRate = Rate;
        /// <summary>
        /// Scratch buffer for one frame. FillReadBuffer grows it to the next power of two when a
        /// frame brings more samples than it holds.
        /// </summary>
        float[] _read = new float[2048];
        /// <summary>
        /// Fixed window of 2048 samples used with AudioClip.GetData on the Unity path.
        /// </summary>
        readonly float[] _chunk = new float[MicChunk];
        /// <summary>
        /// Samples of the phrase being captured. They are encoded as WAV when the phrase ends or is
        /// checked with /turn.
        /// </summary>
        readonly List<float> _phrase = new List<float>();

        /// <summary>
        /// The start and stop thresholds are the noise floor times a factor, clamped to these
        /// ranges (see StartThreshold and StopThreshold). The stop range is lower, so a phrase
        /// carries on through sounds quieter than the one that started it.
        /// </summary>
        const float StartFloor = 0.006f, StartCeiling = 0.024f;
        const float StopFloor = 0.003f, StopCeiling = 0.012f;
        const float StartNoiseFactor = 2.8f;
        const float StopNoiseFactor = 1.45f;
        const float SilenceEnd = 1.4f;   // тишина, после которой фразу считаем оконченной
        const float TurnAsk = 0.5f;      // начало проверки оконченности фразы
        const float TurnRetry = 0.4f;    // между попытками
        /// <summary>
        /// Phrases shorter than 0.35 s are neither sent as complete on silence nor checked with
        /// /turn.
        /// </summary>
        const float MinPhrase = 0.35f;
        const float MaxPhrase = 10f;     // дольше — режем
        /// <summary>
        /// A finished phrase must peak above the larger of NearPeakFloor and noise floor ×
        /// NearPeakNoiseFactor, which screens out distant sound. See FinishPhrase.
        /// </summary>
        const float NearPeakFloor = 0.018f;
        const float NearPeakNoiseFactor = 4f;
        /// <summary>
        /// Seconds of above-start-threshold audio a phrase needs. A phrase with fewer is treated as
        /// a knock and not sent.
        /// </summary>
        const float MinVoiced = 0.18f;
        /// <summary>
        /// After the microphone opens, its first 0.6 s only train the noise floor and never start a
        /// phrase.
        /// </summary>
        const float MicWarmup = 0.6f;
        const string MicKey = "argus_mic_on";

        /// <summary>
        /// Card announced by /talk/current. It is held until the foreign turn has played and Busy
        /// is false, then raised through OnShowCard.
        /// </summary>
        Card _showNext;

        /// <summary>
        /// _mic, _device and _lastPos are used only on the Unity Microphone path. _lastPos is the
        /// next unread position in the looping clip.
        /// </summary>
        AudioClip _mic;
        string _device;
        int _lastPos;
        const int MicChunk = 2048;
        /// <summary>
        /// Caps one frame's read at 48000 samples, which is 3 s at 16 kHz. Anything beyond that is
        /// read in later frames.
        /// </summary>
        const int MaxPerFrame = 48000;

        /// <summary>
        /// True while a phrase is in progress. DropPhrase clears it, and so does FinishPhrase
        /// through DropPhrase.
        /// </summary>
        bool _capturing;
        /// <summary>
        /// Seconds since the level last rose above the stop threshold during the current phrase.
        /// </summary>
        float _silence;
        float _phrasePeak;
        float _voiced;       // сколько секунд в фразе были звуком, кроме тишины
        /// <summary>
        /// Seconds of loud input while she speaks. It grows by dt above the start threshold and
        /// falls by 2·dt below it, and it never goes under zero.
        /// </summary>
        float _bargeVoiced;
        /// <summary>
        /// _asking and _askedAt allow one /turn request at a time, retried no sooner than TurnRetry
        /// after the last one was sent.
        /// </summary>
        bool _asking;
        float _askedAt = -99f;
        /// <summary>
        /// Seconds of warm-up left. Update counts it down by each frame's audio duration.
        /// </summary>
        float _micWarmup;

        /// <summary>
        /// Running estimate of background RMS. AdaptNoise keeps its target inside 0.0005..0.03.
        /// </summary>
        float _noiseFloor = StopFloor;
        /// <summary>
        /// When her last speech stopped. Compared with NewAnswerGap to tell a new answer from a
        /// pause between chunks.
        /// </summary>
        float _spokeEndedAt = -99f;

        /// <summary>Запись собственного голоса, с которой сверяем звук с микрофона.</summary>
        readonly EchoWatch _echo = new EchoWatch();

        /// <summary>
        /// Capture path with Windows echo cancellation. It is null when it failed to start or when
        /// the mic is switched off.
        /// </summary>
        WinAecMic _winMic;
        bool _wasSpeaking;
        float _speakingSince;        // когда началась её текущая реплика (перебивание)
        /// <summary>
        /// Time of the last /hold sent. Holds are spaced at least 1 s apart, and ReleaseHold only
        /// answers a hold from the last 5 s. The value -10 means no hold is pending.
        /// </summary>
        float _heldAt = -10f;        // последняя отправка /hold

        // --- перебивание ------------------------------------------

        const float NewAnswerGap = 1.2f;
        /// <summary>
        /// The last 0.45 s of input is kept in a ring buffer, so a barge-in phrase can include the
        /// words that triggered it.
        /// </summary>
        const float PreRollS = 0.45f;

        /// <summary>
        /// _pre holds the samples and _preAt is the next write slot. _preFull becomes true after
        /// the first wrap; until then only slots 0.._preAt-1 hold data.
        /// </summary>
        float[] _pre;
        bool[] _preEcho;   // был ли отсчёт своим эхом в тот момент
        int _preAt;
        bool _preFull;

        /// <summary>
        /// No barge-in is accepted in the first 0.25 s after she starts an answer.
        /// </summary>
        const float BargeGrace = 0.25f;
        /// <summary>
        /// Seconds of loud input after which the echo-cancelled path asks /turn whether it is
        /// speech. It also caps _voiced when a phrase is seeded from the pre-roll.
        /// </summary>
        const float BargeMinVoiced = 0.3f;

        /// <summary>
        /// 0 when no streamed turn is being spoken. Hush sends /talk/cut only when it is set.
        /// </summary>
        int _sayTurn;           // на каком ходу она начала говорить
        string _said = "";      // и что успела сказать (для /talk/cut)
        string _saying = "";    // кусок, который озвучивается прямо сейчас
        /// <summary>
        /// Allows one ConfirmBarge request at a time.
        /// </summary>
        bool _bargeChecking;
        /// <summary>
        /// True while a barge-in has paused her voice. Update resumes the voice once no phrase is
        /// captured and no /hear is pending, and Hush clears the flag.
        /// </summary>
        bool _bargePaused;
        bool _hearing;          // /hear ждёт ответ
        /// <summary>
        /// A /turn verdict with less than 0.2 s of speech rejects a barge-in in ConfirmBarge.
        /// </summary>
        const float BargeMinSpeech = 0.2f;

        /// <summary>
        /// Words heard while she was thinking. Update sends them once Busy clears and she is not
        /// speaking, and further heard pieces are appended with a space.
        /// </summary>
        string _queuedText;
        bool _busy;

        /// <summary>
        /// Static, so one process launches or adopts at most one backend and posts /talk/new once,
        /// whichever instance runs FindBrain.
        /// </summary>
        static bool _brainLaunched;
        static System.Diagnostics.Process _brain;
        static bool _sittingSent;
        /// <summary>
        /// 8100 until TryStartBrain picks a free port or adopts a running backend. Backends()
        /// builds the local URL from it.
        /// </summary>
        static int _brainPort = 8100;

        /// <summary>
        /// Highest turn number already played or answered here. WatchForeignTurns plays only turns
        /// above it.
        /// </summary>
        int _seenTurn;
        int tries;
        /// <summary>
        /// While true, Update marks the face as warming even though a backend is ready.
        /// </summary>
        bool _voiceWarming;

        /// <summary>
        /// Effects waiting for a phrase in the spoken text (ScreenEffect.after). ArmAnchored
        /// schedules them, FlushAnchored fires the rest when a foreign turn ends, and Hush discards
        /// them.
        /// </summary>
        readonly List<ScreenEffect> _anchored = new List<ScreenEffect>();

        /// <summary>
        /// Gives FindBrain its probe order: first the saved URL with any trailing slash removed,
        /// then, on every platform except Android, the local backend at _brainPort. On Android with
        /// nothing saved the list is empty, and FindBrain waits for a URL.
        /// </summary>
        static string[] Backends()
        {
            var list = new List<string>();
            string saved = PlayerPrefs.GetString(BrainUrlKey, "").Trim();
            if (saved.Length > 0) list.Add(saved.TrimEnd('/'));
            if (Application.platform != RuntimePlatform.Android)
                list.Add(string.Format("http://127.0.0.1:{0}", _brainPort));
            return list.ToArray();
        }

        /// <summary>
        /// Created on first use as dev_ followed by the first 16 hex digits of a new GUID, then
        /// saved, so later runs reuse it.
        /// </summary>
        static string UserId
        {
            get
            {
                string id = PlayerPrefs.GetString(UserIdKey, "");
                if (string.IsNullOrEmpty(id))
                {
                    id = "dev_" + Guid.NewGuid().ToString("N").Substring(0, 16);
                    PlayerPrefs.SetString(UserIdKey, id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        public string Backend { get { return _backend; } }

        /// <summary>
        /// A capture-side barge-in check is possible only with echo cancellation active, and only
        /// once the grace period after her answer began has passed.
        /// </summary>
        bool BargeInReady()
        {
            return _winMic != null && _winMic.AecEnabled
                && Time.unscaledTime - _speakingSince >= BargeGrace;
        }

        /// <summary>
        /// Writes this frame's samples into the pre-roll ring with one echo flag for the whole
        /// frame. The ring holds _micRate × 0.45 samples, 7200 at 16 kHz, and a change of rate
        /// reallocates and empties it. For example, with _preAt at 7100 and 200 new samples, 100
        /// samples fill the end, _preAt wraps to 0, _preFull turns true, and the next 100 land in
        /// slots 0..99.
        /// </summary>
        void KeepPreRoll(int avail, bool pureEcho)
        {
            int size = Mathf.Max(1, (int)(_micRate * PreRollS));
            if (_pre == null || _pre.Length != size)
            {
                _pre = new float[size];
                _preEcho = new bool[size];
                _preAt = 0;
                _preFull = false;
            }
            for (int i = 0; i < avail; i++)
            {
                _pre[_preAt] = _read[i];
                _preEcho[_preAt] = pureEcho;
                _preAt = (_preAt + 1) % size;
                if (_preAt == 0) _preFull = true;
            }
        }

        /// <summary>
        /// Начинает фразу с того, что в буфере было после её собственного эха.
        /// </summary>
        void SeedFromPreRoll()
        {
            _phrase.Clear();
            _phrasePeak = 0f;
            if (_pre != null)
            {
                // The first pass walks back from the newest sample and counts those that came
                // after the latest one flagged as echo. Only that trailing run can be the user's
                // own voice.
                int total = _preFull ? _pre.Length : _preAt;
                int n = 0;
                for (int k = 0; k < total; k++)
                {
                    int idx = (_preAt - 1 - k + _pre.Length) % _pre.Length;
                    if (_preEcho[idx]) break;
                    n++;
                }
                // The second pass copies that run oldest first. For example, with _preAt 10 and n
                // 30 in a 7200-slot ring, i starts at -20, wraps to 7180, and reads slots
                // 7180..7199 and then 0..9.
                for (int k = 0; k < n; k++)
                {
                    int i = _preAt - n + k;
                    while (i < 0) i += _pre.Length;
                    float s = _pre[i % _pre.Length];
                    _phrase.Add(s);
                    float abs = Mathf.Abs(s);
                    if (abs > _phrasePeak) _phrasePeak = abs;
                }
            }
            // An empty run means the newest frame was pure echo, so the barge-in is dropped and
            // nothing is captured.
            if (_phrase.Count == 0)
            {
                Debug.Log("[AgentClient] перебивание оказалось её же голосом — фразу не начинаю");
                DropPhrase();
                return;
            }
            _capturing = true;
            _silence = 0f;
            // Counts the seeded audio as voiced, capped at BargeMinVoiced. At 16 kHz, 0.45 s of
            // pre-roll gives 0.3 s and 0.1 s gives 0.1 s, so the phrase can pass MinVoiced sooner.
            _voiced = Mathf.Min(BargeMinVoiced, _phrase.Count / (float)_micRate);
        }

        /// <summary>Буфер в порядке от старого к новому.</summary>
        float[] PreRollSamples()
        {
            if (_pre == null) return new float[0];
            // Unlike SeedFromPreRoll, this keeps the echo-flagged samples as well, so ConfirmBarge
            // sends the whole ring to /turn.
            int n = _preFull ? _pre.Length : _preAt;
            var a = new float[n];
            for (int i = 0; i < n; i++)
                a[i] = _pre[(_preAt - n + i + _pre.Length) % _pre.Length];
            return a;
        }

        /// <summary>
        /// Pauses her voice, starts the user's phrase from the pre-roll and tells the backend to
        /// hold. Update undoes the pause if the phrase ends with no /hear pending, and Hush clears
        /// it.
        /// </summary>
        void BeginBarge()
        {
            _face.PauseVoice();
            _bargePaused = true;
            SeedFromPreRoll();
            _heldAt = Time.unscaledTime;
            StartCoroutine(SendHold("voice"));
        }

        /// <summary>
        /// Resets every per-phrase counter. It sends no /hold release; callers that need one call
        /// ReleaseHold themselves.
        /// </summary>
        void DropPhrase()
        {
            _capturing = false;
            _phrase.Clear();
            _silence = 0f;
            _phrasePeak = 0f;
            _voiced = 0f;
            _bargeVoiced = 0f;
        }

        /// <summary>
        /// Setting it copies the value to the face's thinking state. Clearing it also tells
        /// DesktopWindow that the work is done.
        /// </summary>
        public bool Busy
        {
            get { return _busy; }
            private set
            {
                _busy = value;
                if (_face != null) _face.Thinking = value;
                if (!value) DesktopWindow.WorkDone();
            }
        }

        public event Action<AvatarAction> OnAction;
        public event Action<Reply> OnReply;
        public event Action<string> OnError;
        public event Action<string> OnStatus;
        public event Action<string> OnReplyChunk;
        public event Action<string> OnOpenPicture;
        public event Action<Card> OnShowCard;

        public bool FaceSpeaking { get { return _face != null && _face.IsSpeaking; } }

        public event Action<TeamView> OnTeam;

        /// <summary>
        /// A team view counts only when it has a mode, a state, a phase or at least one container.
        /// PollLiveStatus raises OnTeam with null otherwise.
        /// </summary>
        public static bool HasTeam(TeamView t)
        {
            if (t == null) return false;
            return !string.IsNullOrEmpty(t.mode) || !string.IsNullOrEmpty(t.state)
                || !string.IsNullOrEmpty(t.phase)
                || (t.containers != null && t.containers.Length > 0);
        }

        public string StepsText { get; private set; } = "";
        string _feedContextId = "";
        string _uiContext = "экран: разговор с Ixmero";
        /// <summary>
        /// GUI вызывает TakeSteps из OnGUI несколько раз за кадр, а активный ход
        /// обновляет StepsText из polling. Флаг не даёт второму Repaint взять те же шаги.
        /// </summary>
        bool _stepsTaken;
        /// <summary>
        /// Returns the steps at most once per update. The first call takes them and sets
        /// _stepsTaken, and later calls get an empty string until a poll stores new steps and
        /// clears the flag.
        /// </summary>
        public string TakeSteps()
        {
            string steps = _stepsTaken ? "" : StepsText;
            _stepsTaken = true;
            StepsText = "";
            return steps;
        }

        /// <summary>
        /// Renders one line per step as a mark, two spaces and the text. The marks are ✓ for done,
        /// ✕ for fail, ✶ for run and · for any other state. Rows without text are skipped, and null
        /// input gives an empty string.
        /// </summary>
        static string StepsOf(AvatarAction a)
        {
            if (a == null) return "";
            // Активный план важнее; полные steps — как запасной путь.
            bool active = a.plan != null && a.plan.Length > 0;
            var rows = active ? a.plan : a.steps;
            if (rows == null || rows.Length == 0) return "";
            var sb = new StringBuilder();
            foreach (var s in rows)
            {
                if (s == null || string.IsNullOrEmpty(s.text)) continue;
                string mark = s.state == "done" ? "✓" : s.state == "fail" ? "✕"
                            : s.state == "run" ? "✶" : "·";
                // Цель дописываем, только если её нет в тексте — иначе строка дублируется.
                bool dup = string.IsNullOrEmpty(s.what) || s.text.Contains(s.what);
                // Only the fallback steps list appends the goal, two spaces after the text. Plan
                // rows show the text alone.
                string body = active ? s.text : s.text + (dup ? "" : "  " + s.what);
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(mark).Append("  ").Append(body);
            }
            return sb.ToString();
        }

        public event Action<string, string> OnNotice;

        /// <summary>Передачи этого пользователя.</summary>
        public void LoadShows(Action<ShowList> done)
        {
            StartCoroutine(Get<ShowList>("/shows/" + UserId, done));
        }

        /// <summary>
        /// Sends only the last path segment of the picture URL, so "/pics/a.png/" becomes "a.png".
        /// An empty segment calls done with null and sends no request.
        /// </summary>
        public void SavePicture(string url, Action<PicSaved> done)
        {
            string u = (url ?? "").TrimEnd('/');
            int cut = u.LastIndexOf('/');
            if (cut >= 0) u = u.Substring(cut + 1);
            if (u == "") { done?.Invoke(null); return; }
            StartCoroutine(PostForm<PicSaved>(
                "/pic/save/" + UnityWebRequest.EscapeURL(u), new WWWForm(), done));
        }

        /// <summary>
        /// Applies the same last-segment rule as SavePicture and posts to /pic/copy instead.
        /// </summary>
        public void CopyPicture(string url, Action<PicSaved> done)
        {
            string u = (url ?? "").TrimEnd('/');
            int cut = u.LastIndexOf('/');
            if (cut >= 0) u = u.Substring(cut + 1);
            if (u == "") { done?.Invoke(null); return; }
            StartCoroutine(PostForm<PicSaved>(
                "/pic/copy/" + UnityWebRequest.EscapeURL(u), new WWWForm(), done));
        }

        /// <summary>Удаляет передачи за один день (YYYY-MM-DD).</summary>
        public void DeleteShowsDay(string day, Action<bool> done)
        {
            // The day is URL-escaped into the query string. done gets true only when the HTTP
            // request succeeds.
            StartCoroutine(Delete(
                "/shows/" + UserId + "?day=" + UnityWebRequest.EscapeURL(day), done));
        }

        /// <summary>Команда или фраза в свою передачу мимо зрителей.</summary>
        public void SendCue(string text, Action<bool> done)
        {
            // done receives true only when the backend answered and its ok field is set. A parse
            // failure or an offline client gives false.
            var form = new WWWForm();
            form.AddField("text", text ?? "");
            StartCoroutine(PostForm<CueReply>("/live/" + UserId + "/cue", form,
                (CueReply r) => done?.Invoke(r != null && r.ok)));
        }

        // --- сеть -------------------------------------------------

        public static string PublicUserId { get { return UserId; } }
        public string Id { get { return UserId; } }

        /// <summary>
        /// Returns an empty string until a backend is found, unlike Backend, which returns the
        /// field as it is.
        /// </summary>
        public string Brain { get { return !_ready ? "" : _backend; } }

        /// <summary>
        /// Видимая диагностика сети: поиск, ошибка маршрута или успешный адрес.
        /// </summary>
        public string ConnectionStatus
        {
            get { return _ready ? "brain · " + _backend : _connectionStatus; }
        }
        public string FeedContextId { get { return _feedContextId; } }
        public string UiContext { get { return _uiContext; } }

        /// <summary>
        /// _face is set in Awake, before Start and the coroutines that use it. RequireComponent
        /// guarantees the component is there.
        /// </summary>
        void Awake() { _face = GetComponent<IxmeroFace>(); }
        IxmeroFace _face;

        /// <summary>Канал эфира, в котором она говорит сейчас, — пусто, когда эфира нет.</summary>
        public string LiveChannel { get; private set; } = "";
        public bool OnAir { get { return !string.IsNullOrEmpty(LiveChannel); } }

        /// <summary>
        /// Reads the saved mic switch, then starts four coroutines: opening the microphone (only
        /// when the switch is on), searching for the backend, polling for foreign turns and
        /// shipping problem reports.
        /// </summary>
        void Start()
        {
            MicOn = PlayerPrefs.GetInt(MicKey, 1) == 1;
            _connectionStatus = "NET · начинаю поиск Brain";
            // Когда микрофон закрыт, его не открываем (SetMic(true) откроет сам).
            if (MicOn) StartCoroutine(AskMicThenListen());
            StartCoroutine(FindBrain());
            StartCoroutine(WatchForeignTurns());
            StartCoroutine(ShipProblems());
        }

        // --- свои ошибки наружу -----------------------------------

        const string ShareKey = "argus_share_problems";

        /// <summary>
        /// Defaults to on. The setter saves PlayerPrefs at once.
        /// </summary>
        public static bool ShareProblems
        {
            get { return PlayerPrefs.GetInt(ShareKey, 1) == 1; }
            set { PlayerPrefs.SetInt(ShareKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Свои ошибки наружу (/problems/ship). Молчит, когда галка снята или нет связи.
        /// </summary>
        IEnumerator ShipProblems()
        {
            // The first shipment comes after 30 s and then one every 300 s. A tick is skipped
            // while sharing is off or no backend is ready.
            float wait = 30f;
            while (true)
            {
                yield return new WaitForSecondsRealtime(wait);
                wait = 300f;
                if (!ShareProblems || !_ready) continue;
                // The body is a small stamp of Updater.Id, the app version, the OS, the system
                // language and the time-zone id. The answer is ignored.
                string body = JsonUtility.ToJson(new Stamp {
                    i = Updater.Id, v = Application.version,
                    os = SystemInfo.operatingSystem, lang = Application.systemLanguage.ToString(),
                    tz = TimeZoneInfo.Local.Id });
                yield return Post<Stamp>("/problems/ship", body, null);
            }
        }

        /// <summary>
        /// Ходы, начатые не этим окном: раз в секунду спрашиваем текущий ход
        /// и проигрываем новый, пока свой ход не идёт.
        /// </summary>
        IEnumerator WatchForeignTurns()
        {
            // Polls /talk/current once per second, but only while a backend is ready and no turn
            // of this window is running.
            var wait = new WaitForSeconds(1f);
            while (true)
            {
                yield return wait;
                if (!_ready || Busy) continue;
                if (_face == null) continue;
                using (var req = UnityWebRequest.Get(_backend + "/talk/current/" + UserId))
                {
                    req.timeout = 5;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) continue;
                    Reply cur;
                    try { cur = JsonUtility.FromJson<Reply>(req.downloadHandler.text); }
                    catch { continue; }
                    if (cur == null) continue;
                    // A card is cached even when the rest of this tick is skipped because a turn
                    // of ours has started, so it can be shown later.
                    if (cur.show_card != null && !string.IsNullOrEmpty(cur.show_card.path))
                        _showNext = cur.show_card;
                    // Busy is checked again because a turn of ours can start while the request is
                    // in flight.
                    if (Busy) continue;
                    BackgroundWork = cur.working;
                    BackgroundLabel = cur.doing ?? "";
                    // Switches the face between the Show and Voice stages only when the on-air
                    // state actually changes.
                    bool wasOnAir = OnAir;
                    LiveChannel = cur.live ?? "";
                    if (OnAir != wasOnAir)
                        _face.SetStage(OnAir ? IxmeroFace.Stage.Show : IxmeroFace.Stage.Voice);
                    PlayEffects(cur.effects);
                    ApplyStreamMusic(cur.music ?? "", cur.dance_music ?? "");
                    ApplyOrb(cur.orb);
                    // Plays only a turn newer than any seen. This coroutine waits here, so the
                    // next poll starts after that turn has finished.
                    if (cur.turn > _seenTurn)
                    {
                        _seenTurn = cur.turn;
                        yield return PlayForeignTurn(cur.turn);
                    }
                    // The cached card is raised only after the turn has played and while no turn
                    // of ours is running.
                    if (_showNext != null && !Busy)
                    {
                        var c = _showNext;
                        _showNext = null;
                        OnShowCard?.Invoke(c);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the body so that ForeignWorking is cleared when the body returns, including by
        /// break or yield break.
        /// </summary>
        IEnumerator PlayForeignTurn(int turn)
        {
            try
            {
                yield return PlayForeignTurnBody(turn);
            }
            finally
            {
                ForeignWorking = false;
            }
        }

        IEnumerator PlayForeignTurnBody(int turn)
        {
            // Counts the chunks already taken. It advances for empty chunks too, so the next poll
            // asks for chunks past them.
            int after = 0;
            var wait = new WaitForSeconds(0.2f);
            bool started = false;
            // Gives up after 600 s, or as soon as a turn of ours sets Busy.
            float deadline = Time.unscaledTime + 600f;
            while (Time.unscaledTime < deadline && !Busy)
            {
                using (var req = UnityWebRequest.Get(string.Format("{0}/talk/poll/{1}?turn={2}&after={3}",
                    _backend, UserId, turn, after)))
                {
                    req.timeout = 10;
                    yield return req.SendWebRequest();
                    if (Busy) break;
                    Poll poll = null;
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        try { poll = JsonUtility.FromJson<Poll>(req.downloadHandler.text); }
                        catch { poll = null; }
                    }
                    if (poll == null)
                    {
                        yield return wait;
                        continue;
                    }
                    PlayEffects(poll.effects);
                    // Before the first spoken chunk, the server's status supplies plan steps for
                    // the UI.
                    if (!started && poll.status != null && !poll.done)
                    {
                        ForeignWorking = true;
                        _stepsTaken = false;
                        StepsText = StepsOf(poll.status);
                    }
                    if (poll.chunks != null)
                    {
                        foreach (var chunk in poll.chunks)
                        {
                            after++;
                            if (chunk == null || string.IsNullOrEmpty(chunk.text)) continue;
                            // On the first chunk a new chat bubble opens, and any show number
                            // already playing may finish before speech begins.
                            if (!started)
                            {
                                started = true;
                                ForeignWorking = false;
                                ChatUI.NewAvatarMessage();
                                while (_face.IsShowNumberPlaying && !Busy) yield return null;
                                _face.SetAction("speaking", "started", "Эфир", 0f);
                            }
                            while (_face.IsSpeaking && !Busy) yield return null;
                            // Each chunk waits until the previous one has finished speaking. A
                            // turn of ours starting meanwhile cancels the rest.
                            if (Busy) yield break;
                            if (!string.IsNullOrEmpty(chunk.emotion)) _face.Emote(chunk.emotion);
                            OnReplyChunk?.Invoke(chunk.text);
                            PlayEffects(chunk.effects);
                            // Anchored effects whose phrase occurs in this chunk are scheduled
                            // against the chunk's speech progress.
                            ArmAnchored(chunk.text);
                            if (!string.IsNullOrEmpty(chunk.audioUrl))
                            {
                                // The audio may carry a separate speech text. The displayed chunk
                                // text is used when none is given.
                                string speech = string.IsNullOrEmpty(chunk.speech) ? chunk.text : chunk.speech;
                                if (!string.IsNullOrEmpty(chunk.subtitle)) ChatUI.ShowSubtitle(chunk.subtitle);
                                yield return PlayVoice(_backend + chunk.audioUrl, speech);
                                while (_face.IsSpeaking && !Busy) yield return null;
                                ChatUI.HideSubtitle();
                            }
                        }
                    }
                    // When the turn is done, leftover anchored effects fire, the face goes idle,
                    // and of the final actions only those whose names start with "dance" are
                    // applied.
                    if (poll.done)
                    {
                        FlushAnchored();
                        while (_face.IsSpeaking && !Busy) yield return null;
                        _face.SetAction("idle", "completed", "", 0f);
                        foreach (var a in poll.final?.actions ?? new AvatarAction[0])
                        {
                            if (a != null && !string.IsNullOrEmpty(a.name) && a.name.StartsWith("dance"))
                                _face.SetAction(a.name, a.phase, a.label, 0f);
                        }
                        break;
                    }
                    yield return wait;
                }
            }
        }

        /// <summary>
        /// Applies an orb request by its op. "off" removes the worn orb. "wear" first tries an
        /// avatar or look by that name, then a saved preset, and reports the worn preset to the
        /// backend. "make" and "new" store the preset through Orbs.Add and wear the id it returns.
        /// Any other op does nothing.
        /// </summary>
        void ApplyOrb(OrbWish wish)
        {
            if (wish == null || string.IsNullOrEmpty(wish.op) || _face == null) return;
            if (wish.op == "off")
            {
                _face.SetOrb("");
                return;
            }
            if (wish.op == "wear")
            {
                if (WearView(wish.name)) return;
                OrbPreset preset = Orbs.Find(wish.name);
                if (preset == null)
                {
                    OnNotice?.Invoke(string.Format(Loc.T("Вида «{0}» у тебя нет — скажи, какой сделать."), wish.name), "");
                    return;
                }
                _face.SetOrb(preset.id);
                TellWorn(preset);
                return;
            }
            if ((wish.op != "make" && wish.op != "new") || wish.preset == null) return;
            string id = Orbs.Add(wish.preset, wish.op == "new");
            if (!string.IsNullOrEmpty(id)) _face.SetOrb(id);
            Debug.Log("[AgentClient] вид из частиц «" + wish.preset.name + "» "
                + string.Format("(форма {0}) — надет и лёг в «Мои»", wish.preset.form));
        }

        /// <summary>
        /// Надевает аватар или облик по названию: сначала точное совпадение, потом «содержит».
        /// </summary>
        bool WearView(string name)
        {
            // Names are compared in lower case with ё folded to е. A wanted name shorter than two
            // characters never matches.
            string want = (name ?? "").Trim().ToLowerInvariant().Replace("ё", "е");
            if (want.Length < 2) return false;
            var defs = IxmeroFace.Avatars;

            int foundA = -1; IxmeroFace.Look? foundL = null;
            int pass = 0;
            // A label matches when it, or its Latin form, equals the wanted name. On the second
            // pass containment in either direction also counts. The local function reads pass from
            // the enclosing loop.
            bool Matches(string label)
            {
                foreach (string c in new[] { label, Loc.Latin(label) })
                {
                    string low = (c ?? "").ToLowerInvariant().Replace("ё", "е");
                    if (low.Length == 0) continue;
                    if (low == want || (pass == 1
                        && (low.Contains(want) || want.Contains(low)))) return true;
                }
                return false;
            }
            // Точное совпадение идёт раньше «содержит».
            for (; pass < 2 && foundA < 0; pass++)
            {
                // Avatar labels are searched first. Then looks are searched, starting from the
                // current avatar and wrapping around, skipping avatars with fewer than two looks.
                for (int i = 0; i < defs.Length && foundA < 0; i++)
                {
                    if (Matches(defs[i].label)) foundA = i;
                }
                for (int i = 0; i < defs.Length && foundA < 0; i++)
                {
                    int idx = (_face.AvatarIndex + i) % defs.Length;
                    if (defs[idx].looks.Length < 2) continue;
                    foreach (var l in defs[idx].looks)
                        if (Matches(MenuUI.LookLabel(l))) { foundA = idx; foundL = l; break; }
                }
            }
            if (foundA < 0) return false;
            // A worn orb is taken off, because an avatar or look is about to be shown instead.
            bool wasOrb = !string.IsNullOrEmpty(Orbs.WornId);
            // The avatar switch completes later, so the saved avatar sex and the chosen look are
            // applied in its callback.
            if (foundA != _face.AvatarIndex)
            {
                if (wasOrb) Orbs.Wear("");
                _face.SwitchAvatar(foundA, () => {
                    SaveAvatarSex(_face.FemaleAvatar);
                    if (foundL.HasValue && foundL.Value != _face.CurrentLook) _face.SetLook(foundL.Value);
                });
                Debug.Log(string.Format("[AgentClient] вид по слову «{0}» → {1}, {2}",
                    name, defs[foundA].label, foundL));
                return true;
            }
            if (wasOrb) _face.SetOrb("");
            if (foundL.HasValue && foundL.Value != _face.CurrentLook) _face.SetLook(foundL.Value);
            Debug.Log(string.Format("[AgentClient] вид по слову «{0}» → {1}, {2}",
                name, defs[foundA].label, foundL));
            return true;
        }

        /// <summary>
        /// Effects with neither a name nor a URL are ignored. Those with an after anchor wait in
        /// _anchored, and the rest play after their delay.
        /// </summary>
        void PlayEffects(ScreenEffect[] effects)
        {
            if (effects == null) return;
            foreach (var fx in effects)
            {
                if (fx == null) continue;
                if (string.IsNullOrEmpty(fx.name) && string.IsNullOrEmpty(fx.url)) continue;
                if (string.IsNullOrEmpty(fx.after)) StartCoroutine(PlayEffectLater(fx));
                else _anchored.Add(fx);
            }
        }

        IEnumerator PlayEffectLater(ScreenEffect fx)
        {
            if (fx.delay > 0f) yield return new WaitForSeconds(fx.delay);
            Fire(fx);
        }

        /// <summary>
        /// Handles three kinds of effect. The picture-hide name hides the picture. An effect
        /// without a URL plays a named screen effect, and three of those names also set an emotion.
        /// A URL shows a picture, with relative URLs resolved against the backend.
        /// </summary>
        void Fire(ScreenEffect fx)
        {
            if (fx.name == "картинка_скрыть")
            {
                ShowPicture.Ensure().Hide();
                return;
            }
            if (string.IsNullOrEmpty(fx.url))
            {
                ShowEffect.Play(fx.name, 0f, fx.amount);
                string emotion;
                switch (fx.name)
                {
                    case "лепестки": emotion = "нежность"; break;
                    case "монеты": emotion = "радость"; break;
                    case "салют": emotion = "восторг"; break;
                    default: emotion = ""; break;
                }
                if (emotion.Length > 0 && _face != null) _face.Emote(emotion);
                return;
            }
            string url = fx.url.StartsWith("http") ? fx.url : _backend + fx.url;
            var pic = ShowPicture.Ensure();
            // The hold time defaults to 12 s when the effect gives none.
            pic.StartCoroutine(pic.ShowUrl(url, fx.hold > 0f ? fx.hold : 12f, fx.timer));
        }

        /// <summary>
        /// Walks backward so that RemoveAt skips no entries. The start point is a fraction of the
        /// text: an anchor at index 30 in a 120-character chunk fires at speech progress 0.25. The
        /// length is taken as at least 1.
        /// </summary>
        void ArmAnchored(string text)
        {
            if (_anchored.Count == 0 || string.IsNullOrEmpty(text)) return;
            for (int i = _anchored.Count - 1; i >= 0; i--)
            {
                var fx = _anchored[i];
                int at = text.IndexOf(fx.after, StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                _anchored.RemoveAt(i);
                StartCoroutine(PlayEffectAt(fx, at / (float)Mathf.Max(1, text.Length)));
            }
        }

        /// <summary>
        /// Waits until speech progress reaches the fraction, for up to about 30 s of frame time or
        /// until a turn of ours starts. Then it fires the effect either way.
        /// </summary>
        IEnumerator PlayEffectAt(ScreenEffect fx, float at)
        {
            float guard = 0f;
            while (_face != null && _face.SpeechProgress01 < at && guard < 30f && !Busy)
            {
                guard += Time.deltaTime;
                yield return null;
            }
            Fire(fx);
        }

        /// <summary>
        /// Fires every effect still waiting for an anchor, each after its own delay, then empties
        /// the list.
        /// </summary>
        void FlushAnchored()
        {
            if (_anchored.Count == 0) return;
            foreach (var fx in _anchored) StartCoroutine(PlayEffectLater(fx));
            _anchored.Clear();
        }

        /// <summary>
        /// Music beds and dance tracks are kept only during a live broadcast. Otherwise both are
        /// set to empty.
        /// </summary>
        void ApplyStreamMusic(string bed, string dance)
        {
            ShowMusic music = _face != null ? _face.GetComponent<ShowMusic>() : null;
            if (music == null) return;
            bool live = !string.IsNullOrEmpty(LiveChannel);
            music.UseBed(live ? bed : "");
            music.UseDanceTrack(live ? dance : "");
        }

        /// <summary>
        /// Saves the switch. Turning it on opens the microphone on the next frame. Turning it off
        /// stops both capture paths, drops any phrase, zeroes the level and clears Listening.
        /// </summary>
        public void SetMic(bool on)
        {
            MicOn = on;
            PlayerPrefs.SetInt(MicKey, on ? 1 : 0);
            PlayerPrefs.Save();
            if (on)
            {
                StartCoroutine(AskMicThenListen());
                return;
            }
            _winMic?.Stop();
            _winMic = null;
            if (_mic != null && Microphone.IsRecording(_device)) Microphone.End(_device);
            _mic = null;
            DropPhrase();
            MicLevel = 0f;
            Listening = false;
        }

        /// <summary>
        /// Opens the microphone one frame later rather than in the calling frame.
        /// </summary>
        IEnumerator AskMicThenListen()
        {
            yield return null;
            StartMic();
        }

        /// <summary>
        /// Tries echo-cancelled capture at 16 kHz first, and if that fails falls back to the first
        /// Unity microphone device. A device reporting 0/0 caps accepts any rate, so 16 kHz is
        /// requested; otherwise 16 kHz is clamped into the device's range, so 44100..48000 gives
        /// 44100. Both paths reset the noise floor and the warm-up.
        /// </summary>
        void StartMic()
        {
            WinAecMic.Log = Debug.Log;
            _winMic = new WinAecMic();
            if (_winMic.Start(Rate))
            {
                _micRate = Rate;
                _lastPos = 0;
                _noiseFloor = StopFloor;
                _micWarmup = MicWarmup;
                Listening = true;
                Debug.Log("[AgentClient] слушаю через эхоподавитель Windows");
                return;
            }
            Debug.LogWarning("[AgentClient] эхоподавитель Windows не завёлся, откатываюсь на Unity Microphone");
            _winMic = null;
            if (Microphone.devices.Length == 0)
            {
                Debug.LogWarning("[AgentClient] микрофона нет — остаётся текстовый ввод");
                return;
            }
            _device = Microphone.devices[0];
            int minFreq, maxFreq;
            Microphone.GetDeviceCaps(_device, out minFreq, out maxFreq);
            int rate = minFreq == 0 && maxFreq == 0 ? Rate : Mathf.Clamp(Rate, minFreq, maxFreq);
            _mic = Microphone.Start(_device, true, BufferSeconds, rate);
            _micRate = rate;
            _lastPos = 0;
            _noiseFloor = StopFloor;
            _micWarmup = MicWarmup;
            Listening = true;
            Debug.Log(string.Format("[AgentClient] слушаю «{0}» на {1} Гц", _device, rate));
        }

        /// <summary>
        /// Copies the samples that arrived since the last call into _read and returns how many
        /// there are. It returns 0 when no capture path is open.
        /// </summary>
        int FillReadBuffer()
        {
            if (_winMic != null)
            {
                float[] got = _winMic.Read();
                if (got.Length == 0) return 0;
                if (_read.Length < got.Length) _read = new float[Mathf.NextPowerOfTwo(got.Length)];
                Array.Copy(got, _read, got.Length);
                return got.Length;
            }
            if (_mic == null) return 0;
            int pos = Microphone.GetPosition(_device);
            int total = _mic.samples;
            // The Unity clip loops, so a position behind _lastPos means it has wrapped. With
            // 160000 samples, _lastPos at 159900 and the position at 100 give 200 new samples.
            int avail = pos - _lastPos;
            if (avail < 0) avail += total;
            if (avail <= 0) return 0;
            int want = Mathf.Min(avail, MaxPerFrame);
            if (_read.Length < want) _read = new float[Mathf.NextPowerOfTwo(want)];
            // A clip shorter than one chunk cannot be read through the fixed 2048-sample window.
            if (total < MicChunk) return 0;
            int done = 0;
            while (done < want)
            {
                int at = (_lastPos + done) % total;
                // The window is placed so it never runs past the end of the clip, and offset
                // selects the wanted samples inside it. For example, at 159000 of 160000 the start
                // is 157952 and the offset 1048, so at most 1000 samples are copied before the
                // read wraps to 0.
                int start = Mathf.Min(at, total - MicChunk);
                _mic.GetData(_chunk, start);
                int offset = at - start;
                int count = Mathf.Min(want - done, MicChunk - offset);
                if (count <= 0) break;
                Array.Copy(_chunk, offset, _read, done, count);
                done += count;
            }
            _lastPos = (_lastPos + done) % total;
            return done;
        }

        /// <summary>
        /// Each frame, Update sends any queued text when free, resumes a paused voice when no
        /// barge-in followed, and reads the microphone. It then runs barge-in detection while she
        /// speaks, or phrase capture while she is silent.
        /// </summary>
        void Update()
        {
            if (_face != null) _face.Warming = !_ready || _voiceWarming;
            if (!string.IsNullOrEmpty(_queuedText) && !Busy && _face != null && !_face.IsSpeaking)
            {
                string queued = _queuedText;
                _queuedText = null;
                StartCoroutine(SendVoice(null, queued));
            }
            // A barge-in paused her voice. Once no phrase is being captured and no /hear check is
            // pending, nobody actually interrupted, so playback resumes, also with the mic switched off.
            if (_bargePaused && !_capturing && !_hearing)
            {
                _bargePaused = false;
                _face.ResumeVoice();
                Debug.Log("[AgentClient] перебивания не было — договариваю");
            }
            // Without a capture path nothing below runs.
            if (_winMic == null && _mic == null) return;
            // Speech paused by a barge-in does not count as speaking, so capture carries on into
            // the user's phrase.
            bool speaking = _face.IsSpeaking && !_bargePaused;
            // An answer counts as new only when more than 1.2 s have passed since she last
            // stopped. Shorter gaps between chunks of one answer keep the echo watch and the barge
            // timer running.
            if (speaking && !_wasSpeaking && Time.unscaledTime - _spokeEndedAt > NewAnswerGap)
            {
                _speakingSince = Time.unscaledTime;
                _echo.Reset();
                if (_capturing) DropPhrase();
                _bargeVoiced = 0f;
            }
            if (!speaking && _wasSpeaking) _spokeEndedAt = Time.unscaledTime;
            _wasSpeaking = speaking;
            bool bargeReady = speaking && BargeInReady();
            // deaf covers these cases: no backend, text mode, muted, on air, or thinking within
            // 1.2 s after she stopped speaking unless a barge-in paused her. && binds tighter than
            // ||, so the timing condition applies only to the Busy case.
            bool deaf = !_ready || _face.InTextMode || MicMuted || OnAir
                || Busy && !_bargePaused && Time.unscaledTime - _spokeEndedAt < NewAnswerGap;
            int n = FillReadBuffer();
            if (n <= 0) return;
            float sum = 0f;
            for (int i = 0; i < n; i++) sum += _read[i] * _read[i];
            // Computes the frame RMS. MicLevel follows RMS × 12, clamped to 0..1, with factor 0.5
            // when rising and 0.12 when falling, so peaks show quickly and fade slowly.
            float rms = Mathf.Sqrt(sum / n);
            float dt = n / (float)_micRate;
            MicLevel = Mathf.Lerp(MicLevel, Mathf.Clamp01(rms * 12f), rms > MicLevel ? 0.5f : 0.12f);
            // The echo watch runs only while she speaks and the mic is usable. The pre-roll marks
            // the frame as echo when the watch says it holds only her voice.
            bool watching = speaking && !MicMuted && !_face.InTextMode && _ready && !OnAir;
            bool human = false;
            if (watching) human = _echo.Feed(rms, dt, _noiseFloor);
            KeepPreRoll(n, watching && _echo.PureEcho);
            if (watching)
            {
                // Without a ready echo-cancelled path, a frame that sounds human and is not
                // echo-like after the grace period starts a barge-in at once, without asking the
                // backend.
                if (!bargeReady && human && !_echo.EchoLike && Time.unscaledTime - _speakingSince >= BargeGrace)
                {
                    Debug.Log("[AgentClient] перебили голосом (" + _echo.Status + ")");
                    BeginBarge();
                    return;
                }
                float bargeStart = StartThreshold();
                if (rms > bargeStart) _bargeVoiced += dt;
                else _bargeVoiced = Mathf.Max(0f, _bargeVoiced - dt * 2f);
                // With echo cancellation ready, 0.3 s of loud input sends /hold (at most once per
                // second) and asks /turn, using the pre-roll, whether it is speech. The timer is
                // reset so the check does not repeat every frame.
                if (bargeReady && !_echo.EchoLike && _bargeVoiced >= BargeMinVoiced && !_bargeChecking
                    && Time.unscaledTime - _speakingSince >= BargeGrace)
                {
                    _bargeVoiced = 0f;
                    if (Time.unscaledTime - _heldAt > 1f)
                    {
                        _heldAt = Time.unscaledTime;
                        StartCoroutine(SendHold("voice"));
                    }
                    StartCoroutine(ConfirmBarge(EncodeWav(PreRollSamples(), _micRate)));
                }
            }
            // No phrase is captured while she is speaking.
            if (speaking)
            {
                if (deaf || _capturing) DropPhrase();
                return;
            }
            if (deaf)
            {
                if (_capturing) DropPhrase();
                return;
            }
            // During warm-up the noise floor adapts faster than usual, and no phrase can start.
            if (_micWarmup > 0f && !speaking)
            {
                _micWarmup -= dt;
                AdaptNoise(rms, 0.14f);
                return;
            }
            float startAt = StartThreshold();
            float stopAt = StopThreshold();
            // A loud frame starts or extends a phrase and sends /hold at most once per second.
            // Quiet frames outside a phrase slowly train the noise floor.
            if (rms > startAt)
            {
                if (Time.unscaledTime - _heldAt > 1f)
                {
                    _heldAt = Time.unscaledTime;
                    StartCoroutine(SendHold("voice"));
                }
                _capturing = true;
                _silence = 0f;
            }
            else if (!_capturing)
            {
                AdaptNoise(rms, 0.035f);
            }
            if (!_capturing) return;
            // Every frame of the phrase is appended, quiet ones included, so pauses inside the
            // phrase stay in the WAV.
            for (int i = 0; i < n; i++)
            {
                _phrase.Add(_read[i]);
                float abs = Mathf.Abs(_read[i]);
                if (abs > _phrasePeak) _phrasePeak = abs;
            }
            if (rms > startAt) _voiced += dt;
            if (rms < stopAt) _silence += dt;
            else _silence = 0f;
            // At 16 kHz, 5600 samples are 0.35 s, the shortest phrase, and 160000 samples are 10
            // s, where the phrase is cut and sent.
            float len = _phrase.Count / (float)_micRate;
            if (len >= MaxPhrase || (_silence >= SilenceEnd && len >= MinPhrase))
            {
                FinishPhrase();
                return;
            }
            // The silence was long enough but the phrase too short, so it is discarded and the
            // hold is released.
            if (_silence >= SilenceEnd)
            {
                DropPhrase();
                ReleaseHold();
                return;
            }
            // After 0.5 s of silence, /turn is asked whether the user has finished, so the full
            // 1.4 s need not be waited. Only one request runs at a time, no sooner than 0.4 s
            // after the last.
            if (!_asking && _silence >= TurnAsk && len >= MinPhrase && Time.unscaledTime - _askedAt >= TurnRetry)
                StartCoroutine(AskTurn(EncodeWav(_phrase.ToArray(), _micRate)));
        }

        /// <summary>
        /// Filters and routes a finished phrase, then always clears it. A peak below the larger of
        /// 0.018 and 4 × the noise floor is taken as distant sound, so with a floor of 0.01 the
        /// peak must reach 0.04. Less than 0.18 s voiced is taken as a knock. Both cases release
        /// the hold. While she is paused or thinking the audio goes to /hear first; otherwise it
        /// goes straight to /talk.
        /// </summary>
        void FinishPhrase()
        {
            float needPeak = Mathf.Max(NearPeakFloor, _noiseFloor * NearPeakNoiseFactor);
            if (_phrasePeak < needPeak)
            {
                Debug.Log(string.Format("[AgentClient] далёкий звук (пик {0:0.000}, ", _phrasePeak)
                    + string.Format("нужно {0:0.000}, фон {1:0.000}) — не отправляю", needPeak, _noiseFloor));
                ReleaseHold();
            }
            else if (_voiced < MinVoiced)
            {
                Debug.Log(string.Format("[AgentClient] короткий звук ({0:0.00} с) — это стук, не речь", _voiced));
                ReleaseHold();
            }
            else if (_bargePaused || Busy)
            {
                StartCoroutine(HearFirst(EncodeWav(_phrase.ToArray(), _micRate)));
            }
            else
            {
                StartCoroutine(SendVoice(EncodeWav(_phrase.ToArray(), _micRate), null));
            }
            DropPhrase();
        }

        /// <summary>
        /// Noise floor × 2.8, clamped to 0.006..0.024. A floor of 0.003 gives 0.0084, and a floor
        /// of 0.01 gives 0.024.
        /// </summary>
        float StartThreshold()
        {
            return Mathf.Clamp(_noiseFloor * StartNoiseFactor, StartFloor, StartCeiling);
        }

        /// <summary>
        /// Noise floor × 1.45, clamped to 0.003..0.012. A floor of 0.003 gives 0.00435, and a floor
        /// of 0.01 gives 0.012.
        /// </summary>
        float StopThreshold()
        {
            return Mathf.Clamp(_noiseFloor * StopNoiseFactor, StopFloor, StopCeiling);
        }

        /// <summary>
        /// Moves the floor toward the clamped RMS. Rises go at a quarter of the speed of falls, so
        /// speech barely lifts it. With speed 0.035, a louder frame closes 0.00875 of the gap.
        /// </summary>
        void AdaptNoise(float rms, float speed)
        {
            float k = rms > _noiseFloor ? speed * 0.25f : speed;
            _noiseFloor = Mathf.Lerp(_noiseFloor, Mathf.Clamp(rms, 0.0005f, 0.03f), k);
        }

        /// <summary>
        /// Closes whichever capture path is open when the component is destroyed.
        /// </summary>
        void OnDestroy()
        {
            _winMic?.Stop();
            _winMic = null;
            if (_mic != null && Microphone.IsRecording(_device)) Microphone.End(_device);
        }

        /// <summary>
        /// Probes each candidate's /health in order until one answers, then keeps that URL as
        /// _backend. Only one search runs at a time.
        /// </summary>
        IEnumerator FindBrain()
        {
            if (_finding) yield break;
            _finding = true;
            while (!_ready)
            {
                // TryStartBrain acts only on its first call in the process. Later rounds only
                // probe.
                TryStartBrain();
                string[] urls = Backends();
                if (urls.Length == 0)
                {
                    _connectionStatus = "NET · впиши адрес мозга в НАСТРОЙКАХ";
                    yield return new WaitForSeconds(5f);
                    continue;
                }
                var failures = new List<string>();
                foreach (string url in urls)
                {
                    // The route label is picked from a substring of the URL and appears only in
                    // status text and logs.
                    string route = url.Contains("192.168.") ? "Wi-Fi" : url.Contains("100.68.") ? "Tailscale" : "ПК";
                    _connectionStatus = "NET · " + route + " · GET /health…";
                    using (var req = UnityWebRequest.Get(url + "/health"))
                    {
                        // Local probes time out after 1 s, and others after 3 s.
                        req.timeout = url.Contains("127.0.0.1") ? 1 : 3;
                        yield return req.SendWebRequest();
                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            _backend = url;
                            _ready = true;
                            _finding = false;
                            _connectionStatus = "NET · OK · " + url;
                            Debug.Log("[AgentClient] мозг найден: " + url + " — " + req.downloadHandler.text);
                            // /talk/new is posted once per process, before any pending text is
                            // sent.
                            if (!_sittingSent)
                            {
                                _sittingSent = true;
                                yield return Post<StopCheck>("/talk/new/" + UserId, "{}", null);
                            }
                            SendPendingText("связь найдена · отправляю…");
                            // If the health text reports voice_warming as true, WaitVoiceWarm
                            // keeps the face marked as warming until it no longer does.
                            if (req.downloadHandler.text.Contains("\"voice_warming\":true"))
                                StartCoroutine(WaitVoiceWarm());
                            yield break;
                        }
                        failures.Add(route + ": " + ShortError(req));
                    }
                }
                _connectionStatus = "NET · НЕТ BRAIN · " + string.Join(" · ", failures);
                // Retries every 0.5 s for the first 60 failed rounds, then every 5 s.
                tries++;
                Debug.LogWarning(string.Format("[AgentClient] мозг не найден (проба {0}), ", tries)
                    + (tries < 60 ? "повтор через 0,5 с" : "повтор через 5 с") + ". Запусти brain\\start.cmd");
                yield return new WaitForSeconds(tries < 60 ? 0.5f : 5f);
            }
        }

        /// <summary>
        /// Polls /health once a second for up to 90 s, until a successful answer no longer reports
        /// voice_warming. Failed requests keep it waiting, and losing the backend ends the wait.
        /// </summary>
        IEnumerator WaitVoiceWarm()
        {
            _voiceWarming = true;
            float until = Time.realtimeSinceStartup + 90f;
            while (_ready && Time.realtimeSinceStartup < until)
            {
                yield return new WaitForSeconds(1f);
                using (var req = UnityWebRequest.Get(_backend + "/health"))
                {
                    req.timeout = 2;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success
                        || req.downloadHandler.text.Contains("\"voice_warming\":true")) continue;
                }
                break;
            }
            _voiceWarming = false;
            Debug.Log("[AgentClient] бесплатный голос прогрет — слушаю");
        }

        /// <summary>
        /// Starts IxmeroBrain.exe from the folder above the data path, unless a running one there
        /// can be adopted. The flag is set first, so a failed start is never retried.
        /// </summary>
        static void TryStartBrain()
        {
            if (_brainLaunched) return;
            _brainLaunched = true;
            string dir = System.IO.Path.GetDirectoryName(Application.dataPath);
            if (string.IsNullOrEmpty(dir)) return;
            string exe = System.IO.Path.Combine(dir, "IxmeroBrain.exe");
            if (!System.IO.File.Exists(exe))
            {
                Debug.LogWarning("[AgentClient] мозга рядом нет: " + exe);
                return;
            }
            if (AdoptWorkingBrain(dir)) return;
            try
            {
                // The new process gets its port through the PORT environment variable, and
                // Backends() builds the local URL from the same _brainPort.
                _brainPort = FreePort();
                var psi = new System.Diagnostics.ProcessStartInfo(exe)
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.EnvironmentVariables["PORT"] = _brainPort.ToString();
                _brain = System.Diagnostics.Process.Start(psi);
                Debug.Log(string.Format("[AgentClient] мозг запущен: {0} на {1}", exe, _brainPort));
            }
            catch (Exception ex)
            {
                Debug.LogError("[AgentClient] мозг не запустился: " + ex.Message);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port, which is read back and
        /// released. Any failure falls back to 8100.
        /// </summary>
        static int FreePort()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AgentClient] свободный порт не нашёлся: " + ex.Message);
                return 8100;
            }
        }

        /// <summary>
        /// Reuses a server left running. The port file holds "port pid", the pid must be a live
        /// process whose name starts with IxmeroBrain, and /health must answer within 2 s. Any
        /// failure means a new server is started.
        /// </summary>
        static bool AdoptWorkingBrain(string dir)
        {
            try
            {
                string file = System.IO.Path.Combine(dir, "data", "brain.port");
                if (!System.IO.File.Exists(file)) return false;
                string[] parts = System.IO.File.ReadAllText(file).Trim().Split(' ');
                int port, pid;
                if (parts.Length < 2 || !int.TryParse(parts[0], out port) || !int.TryParse(parts[1], out pid))
                    return false;
                var proc = System.Diagnostics.Process.GetProcessById(pid);
                if (proc.HasExited || !proc.ProcessName.StartsWith("IxmeroBrain")) return false;
                // This blocks the calling thread on .Result for up to 2 s.
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2d) })
                {
                    if (!http.GetAsync(string.Format("http://127.0.0.1:{0}/health", port)).Result.IsSuccessStatusCode)
                        return false;
                    _brainPort = port;
                    _brain = proc;
                    Debug.Log(string.Format("[AgentClient] мозг уже работает (Офис без окна) — подключаюсь к {0}", port));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The backend is stopped on quit unless it answers /api/quit with stay set to true.
        /// </summary>
        void OnApplicationQuit()
        {
            if (BrainStaysForWork()) return;
            StopBrain();
        }

        /// <summary>
        /// Applies only to a process this client started or adopted. Any error, or the 1.5 s
        /// timeout, counts as not staying, so the backend is stopped.
        /// </summary>
        static bool BrainStaysForWork()
        {
            try
            {
                if (_brain == null || _brain.HasExited) return false;
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(1.5) })
                {
                    var resp = http.PostAsync(string.Format("http://127.0.0.1:{0}/api/quit", _brainPort),
                        new System.Net.Http.StringContent("")).Result;
                    return resp.IsSuccessStatusCode
                        && resp.Content.ReadAsStringAsync().Result.Contains("\"stay\":true");
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// taskkill /T /F ends the process together with its child processes and waits up to 4 s.
        /// Process.Kill is a second attempt if it is still alive. Errors are swallowed.
        /// </summary>
        public static void StopBrain()
        {
            try
            {
                if (_brain == null || _brain.HasExited) return;
                var psi = new System.Diagnostics.ProcessStartInfo("taskkill")
                {
                    Arguments = string.Format("/PID {0} /T /F", _brain.Id),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var kill = System.Diagnostics.Process.Start(psi))
                {
                    kill?.WaitForExit(4000);
                }
            }
            catch (Exception) { }
            try
            {
                if (_brain != null && !_brain.HasExited) _brain.Kill();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the request's error text, or the result name when there is none, cut to 60
        /// characters.
        /// </summary>
        static string ShortError(UnityWebRequest req)
        {
            string e = string.IsNullOrWhiteSpace(req.error) ? req.result.ToString() : req.error;
            return e.Length <= 60 ? e : e.Substring(0, 60);
        }

        /// <summary>
        /// Blank text is ignored, and text is refused during a live broadcast. While busy, the text
        /// is offered to /talk/stop. While offline, it is kept as pending text (first one only) and
        /// the search restarts. Otherwise it is sent.
        /// </summary>
        public void SendText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (OnAir)
            {
                OnStatus?.Invoke(string.Format(Loc.T("идёт эфир @{0} — договорим после"), LiveChannel));
                return;
            }
            if (Busy)
            {
                StartCoroutine(StopOrQueue(text));
                return;
            }
            if (!_ready)
            {
                if (string.IsNullOrWhiteSpace(_pendingText)) _pendingText = text;
                string status = _pendingText == text
                    ? "НЕ ОТПРАВЛЕНО ПОКА · нет связи с Brain · отправлю автоматически, когда найду"
                    : "первое сообщение уже ждёт связи с Brain";
                Debug.LogWarning("[AgentClient] " + status);
                OnStatus?.Invoke(status);
                if (!_finding) StartCoroutine(FindBrain());
                return;
            }
            StartCoroutine(SendJson(text));
        }

        /// <summary>
        /// If the backend reports that the text stopped the current work, the answer is hushed and
        /// the text is not sent. Otherwise the text waits in _pendingText, unless another message
        /// already waits there.
        /// </summary>
        IEnumerator StopOrQueue(string text)
        {
            StopCheck r = null;
            yield return Post<StopCheck>("/talk/stop/" + UserId, "{\"text\":\"" + Escape(text) + "\"}",
                (StopCheck x) => r = x);
            if (r != null && r.stopped)
            {
                Hush();
                yield break;
            }
            if (string.IsNullOrWhiteSpace(_pendingText)) _pendingText = text;
            OnStatus?.Invoke("сообщение ждёт окончания текущего ответа");
        }

        /// <summary>
        /// Tells the backend to stop only when a turn is running, but hushes locally in every case.
        /// </summary>
        void StopWork()
        {
            if (Busy) StartCoroutine(Post<StopCheck>("/talk/stop/" + UserId, "{}", null));
            Hush();
        }

        /// <summary>
        /// Sends the pending message only when idle and connected. It is called at the end of each
        /// turn and after the backend is found.
        /// </summary>
        void SendPendingText(string status = "следующее сообщение · отправляю…")
        {
            if (Busy || !_ready || string.IsNullOrWhiteSpace(_pendingText)) return;
            string text = _pendingText;
            _pendingText = "";
            OnStatus?.Invoke(status);
            StartCoroutine(SendJson(text));
        }

        /// <summary>
        /// Two-letter lower-case UI language for /talk and /hear, or an empty string if the culture
        /// cannot be read.
        /// </summary>
        static string SystemLang()
        {
            try
            {
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return string.IsNullOrEmpty(lang) ? "" : lang.ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Every 0.35 s during its own turn, reads /status and passes the action to the face, steps
        /// to StepsText (until taken), the team to OnTeam, and each newly named app to OnAction. An
        /// app value is split at the first colon, so "browser:tab2" gives name browser and screen
        /// tab2; without a colon the screen is empty.
        /// </summary>
        IEnumerator PollLiveStatus(int token)
        {
            var wait = new WaitForSeconds(0.35f);
            string app = "";
            yield return wait;
            while (token == _talkToken && Busy)
            {
                using (var req = UnityWebRequest.Get(_backend + "/status/" + UserId))
                {
                    req.timeout = 5;
                    yield return req.SendWebRequest();
                    if (token != _talkToken || !Busy) break;
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        AvatarAction a = null;
                        try { a = JsonUtility.FromJson<AvatarAction>(req.downloadHandler.text); }
                        catch { }
                        if (a != null && !string.IsNullOrEmpty(a.name) && a.name != "idle")
                            _face.SetAction(a.name, a.phase, a.label, a.progress);
                        if (a != null && !_stepsTaken) StepsText = StepsOf(a);
                        if (a != null && a.aside) DesktopWindow.StepAside();
                        OnTeam?.Invoke(HasTeam(a != null ? a.team : null) ? a.team : null);
                        if (a != null && !string.IsNullOrEmpty(a.app) && a.app != app)
                        {
                            app = a.app;
                            int colon = app.IndexOf(':');
                            OnAction?.Invoke(new AvatarAction {
                                name = colon < 0 ? app : app.Substring(0, colon),
                                screen = colon < 0 ? "" : app.Substring(colon + 1)
                            });
                        }
                    }
                    yield return wait;
                }
            }
        }

        /// <summary>
        /// Turns a /talk answer into UI. A failure reports the server's detail, or the error with
        /// the body, and clears Busy; a connection error also forgets the backend and restarts the
        /// search. An open_picture answer, a silence flag, a streaming voice acknowledgement or an
        /// empty voice text end the turn early. Otherwise emotion, actions and the reply are raised
        /// and the MP3 is played.
        /// </summary>
        IEnumerator Handle(UnityWebRequest req, bool voice)
        {
            if (req.result != UnityWebRequest.Result.Success)
            {
                Busy = false;
                _face.SetAction("error", "completed", "Мозг не ответил", 0f);
                string body = req.downloadHandler?.text;
                string detail = "";
                if (!string.IsNullOrWhiteSpace(body))
                {
                    try { detail = JsonUtility.FromJson<ApiError>(body)?.detail ?? ""; }
                    catch { detail = ""; }
                }
                string error = !string.IsNullOrWhiteSpace(detail) ? detail
                    : Loc.T("мозг не ответил") + ": " + req.error + (string.IsNullOrWhiteSpace(body) ? "" : " — " + body);
                Debug.LogWarning("[AgentClient] " + error);
                OnError?.Invoke(error);
                if (req.result == UnityWebRequest.Result.ConnectionError)
                {
                    _ready = false;
                    _backend = "";
                    StartCoroutine(FindBrain());
                }
                SendPendingText("предыдущий запрос не прошёл · отправляю следующий…");
                yield break;
            }
            Reply reply = null;
            string parseError = null;
            try { reply = JsonUtility.FromJson<Reply>(req.downloadHandler.text); }
            catch (Exception ex) { parseError = ex.Message; }
            if (parseError != null)
            {
                Busy = false;
                Debug.LogWarning("[AgentClient] непонятный ответ: " + parseError);
                OnError?.Invoke("непонятный ответ мозга");
                SendPendingText("предыдущий ответ повреждён · отправляю следующий…");
                yield break;
            }
            if (!string.IsNullOrEmpty(reply.open_picture))
            {
                if (voice && !string.IsNullOrEmpty(reply.heard)) OnHeard?.Invoke(reply.heard);
                OnOpenPicture?.Invoke(reply.open_picture);
                Busy = false;
                _face.SetAction("idle", "completed", "", 0f);
                SendPendingText("следующее сообщение · отправляю…");
                yield break;
            }
            if (reply.silence)
            {
                Busy = false;
                _face.SetAction("idle", "completed", "", 0f);
                Debug.Log("[AgentClient] мозг: это был шум, не речь — молчу");
                SendPendingText("следующее сообщение · отправляю…");
                yield break;
            }
            if (voice && reply.streaming)
            {
                yield return HandleStreamingVoice(reply);
                yield break;
            }
            if (voice && string.IsNullOrEmpty(reply.text))
            {
                Busy = false;
                _face.SetAction("idle", "completed", "", 0f);
                Debug.Log("[AgentClient] мозг: это был шум, не речь — молчу");
                SendPendingText("следующее сообщение · отправляю…");
                yield break;
            }
            if (voice && !string.IsNullOrEmpty(reply.heard)) OnHeard?.Invoke(reply.heard);
            Debug.Log("[AgentClient] " + reply.emotion + ": " + reply.text);
            if (!string.IsNullOrEmpty(reply.emotion)) _face.Emote(reply.emotion);
            if (reply.actions != null)
            {
                foreach (var a in reply.actions)
                {
                    if (a == null) continue;
                    _face.SetAction(a.name, a.phase, a.label, a.progress);
                    OnAction?.Invoke(a);
                }
            }
            // Texts about a missing key, money or model are passed through Loc.T for translation.
            if (reply.needs_key || reply.needs_money || reply.needs_model) reply.text = Loc.T(reply.text);
            OnReply?.Invoke(reply);
            if (!string.IsNullOrEmpty(reply.audioUrl))
            {
                _face.SetAction("speaking", "started", "Говорю", 0f);
                yield return PlayVoice(_backend + reply.audioUrl, reply.text);
            }
            while (_face.IsShowNumberPlaying) yield return null;
            _face.SetAction("idle", "completed", "", 0f);
            Busy = false;
            SendPendingText("следующее сообщение · отправляю…");
        }

        /// <summary>
        /// Plays a streamed voice answer. It polls the turn for chunks after the last index seen
        /// and speaks them one by one, until the server marks the turn done, a newer token
        /// replaces this one or 600 s pass.
        /// </summary>
        IEnumerator HandleStreamingVoice(Reply ack)
        {
            if (!string.IsNullOrEmpty(ack.heard)) OnHeard?.Invoke(ack.heard);
            int token = _talkToken;
            int turn = ack.turn;
            // Marks this turn as seen so WatchForeignTurns does not replay it. _sayTurn and the
            // emptied _said and _saying let Hush report where the user cut in.
            _seenTurn = Mathf.Max(_seenTurn, turn);
            _sayTurn = turn;
            _said = _saying = "";
            int after = 0;
            bool started = false;
            var wait = new WaitForSeconds(0.18f);
            float deadline = Time.unscaledTime + 600f;
            while (token == _talkToken)
            {
                // A turn the server lost or never finishes is given up after 600 s, as a foreign one is.
                if (Time.unscaledTime > deadline)
                {
                    _sayTurn = 0;
                    _said = _saying = "";
                    _face.SetAction("error", "completed", "Мозг не ответил", 0f);
                    OnError?.Invoke(Loc.T("мозг не ответил"));
                    Busy = false;
                    SendPendingText("предыдущий запрос не прошёл · отправляю следующий…");
                    break;
                }
                using (var req = UnityWebRequest.Get(string.Format("{0}/talk/poll/{1}?turn={2}&after={3}",
                    _backend, UserId, turn, after)))
                {
                    req.timeout = 10;
                    yield return req.SendWebRequest();
                    if (token != _talkToken) break;
                    Poll poll = null;
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        try { poll = JsonUtility.FromJson<Poll>(req.downloadHandler.text); }
                        catch (Exception ex) { Debug.LogWarning("[AgentClient] poll: " + ex.Message); }
                    }
                    if (poll == null)
                    {
                        yield return wait;
                        continue;
                    }
                    if (poll.chunks != null)
                    {
                        foreach (var chunk in poll.chunks)
                        {
                            after++;
                            if (chunk == null || string.IsNullOrEmpty(chunk.text)) continue;
                            if (!started)
                            {
                                started = true;
                                _face.SetAction("speaking", "started", "Говорю", 0f);
                            }
                            while (_face.IsSpeaking && token == _talkToken) yield return null;
                            if (token != _talkToken) yield break;
                            // The previous chunk has finished speaking, so it moves into _said and
                            // this chunk becomes _saying.
                            _said += _saying;
                            _saying = "";
                            if (!string.IsNullOrEmpty(chunk.emotion)) _face.Emote(chunk.emotion);
                            OnReplyChunk?.Invoke(chunk.text);
                            _saying = chunk.text;
                            // A chunk without audio is shown and counted in _saying, but not
                            // spoken.
                            if (string.IsNullOrEmpty(chunk.audioUrl))
                            {
                                Debug.LogWarning("[AgentClient] кусок без звука: " + chunk.text);
                                continue;
                            }
                            string speech = string.IsNullOrEmpty(chunk.speech) ? chunk.text : chunk.speech;
                            if (!string.IsNullOrEmpty(chunk.subtitle)) ChatUI.ShowSubtitle(chunk.subtitle);
                            yield return PlayVoice(_backend + chunk.audioUrl, speech);
                            // The subtitle stays while she says the chunk.
                            while (_face.IsSpeaking && token == _talkToken) yield return null;
                            ChatUI.HideSubtitle();
                            // A token change while speaking means Hush or a newer turn has taken
                            // over, so the voice is silenced here.
                            if (token != _talkToken)
                            {
                                _face.Hush();
                                yield break;
                            }
                        }
                    }
                    if (poll.done)
                    {
                        FinalTurn fin = poll.final;
                        if (fin != null && !string.IsNullOrEmpty(fin.error))
                        {
                            _face.SetAction("error", "completed", "Мозг не ответил", 0f);
                            OnError?.Invoke(fin.error);
                        }
                        else if (fin != null)
                        {
                            if (!string.IsNullOrEmpty(fin.voiceNote)) OnNotice?.Invoke(fin.voiceNote, fin.payUrl);
                            Debug.Log("[AgentClient] " + fin.emotion + ": " + fin.text);
                            if (!string.IsNullOrEmpty(fin.emotion)) _face.Emote(fin.emotion);
                            if (fin.actions != null)
                            {
                                foreach (var a in fin.actions)
                                {
                                    if (a == null) continue;
                                    _face.SetAction(a.name, a.phase, a.label, a.progress);
                                    OnAction?.Invoke(a);
                                }
                            }
                            // The final turn is rebuilt as a Reply, so OnReply listeners see the
                            // same shape as for a non-streamed answer.
                            OnReply?.Invoke(new Reply {
                                heard = ack.heard, text = fin.text, emotion = fin.emotion,
                                cards = fin.cards, actions = fin.actions
                            });
                        }
                        while ((_face.IsSpeaking || _face.IsShowNumberPlaying) && token == _talkToken)
                            yield return null;
                        if (token != _talkToken) break;
                        _sayTurn = 0;
                        _said = _saying = "";
                        _face.SetAction("idle", "completed", "", 0f);
                        Busy = false;
                        SendPendingText("следующее сообщение · отправляю…");
                        break;
                    }
                    yield return wait;
                }
            }
        }

        /// <summary>
        /// Обрывает ответ и сообщает мозгу, до какого места она успела договорить.
        /// </summary>
        public void Hush()
        {
            ChatUI.HideSubtitle();
            if (_sayTurn > 0)
            {
                string said = _said;
                if (!string.IsNullOrEmpty(_saying))
                {
                    // The cut point is proportional to speech progress: a 40-character chunk at
                    // progress 0.5 adds its first 20 characters to what was said.
                    float p = Mathf.Clamp01(_face != null ? _face.SpeechProgress01 : 0f);
                    int n = Mathf.RoundToInt(_saying.Length * p);
                    said += _saying.Substring(0, n);
                }
                int turn = _sayTurn;
                _sayTurn = 0;
                _said = _saying = "";
                StartCoroutine(SendCut(turn, said));
            }
            _bargePaused = false;
            if (_face != null) _face.Hush();
            // Bumping the token makes every running turn coroutine stop at its next check.
            _talkToken++;
            Busy = false;
            _anchored.Clear();
        }

        /// <summary>
        /// Sends /hold release only for a hold sent within the last 5 s, and resets _heldAt so that
        /// one hold is released at most once.
        /// </summary>
        void ReleaseHold()
        {
            if (Time.unscaledTime - _heldAt > 5f) return;
            _heldAt = -10f;
            StartCoroutine(SendHold("release"));
        }

        public void LoadProfile(Action<Profile> done) { StartCoroutine(Get<Profile>("/profile/" + UserId, done)); }
        /// <summary>
        /// Builds the JSON by hand with Escape. avatar_name is included only when given.
        /// </summary>
        public void SaveProfile(UserProfile user, string avatarName, Action<Profile> done)
        {
            string body = "{\"name\":\"" + Escape(user.name) + "\",\"address\":\""
                + Escape(user.address) + "\",\"about\":\"" + Escape(user.about) + "\",\"formal\":"
                + (user.formal ? "true" : "false")
                + (string.IsNullOrEmpty(avatarName) ? "" : ",\"avatar_name\":\"" + Escape(avatarName) + "\"") + "}";
            StartCoroutine(Post<Profile>("/profile/" + UserId, body, done));
        }

        /// <summary>Факты о пользователе и последние реплики диалога.</summary>
        public void LoadMemory(string query, Action<MemoryView> done)
        {
            StartCoroutine(Get<MemoryView>("/memory/" + UserId + "?limit=40&q="
                + UnityWebRequest.EscapeURL(query ?? ""), done));
        }

        /// <summary>Весь диалог с этим пользователем из той же памяти, что подпирает ответ.</summary>
        public void LoadConversation(Action<MemoryView> done)
        {
            StartCoroutine(Get<MemoryView>("/memory/" + UserId + "?limit=200", done));
        }

        public void LoadFeed(Action<FeedView> done)
        {
            StartCoroutine(Get<FeedView>("/feed/" + UserId + "?limit=40", done));
        }

        public void RefreshFeed(Action<FeedView> done)
        {
            StartCoroutine(Post<FeedView>("/feed/" + UserId + "/refresh", "{}", done));
        }

        /// <summary>
        /// Null preferences send empty arrays and a frequency of daily.
        /// </summary>
        public void SaveFeedPreferences(FeedPreferences prefs, Action<FeedPreferences> done)
        {
            string body = "{\"specialists\":" + JsonArray(prefs != null ? prefs.specialists : null)
                + ",\"topics\":" + JsonArray(prefs != null ? prefs.topics : null)
                + ",\"frequency\":\"" + Escape((prefs != null ? prefs.frequency : null) ?? "daily") + "\"}";
            StartCoroutine(Post<FeedPreferences>("/feed/" + UserId + "/preferences", body, done));
        }

        /// <summary>Runtime click: the viewed item becomes the next answer context.</summary>
        public void SetFeedContext(FeedItem item)
        {
            if (item == null) return;
            // Falls back to external_id when the context id is empty. SendJson sends the id with
            // the next message and then clears it.
            _feedContextId = item.context_id;
            if (string.IsNullOrEmpty(_feedContextId)) _feedContextId = item.external_id;
            _uiContext = "экран: НОВОСТИ\nвыбрана карточка: " + item.title + "\n"
                + "категория: " + (item.specialist ?? "general");
            string body = "{\"context_id\":\"" + Escape(_feedContextId) + "\"}";
            StartCoroutine(Post<FeedReadResult>("/feed/" + UserId + "/read", body,
                delegate (FeedReadResult _) { }));
        }

        /// <summary>Компактный текст текущего экрана для следующего ответа.</summary>
        public void SetUiContext(string context)
        {
            // Blank context resets the screen text to the chat screen. Otherwise the trimmed text
            // is cut to 1200 characters.
            _uiContext = string.IsNullOrWhiteSpace(context)
                ? "экран: разговор с Ixmero"
                : context.Trim().Substring(0, Mathf.Min(1200, context.Trim().Length));
        }

        public void LoadSkills(Action<Health> done)
        {
            StartCoroutine(Get<Health>("/skills/" + UserId, done));
        }

        public void LoadOffice(Action<OfficeView> done)
        {
            StartCoroutine(Get<OfficeView>("/office/" + UserId, done));
        }

        public void LoadCity(Action<CityView> done)
        {
            StartCoroutine(Get<CityView>("/city/" + UserId, done));
        }

        public void LoadOfficeOptions(string who, Action<OfficeOptions> done)
        {
            StartCoroutine(Get<OfficeOptions>("/office/" + UserId + "/options?who="
                + UnityWebRequest.EscapeURL(who ?? ""), done));
        }

        public void SetOfficeModel(string who, string model, string effort, Action<OfficeSet> done)
        {
            var form = new WWWForm();
            form.AddField("who", who ?? "");
            form.AddField("model", model ?? "");
            form.AddField("effort", effort ?? "");
            StartCoroutine(PostForm<OfficeSet>("/office/" + UserId + "/model", form, done));
        }

        /// <summary>
        /// what becomes the last path segment, and field the name of the single form field.
        /// </summary>
        public void OfficeDo(string what, string field, string value, Action<OfficeView> done)
        {
            var form = new WWWForm();
            form.AddField(field, value ?? "");
            StartCoroutine(PostForm<OfficeView>("/office/" + UserId + "/" + what, form, done));
        }

        public void ConnectSkill(string name, string field, string value, Action<SkillInfo> done)
        {
            var form = new WWWForm();
            form.AddField("value", value ?? "");
            form.AddField("field", field ?? "");
            StartCoroutine(PostForm<SkillInfo>(
                "/skills/" + UserId + "/" + name + "/connect", form, done));
        }

        /// <summary>
        /// The action defaults to start when none is given.
        /// </summary>
        public void PressSkill(string name, string action, Action<SkillInfo> done)
        {
            var form = new WWWForm();
            form.AddField("action", action ?? "start");
            StartCoroutine(PostForm<SkillInfo>(
                "/skills/" + UserId + "/" + name + "/press", form, done));
        }

        public void LoadPermits(Action<PermitList> done)
        {
            StartCoroutine(Get<PermitList>("/permits/" + UserId, done));
        }

        public void ForgetPermit(string folder, Action<bool> done)
        {
            StartCoroutine(Delete("/permits/" + UserId + "?folder=" + UnityWebRequest.EscapeURL(folder), done));
        }

        public void LoadEngine(Action<EngineInfo> done)
        {
            StartCoroutine(Get<EngineInfo>("/engine/" + UserId, done));
        }

        public void SaveKey(string provider, string apiKey, Action<EngineInfo> done)
        {
            string body = "{\"provider\":\"" + Escape(provider) + "\",\"api_key\":\"" + Escape(apiKey) + "\"}";
            StartCoroutine(Post<EngineInfo>("/engine/" + UserId, body, done));
        }

        public void SaveModel(string provider, string model, Action<EngineInfo> done)
        {
            string body = "{\"provider\":\"" + Escape(provider) + "\",\"model\":\"" + Escape(model) + "\"}";
            StartCoroutine(Post<EngineInfo>("/engine/" + UserId, body, done));
        }

        public void CheckKeys(Action<KeyCheck> done) { StartCoroutine(CheckKeysRoutine(done)); }

        /// <summary>
        /// Проверка ключей; если голос работает, проигрывает присланный образец.
        /// </summary>
        IEnumerator CheckKeysRoutine(Action<KeyCheck> done)
        {
            // done is called before the voice sample plays, and the sample plays only when the
            // voice part reports ok and an audio URL.
            KeyCheck r = null;
            yield return Post<KeyCheck>("/engine/" + UserId + "/check", "{}", (KeyCheck x) => r = x);
            done?.Invoke(r);
            if (r?.voice != null && r.voice.ok && !string.IsNullOrEmpty(r.voice.audioUrl))
                yield return PlayVoice(_backend + r.voice.audioUrl, "Проверка голоса.");
        }

        public void LoadSub(Action<SubInfo> done)
        {
            StartCoroutine(Get<SubInfo>("/sub/" + UserId, done));
        }

        public void SaveSub(string code, Action<SubInfo> done)
        {
            StartCoroutine(Post<SubInfo>("/sub/" + UserId, "{\"code\":\"" + Escape(code) + "\"}", done));
        }

        public void StartCheckout(Action<CheckoutInfo> done)
        {
            StartCoroutine(Post<CheckoutInfo>("/sub/" + UserId + "/checkout", "{}", done));
        }

        public void PickupSub(Action<SubInfo> done)
        {
            StartCoroutine(Get<SubInfo>("/sub/" + UserId + "/pickup", done));
        }

        public void TellWorn(OrbPreset p)
        {
            if (p == null) return;
            StartCoroutine(Post<Stamp>("/visual/" + UserId + "/worn", JsonUtility.ToJson(p), null));
        }

        public void DropKeys(Action<bool> done) { StartCoroutine(Delete("/engine/" + UserId + "/keys", done)); }

        /// <summary>Забыть всё, что Ixmero знает об этом человеке (кнопка «Удалить и выйти»).</summary>
        public void EraseEverything(Action<bool> done) { StartCoroutine(Delete("/account/" + UserId + "/data", done)); }

        /// <summary>
        /// The data folder beside the executable, the same folder that holds brain.port. It is
        /// empty if Application.dataPath has no parent.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string parent = System.IO.Path.GetDirectoryName(Application.dataPath);
                return string.IsNullOrEmpty(parent) ? "" : System.IO.Path.Combine(parent, "data");
            }
        }

        public void LoadVoices(Action<VoiceList> done)
        {
            StartCoroutine(Get<VoiceList>("/voices/" + UserId, done));
        }

        public void SaveVoice(string voiceId, Action<EngineInfo> done)
        {
            StartCoroutine(Post<EngineInfo>("/engine/" + UserId,
                "{\"voice\":\"" + Escape(voiceId) + "\"}", done));
        }

        /// <summary>
        /// Posts without a caller callback; the answer is parsed and dropped.
        /// </summary>
        public void SaveUiLang(string lang)
        {
            StartCoroutine(Post<EngineInfo>("/engine/" + UserId,
                "{\"lang\":\"" + Escape(lang) + "\"}", _ => { }));
        }

        public void SaveAvatarSex(bool female)
        {
            StartCoroutine(Post<EngineInfo>("/engine/" + UserId,
                "{\"avatar_sex\":\"" + (female ? "female" : "male") + "\"}", _ => { }));
        }

        public void SaveVoiceStyle(string styleId, Action<EngineInfo> done)
        {
            StartCoroutine(Post<EngineInfo>("/engine/" + UserId,
                "{\"voice_style\":\"" + Escape(styleId) + "\"}", done));
        }

        /// <summary>Проигрывает образец выбранного голоса.</summary>
        public void PreviewVoice(string voiceId, Action<bool> done, string styleId = "")
        {
            StartCoroutine(PreviewVoiceRoutine(voiceId, done, styleId));
        }

        /// <summary>
        /// done gets false when no sample comes back, and true after PlayVoice returns.
        /// </summary>
        IEnumerator PreviewVoiceRoutine(string voiceId, Action<bool> done, string styleId = "")
        {
            VoiceSample sample = null;
            var form = new WWWForm();
            form.AddField("voice_id", voiceId ?? "");
            form.AddField("style_id", styleId ?? "");
            yield return PostForm<VoiceSample>("/voices/" + UserId + "/preview", form,
                (VoiceSample s) => sample = s);
            if (sample == null || string.IsNullOrEmpty(sample.audioUrl)) { done?.Invoke(false); yield break; }
            yield return PlayVoice(_backend + sample.audioUrl, sample.text);
            done?.Invoke(true);
        }

        public void LoadProviderModels(string provider, Action<ModelList> done)
        {
            if (!_ready) { done?.Invoke(null); return; }
            StartCoroutine(Get<ModelList>("/engine/" + UserId + "/models?provider=" + provider, done));
        }

        /// <summary>
        /// Список моделей: через мозг, а без связи — прямо из публичного каталога OpenRouter.
        /// </summary>
        public void LoadModels(bool freeOnly, Action<ModelList> done)
        {
            // Without a backend, the public model catalogue is fetched directly.
            if (_ready) { StartCoroutine(Get<ModelList>("/models?user_id=" + UserId + "&free=" + (freeOnly ? "true" : "false"), done)); return; }
            StartCoroutine(GetModelsDirect(freeOnly, done));
        }

        /// <summary>
        /// Returns null on a failed request or unreadable JSON, logging the reason either way.
        /// </summary>
        static T Parse<T>(UnityWebRequest req) where T : class
        {
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[AgentClient] " + req.url + ": " + req.error);
                return null;
            }
            try
            {
                return JsonUtility.FromJson<T>(req.downloadHandler.text);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AgentClient] не разобрал ответ: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Escapes backslashes and double quotes for JSON string literals. Newlines become spaces,
        /// and carriage returns are removed.
        /// </summary>
        static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "");
        }

        /// <summary>
        /// Blank entries are skipped and the rest trimmed and escaped. An array with only blank
        /// entries gives [].
        /// </summary>
        static string JsonArray(string[] values)
        {
            if (values == null || values.Length == 0) return "[]";
            var items = new List<string>();
            foreach (string v in values)
            {
                if (string.IsNullOrWhiteSpace(v)) continue;
                items.Add("\"" + Escape(v.Trim()) + "\"");
            }
            return "[" + string.Join(",", items) + "]";
        }

        /// <summary>
        /// Builds a 44-byte RIFF header for 16-bit mono PCM, followed by the samples. The byte rate
        /// is rate × 2 and the block align 2. For example, 10 s at 16 kHz is 160000 samples, 320000
        /// data bytes and 320044 bytes in all. Each sample is clamped to ±1 and scaled by 32767, so
        /// 0.5 becomes 16383, written low byte first.
        /// </summary>
        static byte[] EncodeWav(float[] samples, int rate)
        {
            int dataLen = samples.Length * 2;
            byte[] wav = new byte[44 + dataLen];
            void Str(int at, string s)
            {
                for (int i = 0; i < s.Length; i++) wav[at + i] = (byte)s[i];
            }
            void I32(int at, int v) { BitConverter.GetBytes(v).CopyTo(wav, at); }
            void I16(int at, short v) { BitConverter.GetBytes(v).CopyTo(wav, at); }
            Str(0, "RIFF");
            I32(4, 36 + dataLen);
            Str(8, "WAVE");
            Str(12, "fmt ");
            I32(16, 16);
            I16(20, 1);
            I16(22, 1);
            I32(24, rate);
            I32(28, rate * 2);
            I16(32, 2);
            I16(34, 16);
            Str(36, "data");
            I32(40, dataLen);
            for (int i = 0; i < samples.Length; i++)
            {
                short s = (short)(Mathf.Clamp(samples[i], -1f, 1f) * 32767f);
                wav[44 + i * 2] = (byte)(s & 255);
                wav[45 + i * 2] = (byte)((s >> 8) & 255);
            }
            return wav;
        }

        /// <summary>Спрашивает мозг, договорил ли человек, не дожидаясь полной тишины.</summary>
        IEnumerator AskTurn(byte[] wav)
        {
            _asking = true;
            _askedAt = Time.unscaledTime;
            var form = new List<IMultipartFormSection> {
                new MultipartFormFileSection("file", wav, "turn.wav", "audio/wav")
            };
            using (var req = UnityWebRequest.Post(_backend + "/turn", form))
            {
                // Uses a short 3 s timeout. A failed or unclear answer leaves the phrase to end by
                // silence.
                req.timeout = 3;
                yield return req.SendWebRequest();
                _asking = false;
                if (req.result != UnityWebRequest.Result.Success) yield break;
                TurnVerdict v;
                try { v = JsonUtility.FromJson<TurnVerdict>(req.downloadHandler.text); }
                catch { v = null; }
                if (v == null || !v.ok) yield break;
                // The verdict is used only if the phrase is still running and still silent. Speech
                // that resumed meanwhile makes it stale.
                if (!_capturing || _silence < TurnAsk) yield break;
                if (v.noise)
                {
                    Debug.Log(string.Format("[AgentClient] речи в куске нет (речь {0:0.00} с) — выбрасываю", v.speech));
                    DropPhrase();
                    ReleaseHold();
                }
                else if (v.finished)
                {
                    Debug.Log(string.Format("[AgentClient] договорил (p={0:0.00}, {1} мс) — ", v.p, v.ms)
                        + string.Format("не жду оставшиеся {0:0.0} с", SilenceEnd - _silence));
                    FinishPhrase();
                }
            }
        }

        /// <summary>Проверка перебивания: речь это или громкий шум.</summary>
        IEnumerator ConfirmBarge(byte[] wav)
        {
            _bargeChecking = true;
            var form = new List<IMultipartFormSection> {
                new MultipartFormFileSection("file", wav, "barge.wav", "audio/wav")
            };
            using (var req = UnityWebRequest.Post(_backend + "/turn", form))
            {
                req.timeout = 2;
                yield return req.SendWebRequest();
                _bargeChecking = false;
                TurnVerdict v = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { v = JsonUtility.FromJson<TurnVerdict>(req.downloadHandler.text); }
                    catch { v = null; }
                }
                // Ignored if she has already stopped speaking or a barge-in has already paused
                // her.
                if (!_face.IsSpeaking || _bargePaused) yield break;
                float speech = v == null || !v.ok ? -1f : v.speech;
                // Rejected when the echo watch still hears her voice, or /turn reports noise or
                // less than 0.2 s of speech. A failed /turn alone does not reject, so a timeout
                // lets the barge-in through.
                if (_echo.EchoLike || (v != null && v.ok && (v.noise || v.speech < BargeMinSpeech)))
                {
                    Debug.Log(string.Format("[AgentClient] громко, но не речь ({0:0.00} с, ", v != null ? v.speech : -1f)
                        + _echo.Status + ") — договариваю");
                    ReleaseHold();
                    yield break;
                }
                Debug.Log("[AgentClient] перебили голосом (речь "
                    + string.Format("{0:0.00} с, {1})", speech, _echo.Status));
                BeginBarge();
            }
        }

        /// <summary>
        /// Sends a DELETE with a 15 s timeout. done gets false at once when no backend is ready.
        /// </summary>
        IEnumerator Delete(string path, Action<bool> done)
        {
            if (!_ready) { done?.Invoke(false); yield break; }
            using (var req = UnityWebRequest.Delete(_backend + path))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                done?.Invoke(req.result == UnityWebRequest.Result.Success);
            }
        }

        /// <summary>
        /// Sends a GET with a 15 s timeout. done gets null at once when no backend is ready.
        /// </summary>
        IEnumerator Get<T>(string path, Action<T> done) where T : class
        {
            if (!_ready) { done?.Invoke(null); yield break; }
            using (var req = UnityWebRequest.Get(_backend + path))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                done?.Invoke(Parse<T>(req));
            }
        }

        /// <summary>
        /// Prices arrive as strings per token, and models whose prices do not parse or are negative
        /// are skipped. Prices are scaled to per million tokens, so 0.0000025 becomes 2.5. Free
        /// models sort first and the rest by input plus output price, then the list is cut to 60.
        /// </summary>
        IEnumerator GetModelsDirect(bool freeOnly, Action<ModelList> done)
        {
            using (var req = UnityWebRequest.Get("https://openrouter.ai/api/v1/models"))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                OrList list = Parse<OrList>(req);
                if (list?.data == null)
                {
                    done?.Invoke(null);
                    yield break;
                }
                var models = new List<ModelInfo>();
                foreach (var m in list.data)
                {
                    float pin, pout;
                    if (!float.TryParse(m.pricing?.prompt, NumberStyles.Float, CultureInfo.InvariantCulture, out pin)) continue;
                    if (!float.TryParse(m.pricing?.completion, NumberStyles.Float, CultureInfo.InvariantCulture, out pout)) continue;
                    if (pin < 0f || pout < 0f) continue;
                    bool free = pin == 0f && pout == 0f;
                    if (freeOnly && !free) continue;
                    models.Add(new ModelInfo {
                        id = m.id,
                        title = string.IsNullOrEmpty(m.name) ? m.id : m.name,
                        @in = (float)Math.Round(pin * 1e6f, 3),
                        @out = (float)Math.Round(pout * 1e6f, 3),
                        free = free
                    });
                }
                models.Sort((a, b) => a.free == b.free
                    ? (a.@in + a.@out).CompareTo(b.@in + b.@out)
                    : (a.free ? -1 : 1));
                if (models.Count > 60) models.RemoveRange(60, models.Count - 60);
                done?.Invoke(new ModelList { models = models.ToArray() });
            }
        }

        /// <summary>
        /// Пока она говорит или думает, сначала распознаём услышанное: эхо, стоп,
        /// команда или реплика, которую отправим следом.
        /// </summary>
        IEnumerator HearFirst(byte[] wav)
        {
            _hearing = true;
            var form = new List<IMultipartFormSection> {
                new MultipartFormFileSection("file", wav, "mic.wav", "audio/wav"),
                new MultipartFormDataSection("lang", SystemLang())
            };
            // The text she is saying is sent along, so the backend can tell her echo from the
            // user's words.
            string playing = _said + _saying;
            if (!string.IsNullOrEmpty(playing)) form.Add(new MultipartFormDataSection("playing", playing));
            using (var req = UnityWebRequest.Post(_backend + "/hear/" + UserId, form))
            {
                req.timeout = 30;
                yield return req.SendWebRequest();
                _hearing = false;
                HeardCheck heard = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { heard = JsonUtility.FromJson<HeardCheck>(req.downloadHandler.text); }
                    catch { heard = null; }
                }
                // Without a usable answer, a paused barge-in is treated as real: her answer is
                // hushed and the raw audio goes to /talk.
                if (heard == null || !heard.ok)
                {
                    if (_bargePaused)
                    {
                        Hush();
                        StartCoroutine(SendVoice(wav, null));
                    }
                    yield break;
                }
                if (string.IsNullOrEmpty(heard.text) || heard.echo)
                {
                    Debug.Log("[AgentClient] не слова человека («" + heard.text + "») — продолжаю");
                    ReleaseHold();
                    yield break;
                }
                Debug.Log("[AgentClient] перебили словами: " + heard.text);
                // A stop word that is not a command ends the current work, and nothing is sent.
                if (heard.stop && !heard.command)
                {
                    StopWork();
                    yield break;
                }
                // The words are sent at once when she was paused, idle, or when they are a
                // command. Otherwise they are queued for Update to send once she has finished
                // thinking.
                if (_bargePaused || !Busy || heard.command)
                {
                    Hush();
                    StartCoroutine(SendVoice(null, heard.text));
                }
                else
                {
                    _queuedText = !string.IsNullOrEmpty(_queuedText) ? _queuedText + " " + heard.text : heard.text;
                    Debug.Log("[AgentClient] договаривает, пока она думает — отправлю следом: " + heard.text);
                }
            }
        }

        /// <summary>
        /// Downloads the whole MP3 decompressed, not streamed, and hands it to the face with the
        /// text and the X-Mouth header. It returns once the clip is handed over, not when playback
        /// ends, so callers wait on IsSpeaking. A failed download is only logged.
        /// </summary>
        IEnumerator PlayVoice(string url, string text, string emotion = "")
        {
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                var handler = req.downloadHandler as DownloadHandlerAudioClip;
                if (handler != null)
                {
                    handler.streamAudio = false;
                    handler.compressed = false;
                }
                req.timeout = 60;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[AgentClient] озвучка не скачалась: " + req.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (!string.IsNullOrEmpty(emotion)) _face.Emote(emotion);
                if (clip != null) _face.Speak(clip, text, req.GetResponseHeader("X-Mouth"));
            }
        }

        /// <summary>
        /// JSON POST with a 15 s timeout. It returns null at once when no backend is ready.
        /// </summary>
        IEnumerator Post<T>(string path, string json, Action<T> done) where T : class
        {
            if (!_ready) { done?.Invoke(null); yield break; }
            using (var req = new UnityWebRequest(_backend + path, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 15
            })
            {
                req.SetRequestHeader("Content-Type", "application/json");
                yield return req.SendWebRequest();
                done?.Invoke(Parse<T>(req));
            }
        }

        /// <summary>
        /// Form POST with a 60 s timeout. It returns null at once when no backend is ready.
        /// </summary>
        IEnumerator PostForm<T>(string path, WWWForm form, Action<T> done) where T : class
        {
            if (!_ready) { done?.Invoke(null); yield break; }
            using (var req = UnityWebRequest.Post(_backend + path, form))
            {
                req.timeout = 60;
                yield return req.SendWebRequest();
                done?.Invoke(Parse<T>(req));
            }
        }

        /// <summary>
        /// Checks _backend rather than _ready, so a cut is still posted whenever a backend URL is
        /// known.
        /// </summary>
        IEnumerator SendCut(int turn, string said)
        {
            if (string.IsNullOrEmpty(_backend)) yield break;
            var form = new WWWForm();
            form.AddField("turn", turn);
            if (!string.IsNullOrEmpty(said)) form.AddField("said", said);
            using (var req = UnityWebRequest.Post(_backend + "/talk/cut/" + UserId, form))
            {
                req.timeout = 5;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                    Debug.LogWarning("[AgentClient] место перебивания не дошло: " + req.error);
            }
        }

        /// <summary>
        /// The answer is ignored. With no backend URL nothing is sent.
        /// </summary>
        IEnumerator SendHold(string why = "voice")
        {
            if (string.IsNullOrEmpty(_backend)) yield break;
            var form = new WWWForm();
            form.AddField("why", why);
            using (var req = UnityWebRequest.Post(_backend + "/hold/" + UserId, form))
            {
                req.timeout = 2;
                yield return req.SendWebRequest();
            }
        }

        /// <summary>
        /// Opens a new turn with a new token, sets Busy and the thinking animation, clears the
        /// steps and starts a status poller. The feed and UI context are read once and reset, so
        /// they go only with this message. The timeout is 600 s, and an answer arriving after the
        /// token has moved on is dropped.
        /// </summary>
        IEnumerator SendJson(string text)
        {
            int token = ++_talkToken;
            Busy = true;
            _face.SetAction("thinking", "started", "Думаю", 0f);
            StepsText = "";
            _stepsTaken = false;
            StartCoroutine(PollLiveStatus(token));
            string contextId = _feedContextId;
            string ui = _uiContext + (_face != null ? _face.DanceContext() : "");
            _feedContextId = "";
            _uiContext = "экран: разговор с Ixmero";
            string body = "{\"user_id\":\"" + UserId + "\",\"mode\":\"text\",\"text\":\"" + Escape(text)
                + "\",\"context_id\":\"" + Escape(contextId) + "\",\"ui_context\":\"" + Escape(ui) + "\"}";
            using (var req = new UnityWebRequest(_backend + "/talk", "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 600
            })
            {
                req.SetRequestHeader("Content-Type", "application/json");
                yield return req.SendWebRequest();
                if (token != _talkToken) yield break;
                yield return Handle(req, false);
            }
        }

        /// <summary>
        /// The first form part is either the WAV file or text that was already heard. The feed and
        /// UI context are reset without being sent.
        /// </summary>
        IEnumerator SendVoice(byte[] wav, string heard = null)
        {
            int token = ++_talkToken;
            Busy = true;
            _face.SetAction("thinking", "started", "Думаю", 0f);
            StepsText = "";
            _stepsTaken = false;
            StartCoroutine(PollLiveStatus(token));
            _feedContextId = "";
            _uiContext = "экран: разговор с Ixmero";
            var form = new List<IMultipartFormSection>();
            form.Add(wav == null
                ? (IMultipartFormSection)new MultipartFormDataSection("text", heard)
                : new MultipartFormFileSection("file", wav, "mic.wav", "audio/wav"));
            form.Add(new MultipartFormDataSection("user_id", UserId));
            form.Add(new MultipartFormDataSection("mode", "voice"));
            form.Add(new MultipartFormDataSection("lang", SystemLang()));
            using (var req = UnityWebRequest.Post(_backend + "/talk", form))
            {
                req.timeout = 600;
                yield return req.SendWebRequest();
                if (token != _talkToken) yield break;
                yield return Handle(req, true);
            }
        }

        // --- данные ------------------------------------------------

        [Serializable] public class TeamContainer
        {
            public string id;
            public string provider;
            public string model;
            public string role;
            public string specialty;
            public int round;
            public string status;
            public int ms; public int tin; public int tout;
            public float usd;
        }
        [Serializable] public class TeamSpend { public int calls; public int tin; public int tout; public float usd; public bool estimated; }
        [Serializable] public class TeamDisagreement { public string topic; public string[] positions; }
        [Serializable] public class TeamCheck { public string kind; public string cmd; public bool ok; public string evidence; }
        /// <summary>
        /// Team of models working on a turn, read from /status in PollLiveStatus. HasTeam decides
        /// whether it is passed on.
        /// </summary>
        [Serializable] public class TeamView
        {
            public int turn;
            public string mode;
            public string state;     // working | done | error
            public string phase;
            public int round; public int rounds_total;
            public int people;
            public string coordinator; public string verifier;
            public string spoken_by;
            public int ms;
            public TeamSpend spend;
            public TeamContainer[] containers;
            public TeamDisagreement[] disagreements;
            public TeamCheck check;
            public string result;
        }

        /// <summary>
        /// Card raised through OnShowCard. WatchForeignTurns caches it only when path is set.
        /// </summary>
        [Serializable] public class Card
        {
            public string title;
            public string subtitle;
            public string summary;
            public string url;
            public string image;
            public string icon;
            public string path;
            public bool auto;
        }

        /// <summary>
        /// One action for the face, and also the shape of /status. plan and steps feed StepsOf,
        /// aside moves the desktop window out of the way, and app names an app for OnAction.
        /// </summary>
        [Serializable] public class AvatarAction
        {
            public string name;
            public string phase;
            public string label;
            public string look;
            public float progress;
            public bool aside;
            public string screen;
            public string app;
            public TeamView team;
            public StepRow[] plan;
            public StepRow[] steps;
        }

        [Serializable] public class StepRow { public string text; public string what; public string state; }

        /// <summary>
        /// Shape of the /talk and /talk/current answers. Fields missing from the JSON keep their
        /// default values.
        /// </summary>
        [Serializable] public class Reply
        {
            public string heard, text, emotion, audioUrl;
            public Card[] cards;
            public AvatarAction[] actions;
            public bool silence, working, streaming;
            public int turn;
            public bool needs_key, needs_money, needs_model;
            public string payUrl;
            public string live;
            public string music;
            public string dance_music;
            public string open_picture;
            public ScreenEffect[] effects;
            public OrbWish orb;
            public Card show_card;
            public string doing;
        }

        [Serializable] public class OrbWish { public string op; public string name; public OrbPreset preset; }

        /// <summary>
        /// One piece of a streamed answer as returned by /talk/poll.
        /// </summary>
        [Serializable] class Chunk
        {
            public string text;
            public string audioUrl;
            public string emotion;
            public string speech;
            public string subtitle;
            public AvatarAction[] actions;
            public ScreenEffect[] effects;
        }

        /// <summary>
        /// A screen effect. name or url chooses the kind, delay waits in seconds, after anchors it
        /// to a phrase in the spoken text, and hold and timer go to the picture display.
        /// </summary>
        [Serializable] public class ScreenEffect
        {
            public string name;
            public int amount;
            public float delay;
            public string after;
            public string url;
            public float hold;
            public float timer;
        }

        /// <summary>
        /// Final part of a streamed turn. A non-empty error is reported instead of the reply.
        /// </summary>
        [Serializable] class FinalTurn
        {
            public string text;
            public string emotion;
            public Card[] cards;
            public AvatarAction[] actions;
            public string error;
            public string voiceNote;
            public string payUrl;
        }

        /// <summary>
        /// Answer to /talk/poll: chunks past the after index, and done with the final turn once
        /// finished, plus effects and the live status.
        /// </summary>
        [Serializable] class Poll
        {
            public Chunk[] chunks;
            public int next;
            public bool done;
            public FinalTurn final;
            public ScreenEffect[] effects;
            public AvatarAction status;
        }

        [Serializable] class CurrentTurn { public int turn; }

        /// <summary>
        /// Body of an error answer. Handle shows detail in place of the raw error when present.
        /// </summary>
        [Serializable] class ApiError { public string detail = ""; }

        [Serializable] public class UserProfile { public string name; public string address; public string about; public bool formal; }
        [Serializable] public class Profile { public bool known; public UserProfile user; public string avatar; }
        [Serializable] public class MemEvent { public string kind; public string text; public double created_at; public int importance; }
        [Serializable] public class MemoryView { public string[] facts; public MemEvent[] events; }

        [Serializable] public class FeedPreferences { public string[] specialists; public string[] topics; public string frequency; }
        [Serializable] public class FeedItem
        {
            public int id;
            public string external_id;
            public string specialist;
            public string kind;
            public string title;
            public string summary;
            public string source;
            public string url;
            public string image;
            public string published_at;
            public double created_at;
            public string read_at;
            public int saved;
            public string source_type;
            public string evidence_level;
            public string source_label;
            public string verified_at;
            public string context_id;
            public string[] actions;
        }
        [Serializable] public class FeedView
        {
            public FeedPreferences preferences;
            public FeedItem[] items;
            public int saved;
            public bool refresh_due;
            public double last_refreshed_at;
        }
        [Serializable] class FeedReadResult { public bool ok; public string context_id; }

        [Serializable] public class Health { public string[] skills; public string voice; public SkillInfo[] capabilities; }
        [Serializable] public class SkillInfo
        {
            public string name; public string title; public string hint; public bool builtin; public bool connected;
            public string note;
            public string brief;
            public SkillField[] fields;
            public bool busy;
            public bool waiting;
            public string action_label; public string action_do;
            public bool soon;
        }
        [Serializable] public class SkillField { public string key; public string label; public string hint; public SkillOption[] options; public bool tabs; public bool need; public string value; }
        [Serializable] public class SkillOption { public string value; public string label; public string about; }

        /// <summary>
        /// Statistics of one broadcast as listed by /shows.
        /// </summary>
        [Serializable] public class Show
        {
            public string channel;
            public string topic;
            public string reason;
            public string program;
            public double started_at;   // unix, секунды
            public double finished_at;
            public int minutes;
            public int peak_viewers;
            public int comments;        // всего реплик в чате
            public int answers;
            public int followers;
            public int gifts;
            public int voice_chars;     // за сколько символов заплатила озвучка
            public double voice_usd;
            public int blocked;
            public Tally[] dropped;
            public Wants wants;
            public Topic[] topics;
            public int passed_over;
            public string reply_to;
            public string blind_note;
            public int writers;
            public int talked_to;
            public int tt_writers;
            public int tt_talked;
            public int tw_writers;
            public int tw_talked;
            public int yt_writers;
            public int yt_talked;
            public int tt_only;
        }
        [Serializable] public class Tally { public string label; public int count; }
        [Serializable] public class Wants { public int greetings; public int questions; public int dance; }
        [Serializable] public class Topic { public string topic; public int count; }
        [Serializable] public class ShowList { public Show[] shows; }
        [Serializable] public class PicSaved { public string saved; public string folder; }
        [Serializable] public class CueReply { public bool ok; public string live; }
        [Serializable] public class ProviderInfo { public string id; public string title; public string hint; public string keys_url; public string pay_url; public string key; public bool tts; public bool chat; public bool keyless; }
        [Serializable] public class KeyPart { public bool ok; public bool connected; public string detail; public string audioUrl; }
        [Serializable] public class KeyCheck { public KeyPart brain; public KeyPart voice; public KeyPart hear; public string verdict; public string advice; public string provider; public string pay_url; public float hour_usd; public string free_note; }
        [Serializable] public class ActiveModelInfo
        {
            public string provider;
            public string model;
        }

        [Serializable] public class EngineInfo
        {
            public string provider;
            public string model;
            public string voice;
            public string voice_sex;
            public bool using_own_key;
            public ActiveModelInfo[] active_models;
            public ProviderInfo[] providers;
        }
        [Serializable] public class ModelInfo { public string id; public string title; public string hint; public float @in; public float @out; public bool free; }
        [Serializable] public class ModelList { public ModelInfo[] models; }
        [Serializable] public class VoiceInfo { public string id; public string title; public string hint; public string sex; public bool free; }
        [Serializable] public class StyleInfo { public string id; public string title; public string hint; }
        [Serializable] public class StyleList { public string current; public StyleInfo[] options; }
        [Serializable] public class VoiceList { public string current; public VoiceInfo[] options; public StyleList styles; public string needs; public string free; }
        [Serializable] public class VoiceSample { public string audioUrl; public string text; }
        [Serializable] class Stamp { public string i; public string v; public string os; public string lang; public string tz; }

        /// <summary>Ответ /turn: договорил ли человек и была ли это речь.</summary>
        [Serializable] class TurnVerdict
        {
            public bool ok;
            public bool finished;
            public bool noise;   // в куске речи нет — это был шум
            /// <summary>
            /// p and ms only appear in the log when the turn is judged finished. speech is the
            /// seconds of speech found and is compared with BargeMinSpeech.
            /// </summary>
            public float p;
            public float speech;
            public int ms;
        }

        /// <summary>
        /// stopped tells StopOrQueue that the sent text ended the current work.
        /// </summary>
        [Serializable] class StopCheck
        {
            public bool stopped;
        }

        [Serializable] public class OfficeMember
        {
            public string name; public string state; public string task; public string id;
            public string model;
            public bool connected; public bool subscription;
            public bool working; public float usd; public string[] log;
        }
        [Serializable] public class OfficeCard { public string title; public bool failed; }
        [Serializable] public class OfficeMsg
        {
            public string at; public string who; public string kind; public string verdict;
            public string text;
            public int rnd;
        }

        [Serializable] public class OfficeView
        {
            public OfficeMember[] team; public OfficeCard[] cards; public OfficeMsg[] chat;
            public string plan_state;
            public bool planning; public string[] tasks;
            public string project; public string folder; public string goal;
            public string busy; public string last;
            public int answers; public int stage; public bool plan;
            public float usd;
        }

        [Serializable] public class CityView
        {
            public bool ok;
            public CityBuilding[] buildings;
        }
        [Serializable] public class CityBuilding
        {
            public string id; public string title; public string kind;
            public CityFloor[] floors;
            public string now; public float progress;
            public string[] log;
        }
        [Serializable] public class CityFloor { public string title; public CityRoom[] rooms; }
        [Serializable] public class CityRoom
        {
            public string id; public string title; public string item; public string state;
            public string at;
            public string[] skills;
            public int uses;
            public string about;
            public string[] tools;
        }

        [Serializable] public class OfficeOption { public string id; public string title; public string hint; }
        [Serializable] public class OfficeOptions
        {
            public bool ok;
            public OfficeOption[] models;
            public OfficeOption[] efforts;
        }
        [Serializable] public class OfficeSet
        {
            public bool ok; public string who; public string label; public string error;
        }

        [Serializable] public class PermitList { public string[] folders; }

        [Serializable] public class CheckoutInfo { public bool ok; public string url; public string reason; }
        [Serializable] public class SubInfo
        {
            public bool ok;
            public bool ready;
            public bool connected;
            public bool active;
            public bool offline;
            public string code;
            public string plan;
            public string status;
            public string reason;
            public string error;
            public long until;
            public int days_left;
        }

        /// <summary>
        /// Prices are strings in the catalogue. GetModelsDirect parses them with the invariant
        /// culture.
        /// </summary>
        [Serializable] class OrPricing { public string prompt; public string completion; }
        [Serializable] class OrModel { public string id; public string name; public OrPricing pricing; }
        [Serializable] class OrList { public OrModel[] data; }
    }
}
