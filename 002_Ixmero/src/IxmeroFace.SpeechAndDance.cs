/*
 * Drives the avatar's mouth, expressions, voice playback and body dances. BuildPoses turns the
 * static pose tables into index and weight arrays over one shared list of morph keys, and AimPose
 * adds those weights into the _mouthT targets. Speak starts a clip and builds a lip track, and
 * MouthNow reads the current pose and loudness from that track or from the output level. SetAction
 * routes action names to Groove, StopGroove or StartDance, and StartDance picks between a
 * foreign-skeleton gesture, a plain looped dance, the combo coroutine or a break clip. The
 * _danceUntil and _bodyUntil timestamps only move forward through Mathf.Max, and StopGroove and
 * Hush pull them back to now.
 */
using UnityEngine;

namespace Ixmero
{
    public partial class IxmeroFace : MonoBehaviour
    {
        private static string[] OneKey(string n) => new[] { n };

        /// <summary>
        /// Each part's candidate morph names are tried in order, with every SideSuffix appended,
        /// and every suffixed key found in _byName is added with the part's weight. If two suffixed
        /// variants of the first candidate exist, both are added with the same weight w. Keys are
        /// deduplicated across all poses, so _poseIdx[p] holds indices into one shared _mouthKeys
        /// array, and _poseW[p] runs parallel to it.
        /// </summary>
        private void BuildPoses()
        {
            var keys = new System.Collections.Generic.List<string>();
            // Linear search: returns the key's existing position, or appends the key and returns
            // the new last index.
            int Index(string t) { int i = keys.IndexOf(t); if (i < 0) { keys.Add(t); i = keys.Count - 1; } return i; }
            var missing = new System.Collections.Generic.List<string>();
            _poseIdx = new int[Poses.Length][];
            _poseW = new float[Poses.Length][];
            for (int p = 0; p < Poses.Length; p++)
            {
                var ids = new System.Collections.Generic.List<int>();
                var ws = new System.Collections.Generic.List<float>();
                foreach (var (part, w) in Poses[p].parts)
                {
                    int before = ids.Count;
                    foreach (var t in MorphNames(part))
                    {
                        foreach (var suf in SideSuffix)
                        {
                            var key = t + suf;
                            if (_byName.ContainsKey(key)) { ids.Add(Index(key)); ws.Add(w); }
                        }
                        // Stops at the first candidate name that produced any key, so later
                        // fallback names are used only when earlier ones are absent from the
                        // model.
                        if (ids.Count > before) break;
                    }
                    // A part is reported only when none of its candidates matched, and Contains
                    // keeps each part name in the list once across all poses.
                    if (ids.Count == before && !missing.Contains(part)) missing.Add(part);
                }
                _poseIdx[p] = ids.ToArray();
                _poseW[p] = ws.ToArray();
            }
            // The key set is final here, so the per-key weight, target and release arrays are
            // sized to it and start at zero.
            _mouthKeys = keys.ToArray();
            _mouthW = new float[_mouthKeys.Length];
            _mouthT = new float[_mouthKeys.Length];
            _mouthRelease = new float[_mouthKeys.Length];
            // Each key's release speed becomes the largest speed among the poses that use it.
            for (int p = 0; p < Poses.Length; p++)
                foreach (int k in _poseIdx[p])
                    if (Poses[p].speed > _mouthRelease[k]) _mouthRelease[k] = Poses[p].speed;
            if (missing.Count > 0)
                Debug.LogWarning("[IxmeroFace] в позах рта нет этих морфов — звуки будут беднее: " + string.Join(", ", missing));
        }
        /// <summary>Открытие челюсти для формы рта.</summary>
        public static float PoseJaw(int i) => Poses[i].jaw;
        /// <summary>Таблица формы: имена морфов и вес.</summary>
        public static (string part, float weight)[] PoseParts(int i) => Poses[i].parts;

        /// <summary>Поза смыкания губ всегда в полную силу, остальные — по amp.</summary>
        private static float Amp(int pose, float amp)
            => pose == ClosurePose ? 1f : amp;
        private void AimPose(int pose, float amp)
        {
            // No-op for non-positive amp, before BuildPoses has run, or for an out-of-range pose.
            if (amp <= 0f || _poseIdx == null || pose < 0 || pose >= _poseIdx.Length) return;
            var ids = _poseIdx[pose]; var ws = _poseW[pose];
            // Only adds to the targets and never clears them here, so several calls in one frame
            // sum their contributions.
            for (int i = 0; i < ids.Length; i++) _mouthT[ids[i]] += ws[i] * amp;
        }

