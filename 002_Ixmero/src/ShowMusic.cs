using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Ixmero
{
    /// <summary>
    /// Фоновая музыка у танцев: таблица «имя анимации → музыка» из Resources/Audio/Show/.
    /// С файлом фоновой музыки, нужная кукле, она на это время ждёт его загрузку и потом играет.
    /// </summary>
    public sealed class ShowMusic : MonoBehaviour
    {
        /// <summary>
        /// Clip names are looked up under Resources, so every name passed to LoadDance and PlayGirl
        /// is relative to this folder.
        /// </summary>
        private const string Folder = "Audio/Show/";

        // Громкость: свою — громче, чем общие мелодии танцев; на голос уходит в «дно», голос всегда главный.
        private const float MusicVolume   = 0.66f;
        /// <summary>
        /// Level for dance music while the face is speaking. Update glides toward it, and the Play
        /// methods start at it so speech is never drowned on the first frame.
        /// </summary>
        private const float DuckVolume    = 0.14f;
        // Ровный задний фон под шоу: тихо и размеренно; если включается свой файл — он ещё заметнее прижимается.
        private const float BedVolume     = 0.55f;
        /// <summary>
        /// The bed has three levels. Under dance music it drops furthest (BedDuckMusic), which
        /// outranks the voice level in Update.
        /// </summary>
        private const float BedDuckVoice  = 0.34f;
        private const float BedDuckMusic  = 0.08f;

        private readonly Dictionary<string, AudioClip> _dance = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Per-cut-family counter that only grows; PlayGirl takes it modulo the number of cuts
        /// found.
        /// </summary>
        private readonly Dictionary<string, int>       _girlCutAt = new Dictionary<string, int>();

        private readonly Dictionary<string, AudioClip> _files = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Paths with a Load coroutine in flight. HashSet.Add refusing a duplicate is what keeps
        /// one path from being loaded twice at once.
        /// </summary>
        private readonly HashSet<string> _loading = new HashSet<string>();
        /// <summary>
        /// The last requested bed path. Load compares against it, so a file that arrives after
        /// another request is cached but not played.
        /// </summary>
        private string _bedWanted = "";
        /// <summary>
        /// Empty means the built-in DanceCombo clip.
        /// </summary>
        private string _danceWanted = "";
        private AudioSource _source;   // музыка танцев
        private AudioSource _bed;      // фон шоу — отдельный источник, чтобы не мешать
        private IxmeroFace _face;
        private string[] _bedList;     // папка фона: песни по кругу
        private string _bedDir;        // та папка, чьи песни в _bedList
        /// <summary>
        /// Index of the next folder song to load, always wrapped to the list length.
        /// </summary>
        private int _bedAt;
        /// <summary>
        /// True while BedNext runs, so Update starts only one loader even though the bed stays
        /// silent for several frames.
        /// </summary>
        private bool _bedBusy;

        public bool IsPlaying => _source != null && _source.isPlaying;
        /// <summary>
        /// Time after which the current number fades out; 0 means no number is pending.
        /// </summary>
        private float _numberUntil;

        public bool BedPlaying => _bed != null && _bed.isPlaying;

        private void Awake()
        {
            _face = GetComponent<IxmeroFace>();
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.loop = false;     // музыку делаем достаточно длинной — музыка «короче» даёт биту наезжать на слова

            _bed = gameObject.AddComponent<AudioSource>();
            _bed.playOnAwake = false;
            _bed.spatialBlend = 0f;
            _bed.loop = true;

            // Свой бит для «Dance» — только если он лежит в Resources.
            if (Resources.Load<AudioClip>(Folder + "Dance") != null) LoadDance("Dance");
            LoadDance("Dance2"); LoadDance("Dance3"); LoadDance("Dance4");
            LoadDance("DanceCombo");  // запасной эмоциональный бит для номера (если нет свежего Picture*Dance)
            // Фон — не отдельный ролик в Resources: шоу само подхватывает песни из папки фона и крутит по кругу.
            LoadDance("Bed");          // запасной фон шоу (если папку не указали)
        }

        /// <summary>Фоновая музыка шоу: заранее загруженный ролик по имени.</summary>
        public bool PlayBed(string name = "Bed")
        {
            AudioClip clip;
            if (_bed == null || !_dance.TryGetValue(name, out clip) || clip == null)
            {
                Debug.LogWarning($"[ShowMusic] фона «{name}» нет в Resources/Audio/Show/");
                return false;
            }
            // The same clip already playing is left alone rather than restarted from zero.
            if (_bed.isPlaying && _bed.clip == clip) return true;
            _bed.clip = clip; _bed.volume = 0f; _bed.Play();   // пошла тихо — громкость подтянется в Update
            Debug.Log($"[ShowMusic] фон «{name}» пошёл, {clip.length:0.0} с по кругу");
            return true;
        }

        /// <summary>Сервер прислал путь к файлу фона — шоу играет его по кругу вместо своего.</summary>
        public void UseBed(string what)
        {
            // Null and empty both mean "no bed" and stop it.
            _bedWanted = what ?? "";
            if (_bedWanted == "") { StopBed(); return; }
            // A folder wins over every other meaning of the string, including "builtin".
            if (Directory.Exists(_bedWanted))        // пришла папка — играем всё, что в ней, по кругу
            {
                UseBedFolder(_bedWanted);
                return;
            }
            // Clearing the list stops Update from pulling the next folder song over this single
            // file.
            _bedList = null;
            if (_bed != null) _bed.loop = true;      // фон одного файла — по кругу
            if (_bedWanted == "builtin") { PlayBed("Bed"); return; }
            AudioClip clip = FileClip(_bedWanted);
            // While the file is still loading the current bed keeps playing; Load calls back here
            // when it lands. A failed load is cached as null and not loading, so it stops the bed.
            if (clip == null) { if (!_loading.Contains(_bedWanted)) StopBed(); return; }
            if (_bed.isPlaying && _bed.clip == clip) return;
            _bed.clip = clip; _bed.volume = 0f; _bed.Play();
            Debug.Log($"[ShowMusic] фон — свой файл {Path.GetFileName(_bedWanted)}");
        }

        /// <summary>Фон из папки: песни идут по кругу, новую добавили — подхватится при перезаходе.</summary>
        private void UseBedFolder(string dir)
        {
            // While a list of this folder and a clip exist, the request keeps the running
            // rotation; another folder takes over when the current song ends.
            if (_bedList != null && _bedDir == dir && _bed != null && _bed.clip != null) return;   // уже играет эту папку — не перебиваем
            List<string> list = new List<string>();
            foreach (string pattern in new[] { "*.mp3", "*.wav", "*.ogg" })
                list.AddRange(Directory.GetFiles(dir, pattern));
            // The three pattern results are merged and sorted case-insensitively, so the play
            // order does not depend on the extension. For example: a.mp3, B.ogg, c.wav.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            if (list.Count == 0) { Debug.LogWarning($"[ShowMusic] в папке {dir} нет музыки — фона не будет"); StopBed(); return; }
            _bedList = list.ToArray();
            _bedDir = dir;
            _bedAt = 0;
            // With looping off, isPlaying turns false at the end of each song. That is the signal
            // Update uses to load the next one.
            _bed.loop = false;     // свой loop: один ролик на 15 минут — зацикленный звук вылетает
            Debug.Log($"[ShowMusic] фон — папка {Path.GetFileName(dir)}, " +
                      $"песен {_bedList.Length}, по кругу");
        }

        /// <summary>Следующая песня из папки: дочитали ролик — сразу вторую, по кругу.</summary>
        private IEnumerator BedNext()
        {
            _bedBusy = true;
            // Each file is tried at most once per call, so a folder of unreadable files ends the
            // loop with nothing playing; so does a bed stopped while a song was loading.
            for (int tries = 0; _bedList != null && tries < _bedList.Length; tries++)
            {
                string path = _bedList[_bedAt];
                // The index advances before the load, so an unreadable file is skipped on the next
                // pass too.
                _bedAt = (_bedAt + 1) % _bedList.Length;
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // Any extension other than .wav or .ogg is requested as MPEG.
                AudioType type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
                {
                    ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true;   // mp3 при корректировке не распаковываем
                    yield return req.SendWebRequest();
                    AudioClip clip = req.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(req) : null;
                    if (clip == null || clip.length <= 0f)
                    {
                        Debug.LogWarning($"[ShowMusic] не прочиталась {Path.GetFileName(path)}: {req.error}");
                        continue;
                    }
                    // The bed was stopped or destroyed during the download, so the fresh clip is
                    // dropped.
                    if (_bedList == null || _bed == null) { Destroy(clip); break; }
                    AudioClip previous = _bed.clip;
                    _bed.clip = clip; _bed.volume = 0f; _bed.loop = false;
                    _bed.Play();
                    // Only a folder song is freed: a single file's clip stays cached and a built-in one stays loaded.
                    if (previous != null && previous != clip && !_files.ContainsValue(previous) && !_dance.ContainsValue(previous)) Destroy(previous);   // уход волны — из памяти
                    Debug.Log($"[ShowMusic] фон: {Path.GetFileName(path)}, {clip.length:0.0} с");
                    break;
                }
            }
            _bedBusy = false;
        }

        /// <summary>Какую музыку взять для танца «DanceCombo» (свой маршрут VK: трек или файл, через сервер).</summary>
        public void UseDanceTrack(string what)
        {
            // "builtin" and null both fall back to the clip from Resources.
            _danceWanted = (what == "builtin") ? "" : (what ?? "");
            if (_danceWanted != "") FileClip(_danceWanted);   // заодно прогреем — чтобы заиграло точно к номеру
        }

        /// <summary>Свой файл музыки по полному пути — грузится в память один раз.</summary>
        private AudioClip FileClip(string path)
        {
            AudioClip clip;
            // A cached entry can be null after a failed load. It is returned as is and never
            // retried.
            if (_files.TryGetValue(path, out clip)) return clip;
            if (_loading.Add(path)) StartCoroutine(Load(path));
            return null;
        }

        /// <summary>Фон гаснет — следующие куклы бьют свой ролик, а не остаток этой песни.</summary>
        public void StopBed()
        {
            _bedList = null;
            if (_bed != null && _bed.isPlaying) { _bed.Stop(); Debug.Log($"[ShowMusic] фон снят"); }
        }

        private IEnumerator Load(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            AudioType type = ext == ".wav" ? AudioType.WAV : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true;   // mp3 при корректировке не распаковываем
                yield return req.SendWebRequest();
                AudioClip clip = req.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(req) : null;
                if (clip == null || clip.length <= 0f)
                    Debug.LogWarning($"[ShowMusic] не прочитался файл музыки {path}: {req.error}");
                // The result is cached even when it is null, so callers stop waiting on this path.
                _files[path] = clip;
                _loading.Remove(path);
                if (clip != null && path == _bedWanted) UseBed(path);   // прилетел фоновый файл — включаем сейчас
            }
        }

        private void LoadDance(string animationName)
        {
            AudioClip clip = Resources.Load<AudioClip>(Folder + animationName);
            if (clip != null) _dance[animationName] = clip;
            else Debug.LogWarning($"[ShowMusic] нет Resources/Audio/Show/{animationName}");
        }

        /// <summary>
        /// Включить музыку к анимации, которая только что пошла.
        ///  - Если клип равен длине анимации — музыка зазвучит в строку с танцем (звук вычисляется заранее, а не на слух).
        ///  - Если длина клипа СИЛЬНО отличается — опасливо об этом говорим, чтобы вычислить и записать в этот класс.
        /// </summary>
        public bool PlayDance(string animationName, float animationLength)
        {
            // маршрут VK (свой трек или наш файл) — для «DanceCombo», если файл уже загружен
            if (animationName == "DanceCombo" && _danceWanted != "" && _source != null)
            {
                // If the file is not loaded yet, the code falls through to the built-in DanceCombo
                // below.
                AudioClip sent = FileClip(_danceWanted);
                if (sent != null)
                {
                    _source.Stop();
                    _source.clip = sent;
                    _source.volume = (_face != null && _face.IsSpeaking) ? DuckVolume : MusicVolume;
                    _source.Play();
                    _numberUntil = Time.time + animationLength;   // по концу танца — музыка затухает (как у номера)
                    Debug.Log($"[ShowMusic] танец под свой файл {Path.GetFileName(_danceWanted)}");
                    return true;
                }
            }
            // обычная музыка танца — иначе звучит та, под которую кукла танцевала до прилёта файла
            _numberUntil = 0f;
            if (_source == null || string.IsNullOrWhiteSpace(animationName) || !_dance.TryGetValue(animationName, out AudioClip clip) || clip == null)
            { Debug.LogWarning($"[ShowMusic] для танца {animationName ?? "—"} музыка не назначена"); return false; }

            _source.Stop();
            _source.clip = clip;
            _source.volume = (_face != null && _face.IsSpeaking) ? DuckVolume : MusicVolume;
            _source.Play();

            // The tolerance is 0.12 s. For example, an 8.00 s dance with an 8.20 s clip warns,
            // while 8.10 s passes.
            float diff = Mathf.Abs(clip.length - animationLength);
            if (diff > 0.12f)
                Debug.LogWarning($"[ShowMusic] {animationName}: танец {animationLength:0.000} с, " + $"музыка {clip.length:0.000} с (разница {diff:0.000} с)");
            else
                Debug.Log($"[ShowMusic] {animationName}: музыка {clip.length:0.000} с синхронно с танцем");
            return true;
        }

        /// <summary>Девочкины номера: вместо кусков босса берём девочкины (…_1, …_2, по кругу).</summary>
        public bool PlayGirl(string clipName, float animationLength)
        {
            string baseName = clipName == "Dance" ? "DanceGraceful" : clipName == "Dance2" ? "HipHopArms" : clipName == "Dance3" ? "HipHop" : clipName == "Dance4" ? "HipHop5" : null;
            if (baseName == null) return false;
            var cuts = new List<AudioClip>();
            // Cuts must be numbered from _1 with no gaps. The first missing number ends the
            // search, and at most 9 are used.
            for (int k = 1; k <= 9; k++)
            {
                AudioClip c = Resources.Load<AudioClip>(Folder + baseName + "_" + k);
                if (c == null) break;
                cuts.Add(c);
            }
            if (cuts.Count == 0) return false;   // песни для девочек ещё не нарезаны — звучит дефолтная
            // A missing key leaves at as 0. With 3 cuts, successive calls play _1, _2, _3, _1.
            int at; _girlCutAt.TryGetValue(baseName, out at);
            _girlCutAt[baseName] = at + 1;
            PlayNumber(cuts[at % cuts.Count], animationLength);
            return true;
        }

        /// <summary>Номер с 3D-объектом: свой кусок ролика, а по завершении — голос оживает и музыка стихает.</summary>
        public void PlayNumber(AudioClip clip, float animationLength)
        {
            if (_source == null || clip == null) return;
            _source.Stop();
            _source.clip = clip;
            _source.volume = (_face != null && _face.IsSpeaking) ? DuckVolume : MusicVolume;
            _source.Play();
            _numberUntil = Time.time + animationLength;
            Debug.Log($"[ShowMusic] номер под кусок {clip.name}: " +
                      $"музыка {clip.length:0.00} с, танец {animationLength:0.00} с");
        }

        public AudioSource Source => _source;                 // чтобы охрана сразу вырубала и ролик, идущий сейчас
        public void StopAll()                                  // всё выключить: объект стал игрушкой настройщика
        {
            if (_source != null) _source.Stop();
            _numberUntil = 0f;
        }

        private void Update()
        {
            bool speaking = _face != null && _face.IsSpeaking;
            // Rates are volume units per second. At 4.5 the fall from 0.66 to 0.14 takes about
            // 0.12 s; at 2.2 the climb back takes about 0.24 s.
            float fade = speaking ? 4.5f : 2.2f;   // на голос — быстро «в дно», на паузе музыка неторопливо выходит

            // After the number ends the fade runs at 1 unit per second, so 0.66 reaches silence in
            // about 0.66 s.
            if (_numberUntil > 0f && _source != null && _source.isPlaying && Time.time > _numberUntil)
            {
                // Номер дотанцевал — голос уже привычно гремит, а 3D-музыка медленно приспускает громкость.
                _source.volume = Mathf.MoveTowards(_source.volume, 0f, Time.unscaledDeltaTime);
                if (_source.volume <= 0.001f) { _source.Stop(); _numberUntil = 0f; }
            }
            else if (_source != null && _source.isPlaying)
            {
                // Unscaled time keeps ducking working while timeScale is 0.
                _source.volume = Mathf.MoveTowards(_source.volume, speaking ? DuckVolume : MusicVolume, fade * Time.unscaledDeltaTime);
            }

            // Песня из папки фона кончилась — сразу следующая; пока её читают, фон молчит.
            if (_bedList != null && !_bedBusy && _bed != null && !_bed.isPlaying) StartCoroutine(BedNext());

            if (_bed == null || !_bed.isPlaying) return;
            // Фон: без музыки — ровно; вместе с танцем — приглохает; на голос — уходит в «дно»; плюс плавный въезд/выезд.
            float duck = (_source != null && _source.isPlaying) ? BedDuckMusic : (speaking ? BedDuckVoice : BedVolume);
            _bed.volume = Mathf.MoveTowards(_bed.volume, duck, fade * Time.unscaledDeltaTime);
        }
    }
}
