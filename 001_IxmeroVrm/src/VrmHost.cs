/*
 * Loads a VRM model chosen through IxmeroFace.VrmFile, downloads it into
 * persistentDataPath/avatars when it is not yet on disk, and drives it with animation clips from
 * Resources. Update is the hub: it starts Switch when the wanted file changes, ramps a two-input
 * mixer cross-fade, starts a dance coroutine when a new body request appears, and each frame
 * updates face shapes, camera framing and the stage. Body must build the playable graph before
 * Cross can play anything. Life loops walks and stands, Number interrupts it for a dance and
 * restarts it afterwards, and Clear tears all of this down before every model change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixmero;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Networking;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace Ixmero.Vrm
{
    /// <summary>
    /// Чужой аватар: VRM-модель, которую ведут те же движения из Resources, что и саму Мию.
    /// Здесь — загрузка модели, тело, рот, глаза, эмоции, кадр камеры и сцена вокруг.
    /// </summary>
    public class VrmHost : MonoBehaviour
    {
        /// <summary>
        /// Base address that Fetch joins with the chosen file name.
        /// </summary>
        const string Cdn = "https://download.avatar-cdn.example/avatars/";

        /// <summary>
        /// Runs once after the first scene loads and creates a host object that survives scene
        /// changes, so no scene needs to hold this component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var go = new GameObject("IxmeroVrm");
            DontDestroyOnLoad(go);
            go.AddComponent<VrmHost>();
        }

        IxmeroFace _face;
        VrmAvatar _vrm;
        /// <summary>
        /// File name of the model last loaded or attempted, compared with VrmFile each frame; an
        /// empty string means no model.
        /// </summary>
        string _have = "";
        /// <summary>
        /// True while Switch runs, so a changed choice waits until the current switch ends.
        /// </summary>
        bool _busy;
        Camera _cam;

        const string Dir = "AnimH/";
        const float WalkHold = 16f;
        /// <summary>
        /// Cross-fade length in seconds; Hold also subtracts it from clip lengths, so the next clip
        /// starts fading in before the current one ends.
        /// </summary>
        const float Fade = 0.35f;

        // тело: кросс-фейд двух прокладок, чтобы не щёлкало
        PlayableGraph _graph;
        Animator _animator;
        AnimationPlayableOutput _out;
        AnimationMixerPlayable _mix;
        /// <summary>
        /// The two mixer inputs: _cur is the one fading in, and _slotLen keeps each clip length for
        /// the looping done in Update.
        /// </summary>
        readonly AnimationClipPlayable[] _slot = new AnimationClipPlayable[2];
        readonly float[] _slotLen = new float[2];
        int _cur;
        float _fade;
        /// <summary>
        /// Sideways local x offset that Place applies to the model.
        /// </summary>
        float _side;

        // момент последнего танца, который обслужили
        float _danceSeen = -99f;
        /// <summary>
        /// Round-robin position in DancesOn, kept from one dance to the next.
        /// </summary>
        int _atDance;
        /// <summary>
        /// _show is the running dance coroutine and _life the walk/stand loop; Number stops _life
        /// and Live starts it again.
        /// </summary>
        Coroutine _show;
        Coroutine _life;

        // какое движение держит коробка сейчас
        string _now = "";

        const string Music = "Audio/Show/";
        /// <summary>
        /// Per-dance music clips, cached after the first lookup, and a count of how often each
        /// dance's music was picked.
        /// </summary>
        readonly Dictionary<string, AudioClip[]> _cuts = new();
        readonly Dictionary<string, int> _cutAt = new();

        void Update()
        {
            // The face component is searched for each frame until it is found, and nothing else
            // runs before that.
            if (_face == null)
            {
                _face = FindFirstObjectByType<IxmeroFace>();
                if (_face == null) return;
            }

            string want = _face.VrmFile ?? "";
            // A changed choice starts a switch only when none is running; while busy, the check
            // repeats next frame.
            if (!_busy && want != _have) StartCoroutine(Switch(want));

            if (_graph.IsValid() && _mix.IsValid())
            {
                // _fade reaches 1 in Fade seconds, a step of about 0.048 per frame at 60 fps, so
                // about 21 frames. The incoming input gets _fade and the outgoing one the rest, so
                // the two weights always sum to 1.
                _fade = Mathf.MoveTowards(_fade, 1f, Time.deltaTime / Fade);
                _mix.SetInputWeight(_cur, _fade);
                _mix.SetInputWeight(1 - _cur, 1f - _fade);

                // конечные клипы, дошедшие до последнего кадра, крутим сами — с начала
                for (int k = 0; k < 2; k++)
                {
                    // Cross sets an infinite duration on each clip, so looping happens here. With
                    // a 2.0 s clip at time 2.03, the time is set back to 0.03. Clips shorter than
                    // 0.01 s are left alone.
                    if (!_slot[k].IsValid() || _slotLen[k] < 0.01f) continue;
                    double at = _slot[k].GetTime();
                    if (at >= _slotLen[k]) _slot[k].SetTime(at % _slotLen[k]);
                }
            }

            // танец «номером» — только пока на сцене живой VRM
            if (_vrm != null && _vrm.Ready && IxmeroFace.BodyWantAt > _danceSeen)
            {
                // _danceSeen only advances while a model is ready. A request stamped while no
                // model was ready is still served once one is, as long as no newer stamp was seen.
                _danceSeen = IxmeroFace.BodyWantAt;
                AnimationClip body = NextDance(IxmeroFace.BodyWant, out string stem);
                if (body != null)
                {
                    // A running dance is cut off and its lights turned off before the new one
                    // starts; Number itself stops the walk/stand loop.
                    if (_show != null) { StopCoroutine(_show); Ball(false); }
                    _show = StartCoroutine(Number(body, stem));
                }
            }

            // Face shapes need a ready model, camera easing runs as soon as a model object exists,
            // and World decides by itself whether to show the stage.
            if (_vrm != null && _vrm.Ready) Drive(Time.deltaTime);
            if (_vrm != null) FollowPicture(Time.deltaTime);
            World();
        }

        // ---------------- танцы ----------------

        AnimationClip NextDance(string name, out string stem)
        {
            // A name listed in AvatarDances is loaded directly, and a missing clip then gives
            // null, so no dance starts. Other names count only when they start with "dance", case
            // ignored, and take the next DancesOn entry in turn, skipping entries with no clip.
            // Example: with list {A, B, C}, _atDance 2 and C missing, C is skipped, A is returned
            // and _atDance ends at 1.
            stem = "";
            if (!string.IsNullOrEmpty(name) && Array.IndexOf(_face.AvatarDances, name) >= 0)
            {
                stem = name;
                return Resources.Load<AnimationClip>(Dir + stem);
            }

            if (string.IsNullOrEmpty(name) || !name.StartsWith("dance", StringComparison.OrdinalIgnoreCase)) return null;

            string[] list = _face.DancesOn;
            if (list.Length == 0) return null;
            // The list can change between calls, so a saved position outside it is reset to the
            // start.
            if (_atDance >= list.Length) _atDance = 0;

            for (int i = 0; i < list.Length; i++)
            {
                stem = list[_atDance];
                _atDance = (_atDance + 1) % list.Length;
                var clip = Resources.Load<AnimationClip>(Dir + stem);
                if (clip != null) return clip;
            }

            Debug.LogWarning("[VRM] ни одного танца из списка аватара нет в Resources/AnimH/");
            return null;
        }

        IEnumerator Number(AnimationClip clip, string name)
        {
            // The idle loop is stopped so it cannot cross-fade over the dance; Live at the end
            // restarts it from its first walk.
            if (_life != null) { StopCoroutine(_life); _life = null; }

            Cross(clip, name);
            // DancePlain turns off the ball, dimming and music; the dance clip plays either way.
            bool show = !IxmeroFace.DancePlain;
            if (show)
            {
                Ball(true);
                Tune(name, clip.length);
            }

            // While DanceLoop is set, the clip keeps looping through Update with no time limit.
            // Otherwise it is held for its length minus Fade, so the fade into the next clip ends
            // as the dance does.
            if (IxmeroFace.DanceLoop)
            {
                while (IxmeroFace.DanceLoop) yield return null;
            }
            else
            {
                yield return new WaitForSeconds(Hold(clip));
            }

            if (show) Ball(false);
            _show = null;
            Live();
        }

        AudioClip[] Cuts(string stem)
        {
            // Each stem is looked up once. Clips stem_1, stem_2 and so on up to stem_9 load until
            // the first missing number, and the result is cached, even when it is an empty array.
            if (_cuts.TryGetValue(stem, out var have)) return have;

            var list = new List<AudioClip>();
            for (int i = 1; i <= 9; i++)
            {
                var cut = Resources.Load<AudioClip>(Music + stem + "_" + i);
                if (cut == null) break;
                list.Add(cut);
            }

            have = list.ToArray();
            _cuts[stem] = have;
            return have;
        }

        void Tune(string stem, float len)
        {
            var cuts = Cuts(stem);
            if (cuts.Length == 0 || _face == null) return;

            // Without a ShowMusic on the face object, the dance plays silently.
            var music = _face.GetComponent<ShowMusic>();
            if (music == null) return;

            // A missing counter reads as 0, and each call takes the next cut, so with three cuts,
            // repeated dances of one stem play cut 1, 2, 3, then 1 again.
            _cutAt.TryGetValue(stem, out int at);
            _cutAt[stem] = at + 1;
            music.PlayNumber(cuts[at % cuts.Length], len);
        }

        // ---------------- сцена и свет вокруг, пока играет чужой ----------------

        DiscoBall _ball;
        StageWorld _world;

        Vector3 _camAt, _camDir;
        float _camH, _pic, _top;

        /// <summary>
        /// Пол под чужим телом: ставим, пока аватар на сцене, и гасим, когда его нет.
        /// </summary>
        void World()
        {
            // The stage component is created the first time a ready model appears; after that it
            // is hidden, not destroyed.
            bool on = _vrm != null && _vrm.Ready;
            if (_world == null)
            {
                if (!on) return;
                _world = gameObject.AddComponent<StageWorld>();
            }

            if (!on) { _world.Hide(); return; }

            _world.Show(_vrm.transform.position.y);
            _world.Speed(WalkSpeed());
        }

        /// <summary>
        /// Скорость ленты под чужим телом: едет в походке, стоит во время танца и в стойке.
        /// </summary>
        float WalkSpeed()
        {
            if (_show != null) return 0f;
            // Compared with the name given to Cross; a walk's start, loop and end clips all carry
            // the walk's name, so the belt moves through all three.
            return _now == "WalkRelaxed" ? 1.15f : 0f;
        }

        void Ball(bool on)
        {
            // Turning on dims the stage to 0.16 and places the ball, created on first use, at the
            // model, or at the host when there is no model. Turning off restores full light and
            // hides the ball.
            if (_world != null) _world.Dim(on ? 0.16f : 1f);
            if (!on) { if (_ball != null) _ball.Hide(); return; }
            if (_ball == null) _ball = gameObject.AddComponent<DiscoBall>();
            _ball.Show(_vrm != null ? _vrm.transform.position : transform.position);
        }

        // ---------------- смена модели ----------------

        IEnumerator Switch(string file)
        {
            // Clear runs first, so the old model, graph and coroutines are gone before anything
            // new loads; _have is set at once so Update does not restart the same switch.
            _busy = true;
            Clear();
            _have = file;
            IxmeroFace.VrmNote = "";

            // An empty choice just leaves the scene without a model.
            if (string.IsNullOrEmpty(file)) { _busy = false; yield break; }

            string local = Path.Combine(Application.persistentDataPath, "avatars", file);
            if (!File.Exists(local))
            {
                yield return Fetch(file, local);
                // After a failed download _have still holds the file, so it is not fetched again
                // until the choice changes.
                if (!File.Exists(local)) { _busy = false; yield break; }
            }

            IxmeroFace.VrmNote = "показываю…";
            var go = new GameObject(Path.GetFileNameWithoutExtension(file));
            go.transform.SetParent(transform, false);
            _vrm = go.AddComponent<VrmAvatar>();
            // The load runs as a Task that is polled each frame; a faulted or cancelled task
            // counts as a failure, just like a false result.
            Task<bool> load = _vrm.Load(local);
            while (!load.IsCompleted) yield return null;

            // файл не прочитался — скачанное стираем, чтобы при следующем выборе скачать заново
            if (load.Status != TaskStatus.RanToCompletion || !load.Result)
            {
                IxmeroFace.VrmNote = "файл не читается — качаю заново при следующем выборе";
                try { File.Delete(local); } catch (IOException) { }
                // Clear empties _have; it is set back so the same choice is not downloaded again until it changes.
                Clear();
                _have = file;
                _busy = false;
                yield break;
            }

            // Order matters: Body builds the graph Cross needs, Frame measures the model for the
            // camera, and Live then starts the clips.
            Body();
            Frame();
            Live();

            IxmeroFace.VrmNote = "";
            _busy = false;
        }

        IEnumerator Fetch(string file, string local)
        {
            // Data goes into a .part file and is moved into place only on success, so an
            // interrupted download never appears under the final name that Switch checks.
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            string part = local + ".part";

            using (var req = UnityWebRequest.Get(Cdn + file))
            {
                req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    // Progress is shown as a whole percent, refreshed each frame until the request
                    // finishes.
                    IxmeroFace.VrmNote = $"качаю {Mathf.RoundToInt(req.downloadProgress * 100f)}%";
                    yield return null;
                }

                if (req.result != UnityWebRequest.Result.Success)
                {
                    IxmeroFace.VrmNote = "не скачался — проверь интернет";
                    Debug.LogWarning("[VRM] " + file + " не скачался: " + req.error);
                    if (File.Exists(part)) File.Delete(part);
                    yield break;
                }

                // File.Move does not overwrite, so an existing target is removed first.
                if (File.Exists(local)) File.Delete(local);
                File.Move(part, local);
                // Size in whole mebibytes by integer division: 5,500,000 bytes prints 5.
                Debug.Log($"[VRM] {file} скачан: {new FileInfo(local).Length / 1048576L} МБ в {local}");
            }
        }

        void Clear()
        {
            // Each step checks for null or validity first, so this also works with nothing loaded;
            // Ball(false) also restores full stage light.
            if (_life != null) { StopCoroutine(_life); _life = null; }
            if (_show != null) { StopCoroutine(_show); _show = null; Ball(false); }
            if (_graph.IsValid()) _graph.Destroy();
            if (_vrm != null) Destroy(_vrm.gameObject);
            _vrm = null; _animator = null;
            // Default handles report IsValid as false, so Update and Cross skip these slots until
            // new clips arrive.
            _slot[0] = default; _slot[1] = default;
            _slotLen[0] = _slotLen[1] = 0f;
            _side = 0f;
            _have = "";
        }

        // ---------------- тело ----------------

        void Body()
        {
            // Without a humanoid avatar no graph is built, so Cross does nothing and the model
            // stays unanimated.
            var avatar = _vrm.BuildHumanoid();
            if (avatar == null) return;

            // аниматор модели снимаем и ставим свой
            var own = _vrm.GetComponent<Animator>();
            // The model's own animator is removed immediately, so the object never carries two
            // animators at once.
            if (own != null) DestroyImmediate(own);

            _animator = _vrm.gameObject.AddComponent<Animator>();
            _animator.avatar = avatar;
            _animator.applyRootMotion = false;
            // AlwaysAnimate keeps poses updating even when the renderers are off screen.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            _graph = PlayableGraph.Create("Чужой аватар: тело");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _out = AnimationPlayableOutput.Create(_graph, "поза", _animator);
            _mix = AnimationMixerPlayable.Create(_graph, 2);
            _out.SetSourcePlayable(_mix);
            _graph.Play();
            // _cur starts at 1 with a full fade, so the first Cross fills slot 0 and fades it in
            // from zero.
            _cur = 1; _fade = 1f;
        }

        void Live()
        {
            _life = StartCoroutine(Life());
        }

        // ---------------- движение: моушны из Resources/AnimH ----------------

        IEnumerator Life()
        {
            // Walk families and stands load once per start. A walk plays only while the body is
            // not busy: its start clip, then its loop until BodyBusy turns on, then the rest of
            // the current cycle, then its end clip. Otherwise stands rotate in order, each held
            // for its length minus Fade but left early once a walk can start again.
            List<Walk> walks = Families(Walks);
            List<(string, AnimationClip)> stands = Load(Stands);
            if (walks.Count == 0 && stands.Count == 0)
            {
                Debug.LogWarning("[VRM] в Resources/AnimH нет ни одного движения — аватар останется стоять в T-позе");
                yield break;
            }

            Debug.Log($"[VRM] тело: походок {walks.Count}, стоек {stands.Count}");

            int atWalk = 0;
            int atStand = 0;
            while (true)
            {
                float until;
                if (!Busy() && walks.Count > 0)
                {
                    Walk walk = walks[atWalk];
                    atWalk = (atWalk + 1) % walks.Count;

                    if (walk.start != null)
                    {
                        Cross(walk.start, walk.name);
                        yield return new WaitForSeconds(Hold(walk.start));
                    }

                    Cross(walk.loop, walk.name);
                    float t0 = Time.time;
                    float one = Mathf.Max(0.1f, walk.loop.length);
                    while (!Busy()) yield return null;

                    // доходим цикл до конца, чтобы выход начался с того же кадра
                    int loops = Mathf.Max(1, Mathf.CeilToInt((Time.time - t0 + Fade) / one));
                    // Example: a 1.2 s loop starts at t0 10.0 and busy is seen at 13.0. (3.0 +
                    // 0.35) / 1.2 = 2.79 gives 3 loops, so until = 10 + 3.6 - 0.35 = 13.25, when
                    // the fade into the end clip begins.
                    until = t0 + loops * one - Fade;
                    while (Time.time < until) yield return null;

                    if (walk.end != null)
                    {
                        Cross(walk.end, walk.name);
                        yield return new WaitForSeconds(Hold(walk.end));
                    }
                }
                else if (stands.Count > 0)
                {
                    var (name, clip) = stands[atStand];
                    atStand = (atStand + 1) % stands.Count;
                    Cross(clip, name);
                    // A stand is held for its Hold time only while busy or when there are no
                    // walks; with walks available and the body free, the loop goes back to walking
                    // at once.
                    until = Time.time + Hold(clip);
                    while (Time.time < until && (Busy() || walks.Count == 0)) yield return null;
                }
                else
                {
                    // Reached only while busy with no stand clips; waiting a frame keeps the
                    // endless loop from spinning within one frame.
                    yield return null;
                }
            }
        }

        bool Busy()
        {
            return _face != null && _face.BodyBusy;
        }

        static float Hold(AnimationClip clip)
        {
            // Example: a 2.0 s clip is held 1.65 s; clips of 0.45 s or shorter get the 0.1 s
            // floor.
            return Mathf.Max(0.1f, clip.length - Fade);
        }

        static float WalkFor(AnimationClip loop)
        {
            float one = Mathf.Max(0.1f, loop.length);
            int loops = Mathf.Max(1, Mathf.CeilToInt(WalkHold / one));
            return Mathf.Max(0.1f, loops * one - Fade);
        }

        static List<Walk> Families(string[] stems)
        {
            var list = new List<Walk>();
            foreach (string stem in stems)
            {
                // The looping middle is stemLoop, or the bare stem if that clip is missing, and a
                // family with neither is skipped. Missing Start and End clips stay null and are
                // simply not played.
                var loop = Resources.Load<AnimationClip>(Dir + stem + "Loop") ?? Resources.Load<AnimationClip>(Dir + stem);
                if (loop == null) continue;
                list.Add(new Walk(stem,
                    Resources.Load<AnimationClip>(Dir + stem + "Start"),
                    loop,
                    Resources.Load<AnimationClip>(Dir + stem + "End")));
            }
            return list;
        }

        static List<(string, AnimationClip)> Load(string[] names)
        {
            var list = new List<(string, AnimationClip)>();
            foreach (string name in names)
            {
                var clip = Resources.Load<AnimationClip>(Dir + name);
                // Names with no clip in Resources are dropped, so the list may be shorter than the
                // names given.
                if (clip != null) list.Add((name, clip));
            }
            return list;
        }

        /// <summary>Многошаговое движение: вход и выход (…Start/…End) и середина, что крутится (…Loop).</summary>
        readonly struct Walk
        {
            public readonly string name;
            public readonly AnimationClip start, loop, end;
            public Walk(string name, AnimationClip start, AnimationClip loop, AnimationClip end)
            {
                this.name = name; this.start = start; this.loop = loop; this.end = end;
            }
        }

        /// <summary>
        /// Seconds until the next blink; the first comes two seconds in.
        /// </summary>
        float _blinkIn = 2f;

        static readonly string[] Walks = { "WalkRelaxed" };
        static readonly string[] Stands = { "Idle", "StandTalk", "Talk2", "Talk3" };

        void Cross(AnimationClip clip, string name)
        {
            // Does nothing for a null clip or before Body has built the graph.
            if (clip == null || !_graph.IsValid() || !_mix.IsValid()) return;

            // The new clip goes into the input that is not fading in. Whatever played there is
            // disconnected and destroyed first, so the mixer never holds more than two clip
            // playables.
            int to = 1 - _cur;
            if (_slot[to].IsValid())
            {
                _graph.Disconnect(_mix, to);
                _graph.DestroyPlayable(_slot[to]);
            }

            var clipPlayable = AnimationClipPlayable.Create(_graph, clip);
            clipPlayable.SetApplyFootIK(true);   // ноги на месте, без скольжения
            // An infinite duration keeps the playable from finishing; Update wraps its time
            // instead.
            clipPlayable.SetDuration(double.MaxValue);
            _graph.Connect(clipPlayable, 0, _mix, to);
            _mix.SetInputWeight(to, 0f);

            // кросс-фейд: новая прокладка в соседнем входе, вес переваливается плавно
            _slot[to] = clipPlayable;
            _slotLen[to] = clip.length;
            // Setting _fade to 0 restarts the ramp in Update, with the new input at weight 0.
            _cur = to; _fade = 0f;
            _now = name;
            Place();
        }

        /// <summary>
        /// Боковое смещение тела для движений, которые уводят фигуру от центра.
        /// </summary>
        static readonly (string, float)[] Side = { ("HipHop", -0.2f) };

        void Place()
        {
            // Any clip not listed in Side gets 0, and only local x is changed, keeping height and
            // depth.
            _side = 0f;
            foreach (var (stem, dx) in Side)
                if (stem == _now) _side = dx;

            if (_vrm == null) return;
            var at = _vrm.transform.localPosition;
            _vrm.transform.localPosition = new Vector3(_side, at.y, at.z);
        }

        /// <summary>
        /// Кадр по размеру самого аватара: камера берёт дистанцию по его росту.
        /// </summary>
        void Frame()
        {
            _cam = Camera.main;
            if (_cam == null || _vrm == null) return;

            // Bounds of every renderer, inactive ones included, are merged in world space. The
            // 0.01 floor on height keeps _camH positive, which PlaceCamera requires.
            var rs = _vrm.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return;

            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            float h = Mathf.Max(b.size.y, 0.01f);

            // d here only sizes the clip planes; the camera distance is worked out in PlaceCamera.
            float d = h * 0.62f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);

            _camAt = b.center; _camH = h;   // центр роста

            // The camera sits along a direction tilted ten degrees about the x axis from world
            // forward and looks back at the centre.
            _camDir = Quaternion.AngleAxis(-10, Vector3.right) * Vector3.forward;
            // Example: h 1.6 m and a 30° field of view give d ≈ 0.992 / 0.268 ≈ 3.70, so near is
            // 0.074 and far stays at 100.
            _cam.nearClipPlane = Mathf.Max(0.01f, d * 0.02f);
            _cam.farClipPlane = Mathf.Max(100f, d * 20f);
            PlaceCamera(_pic);
        }

        /// <summary>
        /// Ставит камеру по высоте кадра <paramref name="pic"/> (0 — обычный кадр, 1 — картинка поднята)
        /// и по доле <c>_top</c> (кадр, прижатый к верху экрана).
        /// </summary>
        void PlaceCamera(float pic)
        {
            if (_cam == null || _camH <= 0f) return;

            // eye is half the visible height at the target: it is blended from 0.62 h to h / 0.92
            // by pic, then towards h / 0.48 by _top, and frac is blended the same way. With h 1.6,
            // pic 0 and _top 0, eye is 0.992 and frac 0.06, so after aiming the camera moves down
            // about 0.06.
            float eye = Mathf.Lerp(_camH * 0.62f, _camH / 0.92f, pic);
            float frac = Mathf.Lerp(0.06f, -0.46f, pic);
            eye = Mathf.Lerp(eye, _camH / 0.48f, _top);
            frac = Mathf.Lerp(frac, 0.70f, _top);

            // The distance is chosen so that half the vertical field of view spans eye at the
            // target.
            float dist = eye / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _cam.transform.position = _camAt + _camDir * dist;
            _cam.transform.LookAt(_camAt);

            // сдвиг камеры вдоль её вертикали на долю frac от высоты кадра
            _cam.transform.position -= _cam.transform.up * (eye * frac);
        }

        /// <summary>
        /// Плавно подводит кадр к состоянию лица: поднятая картинка и прижатие к верху экрана.
        /// </summary>
        void FollowPicture(float dt)
        {
            float goal = _face != null && _face.PictureUp ? 1f : 0f;

            // PictureUp sets the goal for _pic; DockTop sets the goal for _top, but only while
            // DesktopWindow.OnDesktop is false.
            float keep = _face != null && _face.DockTop && !DesktopWindow.OnDesktop ? 1f : 0f;
            // Nothing moves once both values sit on their goals.
            if (Mathf.Abs(goal - _pic) < 0.0001f && Mathf.Abs(keep - _top) < 0.0001f) return;

            // Each frame covers 1 - e^(-1.8 dt) of the gap, about 3% at 60 fps, and snaps to the
            // goal within 0.002; _top eases faster at rate 5.
            _pic = Mathf.Lerp(_pic, goal, 1f - Mathf.Exp(-dt * 1.8f));
            if (Mathf.Abs(goal - _pic) < 0.002f) _pic = goal;

            _top = Mathf.Lerp(_top, keep, 1f - Mathf.Exp(-dt * 5f));
            if (Mathf.Abs(keep - _top) < 0.002f) _top = keep;

            PlaceCamera(_pic);
        }

        // ---------------- мимика: рот + глаза + эмоция ----------------

        float _blinkFor;
        readonly Dictionary<string, float> _vow = new();
        readonly Dictionary<string, float> _emo = new();

        void Drive(float dt)
        {
            // Called only when a model is ready and the face has been found.
            bool speak = _face.MouthNow(out int pose, out float amp01);

            string v = null;
            float w = 0f;
            // While speaking, the pose maps to one vowel, and its weight is scaled by loudness
            // clamped to 0..1; every other vowel moves towards 0.
            if (speak) { (v, w) = VrmAvatar.Vowel(pose); w *= Mathf.Clamp01(amp01); }

            foreach (var name in VrmAvatar.Vowels)
            {
                _vow.TryGetValue(name, out float cur);
                // Each shape changes by at most 7 per second, about 0.12 per frame at 60 fps, so
                // vowels blend instead of popping.
                cur = Mathf.MoveTowards(cur, name == v ? w : 0f, 7f * dt);
                _vow[name] = cur;
                _vrm.Set(name, cur);
            }

            _blinkIn -= dt;
            // Blinks come every 2 to 6 s at random and keep the eyes shut for about 0.14 s.
            if (_blinkIn <= 0f) { _blinkFor = 0.14f; _blinkIn = UnityEngine.Random.Range(2f, 6f); }
            if (_blinkFor > 0f) _blinkFor -= dt;
            _vrm.Set("blink", _blinkFor > 0f ? 1f : 0f);

            // одна эмоция разом; гасим коротким переходом, не мгновенно
            string mine = Preset(_face.EmoteName);
            // The emotion shows while speaking or for 2.5 s after EmoteAt. Its preset rises to
            // 0.45 at 1.4 per second, taking about 0.32 s, while all other presets fall back to 0.
            bool on = mine != null &&
                      (_face.IsSpeaking || Time.time - _face.EmoteAt < 2.5f);
            foreach (var name in VrmAvatar.Emotions)
            {
                _emo.TryGetValue(name, out float cur);
                cur = Mathf.MoveTowards(cur, on && name == mine ? 0.45f : 0f, 1.4f * dt);
                _emo[name] = cur;
                _vrm.Set(name, cur);
            }
        }

        /// <summary>
        /// Эмоция Мии → пресет выражения VRM.
        /// </summary>
        static string Preset(string ours)
        {
            // Unknown names give null, which makes Drive fade every emotion preset out.
            return ours switch
            {
                "радость" or "восторг" or "поцелуй" or "смех" or "нежность" or "облегчение" or "злорадство" => "joy",
                "отвращение" or "злость" or "презрение" or "решимость" => "angry",
                "смущение" or "сонливость" or "грусть" or "усталость" or "страх" or "зевок" or "боль" => "sorrow",
                "скепсис" or "интерес" or "ухмылка" or "сомнение" or "недоумение" or "удивление" or "задумчивость" => "fun",
                _ => null
            };
        }

        void OnDestroy()
        {
            // Also destroys the graph when the host goes away with a model loaded.
            if (_graph.IsValid()) _graph.Destroy();
        }
    }
}