        /// <summary>Показать выражение по имени из таблицы и держать его ~2 c (мгновенные — своё время).</summary>
        public void Emote(string name)
        {
            // Recorded before the lookup, so these change even when the name is not in Exprs.
            EmoteName = name;
            EmoteAt = Time.time;
            for (int i = 0; i < Exprs.Length; i++)
                if (Exprs[i].name == name)
                {
                    _exprIdx = i; _exprTimer = 0f; _exprPause = false;
                    _emoteMomentary = false; _momentaryHold = 0f;
                    // A name listed in MomentaryExprs uses that entry's hold time; if the name
                    // appears twice, the last entry wins.
                    foreach (var (n, h) in MomentaryExprs) if (n == name) { _emoteMomentary = true; _momentaryHold = h; }
                    // Momentary expressions count down their own hold, and all others use
                    // EmoteTail. Automatic emotes are switched off in both cases.
                    _emoteLeft = _emoteMomentary ? _momentaryHold : EmoteTail;
                    _exprHeld = 0f; autoEmote = false; return;
                }
            Debug.LogWarning("[IxmeroFace] нет такого выражения: " + name);
        }

        /// <summary>
        /// Включить голос ответа и губы. <paramref name="text"/> и <paramref name="mouth"/> дают дорожку рта;
        /// без неё губы идут по спектру звука.
        /// </summary>
        public void Speak(AudioClip clip, string text = null, string mouth = null)
        {
            // Does nothing without a clip or an AudioSource, so any current speech keeps playing.
            if (clip == null || _voice == null) return;
            _voice.Stop();
            _voicePaused = false;
            // Build may return null, and then MouthNow falls back to the output level. The warning
            // fires only when text was supplied.
            _track = LipSync.Build(clip, text, mouth);
            if (_track == null && !string.IsNullOrWhiteSpace(text))
                Debug.LogWarning("[IxmeroFace] дорожку рта построить не вышло — иду по спектру");
            _voice.clip = clip;
            _voice.Play();
            autoEmote = false;
        }

        /// <summary>
        /// A paused voice still counts as speaking, so BodyBusy and SpeechProgress01 stay active
        /// during a pause.
        /// </summary>
        public bool IsSpeaking => _voice != null && (_voice.isPlaying || _voicePaused);

        /// <summary>Пауза голоса: <see cref="MouthNow"/> видит паузу, губы встают.</summary>
        public void PauseVoice()
        {
            // Pauses only a voice that is playing, so ResumeVoice later resumes only what
            // PauseVoice stopped.
            if (_voice == null || !_voice.isPlaying) return;
            _voice.Pause();
            _voicePaused = true;
        }
        public void ResumeVoice()
        {
            if (!_voicePaused) return;
            _voicePaused = false;
            _voice.UnPause();
        }

        /// <summary>Уровень (RMS) собственного голоса из аудиовыхода.</summary>
        private float OwnLevel()
        {
            // RMS over one _out-sized window of channel 0. For example, a buffer holding a
            // constant 0.5 gives 0.5.
            if (_voice == null || !_voice.isPlaying) return 0f;
            _voice.GetOutputData(_out, 0);
            float s = 0f;
            for (int i = 0; i < _out.Length; i++) s += _out[i] * _out[i];
            return Mathf.Sqrt(s / _out.Length);
        }

        /// <summary>
        /// Returns false whenever the source is not playing, which includes a pause, so the lips
        /// settle.
        /// </summary>
        public bool MouthNow(out int pose, out float loud)
        {
            pose = 0; loud = 0f;
            if (_voice == null || !_voice.isPlaying) return false;
            if (_track != null)
            {
                // The track is indexed by playback time, and pose and loudness are read at the
                // same index.
                int i = _track.At(_voice.time);
                pose = _track.pose[i]; loud = _track.loud[i];
                return true;
            }
            pose = 1;                                  // без дорожки: громкость по спектру
            // Scaled level, for example RMS 0.05 with lipGain 1 gives 0.3, while RMS 0.2 gives
            // 1.2, which is clamped to 1.
            loud = Mathf.Clamp01(OwnLevel() * 6f * lipGain);
            return true;
        }

        public string EmoteName { get; private set; }
        public float EmoteAt { get; private set; }
        public float VoiceLevel { get; private set; }                                 // 0..1

        /// <summary>Мозг думает — ждём ответа бэкенда.</summary>
        public bool Thinking { get; set; }

        /// <summary>Тело занято: речь, раздумье, речь пользователя или незавершённое действие.</summary>
        public bool BodyBusy => IsSpeaking || Thinking || (_net != null && _net.UserTalking)
                                || (ActionPhase != "completed"
                                    && (ActionState == "presenting" || ActionState == "thinking" || ActionState == "searching"
                                        || ActionState == "reading" || ActionState == "writing" || ActionState == "executing"
                                        || ActionState == "waiting_confirmation"));
        public float ActionProgress01 { get; private set; }
        /// <summary>
        /// Blank names are ignored. Names are trimmed and lower-cased before any comparison, so
        /// "Groove " and "groove" behave alike.
        /// </summary>
        public void SetAction(string name, string phase = "completed", string label = "", float progress = 0f)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim().ToLowerInvariant();
            // просьба танцевать: groove — танец по просьбе, groove_stop — остановить
            if (name == "groove") { Groove(label); return; }
            if (name == "groove_stop") { StopGroove(); return; }
            // Any dance-prefixed action leaves request mode: looping, plain playback and the tour
            // are all turned off.
            if (name.StartsWith("dance"))
            {
                DanceLoop = false;
                DancePlain = false;
                _tour = false;
            }
            // Computed before ActionState is overwritten. Repeating the same dance updates only
            // phase, label and progress, without restarting the dance.
            bool chosen = name.StartsWith("dance") && ActionState != name;
            ActionState = name;
            ActionPhase = string.IsNullOrWhiteSpace(phase) ? "completed" : phase;
            ActionLabel = label ?? "";
            ActionProgress01 = Mathf.Clamp01(progress);
            if (chosen)
            {
                if (_danceRoutine != null) { StopCoroutine(_danceRoutine); _danceRoutine = null; }
                // dance_combo на своём аватаре — свои танцы по кругу
                string take = (Foreign || name != "dance_combo") ? name : NextOwnDance();
                if (take == null) return;
                // While speech is playing, the dance is stored in _dancePending instead of
                // starting now.
                if (IsSpeaking) { _dancePending = take; return; }
                StartDance(take);
            }
        }

        /// <summary>
        /// Static, so the flags are shared by every instance. DancePlain sends StartDance to
        /// PlainDance, and DanceLoop lengthens holds and hides IsShowNumberPlaying.
        /// </summary>
        public static bool DancePlain { get; private set; }
        public static bool DanceLoop { get; private set; }
        /// <summary>Танец по просьбе: по стилю из танцев аватара, "all" — все по очереди. <see cref="StopGroove"/> — стоп.</summary>
        private void Groove(string style)
        {
            var dances = AvatarDances;
            // A built-in list is the fallback only for the own, non-female avatar when it has no
            // dances.
            if (dances.Length == 0 && !Foreign && !FemaleAvatar)
                dances = new[] { "bboy1", "bboy2", "bboy3", "gangnam" };
            var pool = new System.Collections.Generic.List<string>();
            // dance_combo is left out unless it is the only dance.
            foreach (var d in dances) if (d != "dance_combo") pool.Add(d);
            if (pool.Count == 0) pool.AddRange(dances);
            if (pool.Count == 0) { Debug.Log("[Ixmero] танцевать просят, а танцев у этого аватара нет"); return; }
            // "all" starts a tour and clears the style, so there are no matches and the whole pool
            // is used.
            _tour = style == "all";
            if (_tour) style = "";
            _tourPool = pool;
            // выбор по сути просьбы: по русскому и латинскому имени танца
            string want = Squeeze(style);
            var match = new System.Collections.Generic.List<string>();
            if (want.Length > 0)
                foreach (var d in pool)
                {
                    string ru = Squeeze(DanceName(d)), en = Squeeze(Loc.Latin(DanceName(d)));
                    // Matches by substring in either direction on squeezed names: display name,
                    // Latin form, and stem. For example, "Bboy" matches the stems bboy1 to bboy3.
                    if (ru.Contains(want) || want.Contains(ru) || en.Contains(want) || want.Contains(en)
                        || Squeeze(d).Contains(want)) match.Add(d);
                }
            var from = match.Count > 0 ? match : pool;
            // With matches bboy1 to bboy3 and bboy1 as the current stem, bboy2 is chosen.
            string pick = NextAfter(pool, from, _grooveStem);
            Debug.Log("[Ixmero] танец по просьбе «" + style + "» → " + pick);
            // DanceLoop ставится до StartDance
            DancePlain = true; DanceLoop = true;
            // StopGroove resets the state to idle only if it still holds this value.
            ActionState = "dance_plain";
            if (_danceRoutine != null) { StopCoroutine(_danceRoutine); _danceRoutine = null; }
            if (IsSpeaking) { _dancePending = pick; return; }   // говорим — танец после речи
            StartDance(pick);
        }
        /// <summary>Какие танцы у аватара — для контекста мозга.</summary>
        public string DanceContext()
        {
            // Dances are deduplicated by display name. The current dance is appended only while
            // looping with a known stem.
            var dances = AvatarDances;
            if (dances.Length == 0) return "";
            var names = new System.Collections.Generic.List<string>();
            foreach (var d in dances)
                if (d != "dance_combo" || dances.Length == 1)
                {
                    string n = DanceName(d);
                    if (!names.Contains(n)) names.Add(n);
                }
            string now = DanceLoop && _grooveStem != null ? "\nсейчас танцуешь: " + DanceName(_grooveStem) + (_tour ? " (все по очереди)" : "") : "";
            return "\nтвои танцы: " + string.Join(", ", names) + now;
        }
        /// <summary>Следующий из pool после cur — тот, что есть в from (круг по очереди).</summary>
        private static string NextAfter(System.Collections.Generic.List<string> pool, System.Collections.Generic.List<string> from, string cur)
        {
            // A null or unknown cur gives -1, so the walk starts at pool[0]. Going k = 1..Count
            // ends on cur itself.
            int i = cur != null ? pool.IndexOf(cur) : -1;
            for (int k = 1; k <= pool.Count; k++)
            {
                string c = pool[(i + k + pool.Count) % pool.Count];
                if (!from.Contains(c)) continue;
                // With pool [a,b,c], from [a,c] and cur a, the walk skips b and returns c. With
                // from [a], it ends back on a and returns it.
                if (c == cur && from.Count > 1) continue;    // тот же — дальше, если есть другие
                return c;
            }
            // Reached only if no member of from is in pool.
            return from[0];
        }
        /// <summary>Нормализация для сравнения: регистр, дефисы, пробелы, ё/е.</summary>
        private static string Squeeze(string s) => (s ?? "").ToLowerInvariant()
            .Replace("-", "").Replace(" ", "").Replace("ё", "е");
        private void PlainDance(string stem)
        {
            string br = BreakName(stem);
            var clip = br != null ? Resources.Load<AnimationClip>("Anim/Break/" + br) : null;
            _grooveStem = stem;
            // With no break clip, the gesture path is treated as looping.
            bool loop = clip == null || clip.isLooping;
            // зацикленный клип держим долго, в туре — по длине клипа
            float hold = DanceLoop && !_tour && loop ? LoopHold : 0f;
            float len = clip != null ? BodyShow(clip, Mathf.Max(hold, clip.length)) : BodyGesture(stem, hold, music: false);
            if (len > 0f) _danceUntil = Mathf.Max(_danceUntil, Time.time + len);
            else Debug.LogWarning("[Ixmero] танец " + stem + " не запустился");
            // тур: следующий танец к концу этого
            if (_tour) _tourNext = Time.time + (len > 0f ? Mathf.Max(1f, len - 0.4f) : TourStepForeign);
        }
        private void StopGroove()
        {
            Debug.Log("[Ixmero] танец по просьбе остановлен");
            DanceLoop = false;
            // Clearing _dancePending keeps a deferred dance from starting after speech.
            _tour = false; _grooveStem = null; _dancePending = null;
            // Both timers are set to now, which ends the current dance and body windows.
            _danceUntil = _bodyUntil = Time.time;
            _body?.EndGesture();
            if (ActionState == "dance_plain") ActionState = "idle";
        }
        /// <summary>Следующий из полного списка: при каждой просьбе — другой, по кругу.</summary>
        private string NextOwnDance()
        {
            var dances = DancesOn;
            if (dances.Length == 0) return null;
            // _ownTurn advances on each call. With three dances, successive picks are indices 0,
            // 1, 2, 0.
            return dances[_ownTurn++ % dances.Length];
        }

        private bool PlayBreak(string stem)
        {
            string br = BreakName(stem);
            // Returns false only when the stem has no break name. A missing clip still returns
            // true, so StartDance does not fall back to a gesture.
            if (br == null) return false;                              // попросили не брейк — дальше
            var clip = Resources.Load<AnimationClip>("Anim/Break/" + br);
            float len = clip != null ? BodyShow(clip, clip.length) : 0f;
            if (len <= 0f) { Debug.LogWarning("[Ixmero] брейк " + br + " не запустился — нет Resources/Anim/Break/" + br); return true; }
            _danceUntil = Mathf.Max(_danceUntil, Time.time + len);
            // музыка номера, если есть
            var m = Resources.Load<AudioClip>("Audio/Break/" + br);
            if (m != null) _showMusic?.PlayNumber(m, len);
            // сцена под номер
            BreakStage.Ensure(this).Play(BodyModel, m != null ? _showMusic?.Source : null, len + 0.5f, lasers: true);
            DanceLightOn();
            return true;
        }
        public GameObject BodyModel => _model;
        /// <summary>Цвет проволочного вида.</summary>
        public Color WireColor => wireColor;

        public float SweepAt { get; set; }
        public float SweepGlow { get; set; }
        public void FreezePose() => _body?.Freeze();
        /// <summary>
        /// Clears DancePlain, so a direct call takes the combo, break or gesture path rather than
        /// PlainDance.
        /// </summary>
        public void PlayDance(string name) { DancePlain = false; StartDance(name); }

        private void StartDance(string name)
        {
            ShowPicture.Instance?.Hide();              // танец — картинку убрать
            // For a foreign skeleton, BodyGesture only records the request and returns 0, so the
            // tour step uses the fixed TourStepForeign.
            if (Foreign)                               // чужой скелет: танец через свой аниматор
            {
                BodyGesture(name);
                if (DancePlain) { _grooveStem = name; if (_tour) _tourNext = Time.time + TourStepForeign; }
                return;
            }
            if (DancePlain) { PlainDance(name); return; }
            if (name == "dance_combo") { _danceRoutine = StartCoroutine(DanceCombo()); return; }
            // Tries a break first and then a named gesture; the warning fires only when both fail.
            if (!PlayBreak(name) && BodyGesture(name) <= 0f)
                Debug.LogWarning("[Ixmero] мозг просит " + name + ", а такого танца в Resources/Anim нет");
        }

        private bool ActionUsesBody()
        {
            // Never true in the Show stage or once the phase is completed. Unlike BodyBusy, it
            // counts success, error, celebrate and every dance, but not presenting or thinking.
            if (stage == Stage.Show) return false;
            if (ActionPhase == "completed") return false;
            return ActionState == "searching" || ActionState == "reading" || ActionState == "writing"
                || ActionState == "executing" || ActionState == "waiting_confirmation"
                || ActionState == "success" || ActionState == "error" || ActionState == "celebrate" || ActionState.StartsWith("dance");
        }
        /// <summary>Замолчать: голос, номер, музыка и сцена останавливаются.</summary>
        public void Hush()
        {
            // The lip track is dropped together with the voice.
            if (_voice != null && (_voice.isPlaying || _voicePaused)) { _voice.Stop(); _voicePaused = false; _track = null; }
            if (_danceRoutine != null) { StopCoroutine(_danceRoutine); _danceRoutine = null; }
            // While DanceLoop is set, the pending dance and timers are kept, so a requested
            // looping dance keeps its schedule; lights, music and stages stop regardless.
            if (!DanceLoop) { _dancePending = null; _danceUntil = _bodyUntil = Time.time; }
            DanceLightOff();
            _showMusic?.StopAll();
            GetComponent<DanceStage>()?.Stop();
            GetComponent<BreakStage>()?.Stop();
        }
        /// <summary>
        /// Always false while a requested dance loops. Otherwise it is true for a pending dance, an
        /// unfinished dance window, or playing show music.
        /// </summary>
        public bool IsShowNumberPlaying => !DanceLoop
            && (_dancePending != null || Time.time < _danceUntil
            || _showMusic != null && _showMusic.IsPlaying);
        /// <summary>Жест тела по имени ("dance", "wave"…); танцы — с музыкой и светом. Возвращает длину.</summary>
        public float BodyGesture(string name, float hold = 0f, bool music = true)
        {
            // Foreign avatars only record the wish and its time; the return of 0 means no length
            // is known.
            if (Foreign) { BodyWant = name; BodyWantAt = Time.time; return 0f; }
            float len = _body != null ? _body.Gesture(name, hold) : 0f;
            if (len > 0f)
            {
                // Body time runs 0.8 s past the gesture. Dance-prefixed names also extend the
                // dance window, choose girl or regular music by the body set, and turn on the
                // lights.
                _bodyUntil = Mathf.Max(_bodyUntil, Time.time + len + 0.8f);
                if (!string.IsNullOrWhiteSpace(name) && name.StartsWith("dance"))
                {
                    _danceUntil = Mathf.Max(_danceUntil, Time.time + len);
                    if (music && _body.Set == "girl") _showMusic?.PlayGirl(_body.Playing, len);
                    else if (music) _showMusic?.PlayDance(_body.Playing, len);
                    DanceLightOn();                               // освещение по номеру
                }
            }
            return len;
        }

        /// <summary>dance_combo: три танца подряд под одну музыку и сцену.</summary>
        private System.Collections.IEnumerator DanceCombo()
        {
            // All three lengths must be positive, or the coroutine ends at once and releases its
            // handle.
            float d0 = _body != null ? _body.DanceLength("dance") : 0f;
            float d1 = _body != null ? _body.DanceLength("dance2") : 0f;
            float d2 = _body != null ? _body.DanceLength("dance3") : 0f;
            if (d0 <= 0f || d1 <= 0f || d2 <= 0f) { Debug.LogWarning("[Ixmero] для dance_combo нужны все три танца"); _danceRoutine = null; yield break; }
            // Music and stage get the plain sum. With lengths 10, 12 and 8, total is 30, dance3
            // starts at 9.65 + 11.65 = 21.3 s, and it ends at 29.3 s.
            float total = d0 + d1 + d2;
            _danceUntil = Mathf.Max(_danceUntil, Time.time + total);
            _showMusic?.PlayDance("DanceCombo", total);
            // сцена только на время номера
            DanceStage.Ensure(this)?.Play(total);
            BodyGesture("dance", 0f, music: false);
            // Each next dance starts 0.35 s before the previous one ends.
            yield return new WaitForSeconds(d0 - 0.35f);
            BodyGesture("dance2", 0f, music: false);
            yield return new WaitForSeconds(d1 - 0.35f);
            BodyGesture("dance3", 0f, music: false);
            _danceRoutine = null;
        }

        /// <summary>Тело: играть готовый клип. Возвращает длину.</summary>
        public float BodyShow(AnimationClip clip, float hold = 0f)
        {
            float len = _body != null ? _body.Show(clip, hold) : 0f;
            // Uses the same 0.8 s body margin as BodyGesture.
            if (len > 0f) _bodyUntil = Mathf.Max(_bodyUntil, Time.time + len + 0.8f);
            return len;
        }
        /// <summary>Все готовые клипы из Resources/Anim, по имени.</summary>
        public static AnimationClip[] AllClips()
        {
            var clips = Resources.LoadAll<AnimationClip>("Anim");
            // Ordinal comparison keeps the order independent of the current culture.
            System.Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name));
            return clips;
        }
        /// <summary>
        /// Reads false without a body, and a set is ignored then.
        /// </summary>
        public bool FullBody { get => _body != null && _body.FullBodyAlways; set { if (_body != null) _body.FullBodyAlways = value; } }
        public bool PictureUp { get; set; }

        /// <summary>Камера качается вокруг аватара: seconds — длительность, degrees — размах.</summary>
        public void Orbit(float seconds, float degrees = 26f)
        { _orbitLen = _orbitLeft = Mathf.Max(0.2f, seconds); _orbitAmp = degrees; }

        /// <summary>
        /// Each call uses up deltaTime, so it belongs once per frame. For example, with 4 s and 26
        /// degrees, yaw is 26 at 1 s, 0 at 2 s and -26 at 3 s.
        /// </summary>
        private float OrbitYaw()
        {
            if (_orbitLeft <= 0f) return 0f;
            _orbitLeft -= Time.deltaTime;
            float t = 1f - Mathf.Clamp01(_orbitLeft / _orbitLen);
            return Mathf.Sin(t * Mathf.PI * 2f) * _orbitAmp;
        }

        /// <summary>Доля проигрывания речи 0..1.</summary>
        public float SpeechProgress01
        {
            get
            {
                // During a pause the time stands still, so progress holds. The 0.01 floor guards a
                // zero-length clip.
                if (_voice == null || _voice.clip == null || !IsSpeaking) return 0f;
                return Mathf.Clamp01(_voice.time / Mathf.Max(0.01f, _voice.clip.length));
            }
        }

        /// <summary>Состояние экрана, ставит ChatUI.</summary>
        public void SetStage(Stage s) => stage = s;
        public bool CardsUp { get; set; }
        public bool DockTop => stage == Stage.Chat || CardsUp;
        public bool InTextMode => stage == Stage.Typing || stage == Stage.Chat;
    }
}
