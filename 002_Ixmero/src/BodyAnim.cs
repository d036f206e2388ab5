/*
 * Plays body motion for a model from animation clips through a manually evaluated PlayableGraph
 * whose two-input mixer fades between an outgoing and an incoming clip. Bind finds the Animator,
 * may rename the node above the hip so clip bone paths match, loads idle, walk and dance clips
 * from Resources, builds the graph and snapshots the rest pose of every bone, split into arm,
 * torso, locked and finger groups. Each Tick advances the fade, evaluates the graph, then writes
 * fingers, locked bones and part of the torso rotation back toward rest unless the whole body
 * follows the clip. Gestures, Show, idle and the walk/stand cycle all switch clips through Cross,
 * while Release and Unfreeze drop the clips back to the rest pose. Tick, Gesture, Show and Freeze
 * do nothing until Bind succeeds and sets Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Ixmero
{
    /// <summary>
    /// Тело на клипах: грузим позы, которые Unity уже посчитала с аватаром, и
    /// переключаем их телом, как обычную анимацию.
    /// 
    /// Два слота и короткий перелив между ними: ни одна запись не рвётся на
    /// полуслове.
    /// </summary>
    public class BodyAnim
    {
        /// <summary>
        /// Prefix for Resources.Load paths, which are relative to a Resources folder and carry no
        /// file extension.
        /// </summary>
        private const string Folder = "Anim/";

        // Именованный набор движений: Resources/Anim/<set>/. Если передан —
        // в нём ищется каждый клип, без отката в корень. Пусто — набор по имени
        // модели, с откатом в корневой (Anim/*).
        private string _set = string.Empty;
        /// <summary>
        /// True when Bind got an explicit set name; Clip then never falls back to the root folder.
        /// </summary>
        private bool _setOnly;
        public string Set { get { return _set; } }

        // Клип Anim/<набор>/<stem>, с откатом в корень Anim/<stem>, если набор
        // не задан явно.
        private AnimationClip Clip(string stem)
        {
            // The set folder is tried first: with _set "Hero", Clip("Walk2") loads
            // Anim/Hero/Walk2, and if that is missing and the set was not explicit, Anim/Walk2.
            if (!string.IsNullOrEmpty(_set))
            {
                AnimationClip c = Resources.Load<AnimationClip>(Folder + _set + "/" + stem);
                if (c != null) return c;
                // An explicit set reports the clip as absent instead of borrowing a root clip.
                if (_setOnly) return null;
            }
            return Resources.Load<AnimationClip>(Folder + stem);
        }

        public string Playing
        {
            get { return _playing != null ? _playing.name : "—"; }
        }

        /// <summary>
        /// Seconds for a full crossfade: Tick moves the weight by dt / Fade, and LifeStep ends each
        /// clip this much early.
        /// </summary>
        public const float Fade = 0.35f;

        private PlayableGraph _graph;
        private AnimationMixerPlayable _mix;
        /// <summary>
        /// Slot _cur holds the clip on the body at weight _w; slot 1 − _cur holds the outgoing clip
        /// at 1 − _w.
        /// </summary>
        private readonly AnimationClipPlayable[] _slot = new AnimationClipPlayable[2];
        private int _cur;
        private float _w;

        /// <summary>
        /// Rest-pose snapshots filled by LockAllButArms; each rotation and position array is
        /// index-parallel to its transform array.
        /// </summary>
        private Transform[] _lock;
        private Quaternion[] _lockRot;
        private Vector3[] _lockPos;
        private Transform[] _arm;
        private Quaternion[] _armRot;
        private Vector3[] _armPos;
        private Transform[] _fing;
        private Quaternion[] _fingRot;
        private Transform[] _soft;
        private Quaternion[] _softRot;
        private Vector3[] _softPos;
        /// <summary>
        /// Share of the clip rotation each torso bone gets, copied from LiveBones.
        /// </summary>
        private float[] _softMix;

        private AnimationClip _idle;
        private AnimationClip _walk;
        private AnimationClip _playing;
        private AnimationClip[] _dances = new AnimationClip[0];
        /// <summary>
        /// Seconds left of the current gesture; while positive, Tick does not choose idle or cycle
        /// clips.
        /// </summary>
        private float _gestureLeft;

        private string _action = "idle";
        /// <summary>
        /// Incremented by SetAction each time the action name changes.
        /// </summary>
        private int _actionVariant;

        public bool Ready { get; private set; }

        // Есть ли сейчас клип на теле, независимо от FullBodyAlways.
        public bool ClipRunning { get { return _playing != null; } }
        /// <summary>
        /// True while a walk, dance or Show clip is on the body, or when FullBodyAlways is set.
        /// </summary>
        public bool FullBodyNow { get { return _full || FullBodyAlways; } }

        // Всё тело за клипом всегда, а не только на жестах и танцах.
        public bool FullBodyAlways { get; set; }

        // Клипы варианта покоя, по порядку: Idle, Idle2..Idle8.
        private AnimationClip[] _stands = new AnimationClip[0];

        // Походки по порядку: Walk, Walk2..Walk8.
        private AnimationClip[] _walks = new AnimationClip[0];

        // Пройтись по комнате.
        public bool WalkAround { get; set; } = true;

        // Пальцы держим в своей позе поверх клипов.
        public bool KeepFingers { get; set; } = true;

        // Кости корпуса и доля поворота клипа у каждой: поясница чуть, выше
        // больше, шея наполовину.
        private static readonly (HumanBodyBones, string, float)[] LiveBones =
        {
            (HumanBodyBones.Spine, "CC_Base_Waist", 0.08f),
            (HumanBodyBones.Chest, "CC_Base_Spine01", 0.12f),
            (HumanBodyBones.UpperChest, "CC_Base_Spine02", 0.16f),
            (HumanBodyBones.Neck, "CC_Base_NeckTwist01", 0.5f),
        };

        public void Bind(GameObject model, string animationSet = null)
        {
            // Inactive children are searched too, so a disabled Animator is still found and
            // enabled below.
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator == null)
            {
                Debug.LogWarning("[BodyAnim] у модели нет Animator — движения тела выключены");
                return;
            }
            // May rename the node above the hip and clear the avatar; in that case binding
            // continues without an avatar on the name-based path.
            bool renamed = RootLikeOurClips(animator);
            if (animator.avatar == null && !renamed)
            {
                Debug.LogWarning("[BodyAnim] у модели нет Animator с аватаром — движения тела выключены");
                return;
            }
            // Selects the lookup path in Bone; after a rename the avatar is null, so this is
            // false.
            _human = animator.avatar != null && animator.avatar.isHuman;
            _setOnly = !string.IsNullOrEmpty(animationSet);
            // Without an explicit set the model name is used: "Hero(Clone)" becomes "Hero", and
            // Path.GetFileName keeps only the part after the last path separator.
            _set = _setOnly
                ? animationSet
                : Path.GetFileName(model.name.Replace("(Clone)", string.Empty).Trim());

            _idle = Clip("Idle");
            var dances = new List<AnimationClip>();
            for (int n = 1; n <= 8; n++)
            {
                // Missing numbers are skipped, so the array is compact: with only Dance and Dance3
                // present, _dances is [Dance, Dance3] and "dance2" later resolves to the Dance3
                // clip.
                AnimationClip c = Clip(n == 1 ? "Dance" : "Dance" + n);
                if (c != null) dances.Add(c);
            }
            _dances = dances.ToArray();
            _walk = Clip("Walk");

            var stands = new List<AnimationClip>();
            if (_idle != null) stands.Add(_idle);
            for (int n = 2; n <= 8; n++)
            {
                AnimationClip c = Clip("Idle" + n);
                if (c != null) stands.Add(c);
            }
            _stands = stands.ToArray();

            var walks = new List<AnimationClip>();
            if (_walk != null) walks.Add(_walk);
            for (int n = 2; n <= 8; n++)
            {
                AnimationClip c = Clip("Walk" + n);
                if (c != null) walks.Add(c);
            }
            _walks = walks.ToArray();

            // Binding needs at least one of Idle, Walk or a dance; Idle2..Idle8 and Walk2..Walk8
            // alone do not count.
            if (_idle == null && _dances.Length == 0 && _walk == null)
            {
                Debug.LogWarning("[BodyAnim] нет клипов в Resources/Anim/ — положи .fbx в Assets/_AnimSrc и запусти Ixmero → Движения: втянуть из папки _AnimSrc");
                return;
            }

            animator.enabled = true;
            // Root motion from clips does not move the object, and AlwaysAnimate keeps the graph
            // driving bones while the model is off screen.
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _graph = PlayableGraph.Create("IxmeroBody");
            // In Manual mode the graph advances only when Tick calls Evaluate(dt).
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            _mix = AnimationMixerPlayable.Create(_graph, 2);
            AnimationPlayableOutput.Create(_graph, "Body", animator).SetSourcePlayable(_mix);
            _graph.Play();

            // Called before any Evaluate, so the snapshots hold the pose the bones had when Bind
            // ran.
            LockAllButArms(animator, model);
            Ready = true;
            // Ready is set first so Cross runs; with no Idle clip Cross returns at once and
            // nothing plays.
            Cross(_idle);
            _w = 1f;
            // Clearing the cycle clip makes the first LifeStep pick a new clip at once.
            if (Living)
            {
                _lifeClip = null;
                _lifeLeft = 0f;
            }
            Debug.Log(string.Format("[BodyAnim] тело на клипах: покой {0:0.0} с, ", _idle != null ? _idle.length : 0f)
                + string.Format("ходьба {0:0.0} с, ", _walk != null ? _walk.length : 0f)
                + string.Format("танцев {0}", _dances.Length)
                + (Living
                    ? string.Format(", круг: стоек {0}, походок {1}", _stands.Length, _walks.Length)
                    : ", круга нет (одна стойка)"));
        }

        // Круг жизни: стойки и походки по очереди, когда всё тело за клипом и
        // есть из чего выбирать.
        public bool Living
        {
            // Requires FullBodyAlways because walk clips move the whole body, which the per-tick
            // rest-pose overrides would otherwise cancel.
            get
            {
                return WalkAround && FullBodyAlways
                    && _stands.Length > 0 && _walks.Length > 0;
            }
        }

        // Текущий клип круга и сколько ему ещё осталось.
        private AnimationClip _lifeClip;
        private float _lifeLeft;
        private bool _lifeWalking;
        private int _walkIdx;
        private int _standIdx;
        // Походка длится не меньше стольких секунд: клип повторяется целое
        // число раз.
        private const float WalkMin = 14f;

        /// <summary>
        /// Called every tick while the cycle runs and nobody is busy. Cross is a no-op if the clip
        /// is already playing, but after a gesture or busy spell it puts the cycle clip back from
        /// its start. The countdown pauses while LifeStep is not called.
        /// </summary>
        private void LifeStep(float dt)
        {
            if (_lifeClip != null && _lifeLeft > 0f)
            {
                Cross(_lifeClip);
                _lifeLeft -= dt;
                return;
            }

            // Walks and stands alternate, and each list is taken round-robin through its own
            // index.
            _lifeWalking = !_lifeWalking;
            if (_lifeWalking)
            {
                _lifeClip = _walks[_walkIdx++ % _walks.Length];
                // A walk repeats a whole number of times to last at least WalkMin: a 4 s clip
                // gives ceil(14 / 4) = 4 loops, i.e. 16 s, and a 20 s clip gives one loop. The 0.1
                // s floor keeps a zero-length clip from dividing by zero.
                int loops = Mathf.Max(1, Mathf.CeilToInt(WalkMin / Mathf.Max(0.1f, _lifeClip.length)));
                _lifeLeft = _lifeClip.length * loops;
            }
            else
            {
                _lifeClip = _stands[_standIdx++ % _stands.Length];
                _lifeLeft = _lifeClip.length;
            }
            // Ending early by Fade lets the next clip finish fading in near the end: 16 − 0.35 =
            // 15.65 s for the example above.
            _lifeLeft -= Fade;
            Cross(_lifeClip);
        }

        public void SetAction(string action)
        {
            // Blank or null becomes "idle"; names are compared lower-case.
            action = string.IsNullOrWhiteSpace(action) ? "idle" : action.ToLowerInvariant();
            if (action == _action) return;
            _action = action;
            _actionVariant++;
        }

        /// <summary>
        /// Called once per frame with the frame time. The order matters: choose the clip, fade the
        /// weights, evaluate, then apply the overrides, so the overrides win over the clip.
        /// </summary>
        public void Tick(float dt, bool speaking, bool thinking, string action = "idle")
        {
            if (!Ready) return;

            // While frozen, the speed-0 slot is held at full weight and evaluated without
            // overrides, so the whole body keeps the frozen pose. Speech or thinking releases it
            // to the rest pose.
            if (_frozen)
            {
                if (_playing == null)
                {
                    _frozen = false;
                }
                else if (speaking || thinking)
                {
                    _frozen = false;
                    _full = false;
                    Release();
                }
                else
                {
                    _mix.SetInputWeight(_cur, 1f);
                    _mix.SetInputWeight(1 - _cur, 0f);
                    _graph.Evaluate(dt);
                    return;
                }
            }

            SetAction(action);

            // When the timer runs out, _full is cleared. Without an Idle clip, and outside
            // full-body mode, the clips are released. Otherwise the next tick picks idle or the
            // cycle.
            if (_gestureLeft > 0f)
            {
                _gestureLeft -= dt;
                if (_gestureLeft <= 0f)
                {
                    _full = false;
                    if (_idle == null && !FullBodyAlways) Release();
                }
            }
            else
            {
                bool busy = speaking || thinking;
                // While speaking or thinking, the cycle shows its first stand instead of walking.
                if (Living && !busy) LifeStep(dt);
                else if (Living) Cross(_stands[0]);
                else Cross(_idle);
            }

            // With no clip, every bone is written back to its rest pose each tick.
            if (_playing == null)
            {
                RestPose();
                return;
            }

            // At dt = 0.02 s the weight rises by about 0.057 per tick, reaching 1 after 18 ticks.
            _w = Mathf.MoveTowards(_w, 1f, dt / Fade);
            _mix.SetInputWeight(_cur, _w);
            _mix.SetInputWeight(1 - _cur, 1f - _w);
            _graph.Evaluate(dt);

            // Fingers are written after Evaluate, so they keep their bind pose over any clip.
            if (KeepFingers && _fing != null)
            {
                for (int i = 0; i < _fing.Length; i++)
                    _fing[i].localRotation = _fingRot[i];
            }

            // In full-body mode, torso and locked bones follow the clip.
            if (_full || FullBodyAlways) return;

            // Every bone outside the arm and torso groups, including the model root, goes back to
            // rest each tick.
            for (int i = 0; i < _lock.Length; i++)
            {
                _lock[i].localRotation = _lockRot[i];
                _lock[i].localPosition = _lockPos[i];
            }
            for (int i = 0; i < _soft.Length; i++)
            {
                // The result is Slerp(rest, clip, share): the spine at 0.08 keeps 92% of its rest
                // rotation, the neck at 0.5 turns halfway. Position stays at rest.
                _soft[i].localRotation = Quaternion.Slerp(_softRot[i], _soft[i].localRotation, _softMix[i]);
                _soft[i].localPosition = _softPos[i];
            }
        }

        /// <summary>Имя жеста или танца: walk, dance3.</summary>
        public float Gesture(string name, float hold = 0f)
        {
            if (!Ready) return 0f;

            // Names match case-sensitively: "dance", "danceN", "walk" or "idle"; anything else
            // returns 0 and changes nothing.
            AnimationClip clip = name.StartsWith("dance") ? Dance(name)
                : name == "walk" ? _walk
                : name == "idle" ? _idle : null;
            if (clip == null) return 0f;

            Cross(clip);
            // The hold can extend the gesture beyond the clip length; the return value is that
            // duration.
            _gestureLeft = Mathf.Max(clip.length, hold);
            // Only walk and dances take the whole body; an idle gesture moves arms and part of the
            // torso.
            _full = clip == _walk || Array.IndexOf(_dances, clip) >= 0;
            return _gestureLeft;
        }

        public void EndGesture()
        {
            // A tiny positive value rather than 0, so the next Tick subtracts dt, crosses zero and
            // runs the expiry branch that clears _full.
            if (_gestureLeft > 0f) _gestureLeft = Mathf.Min(_gestureLeft, 0.001f);
        }

        // Длина танца по имени (dance в разных наборах клипов — разная длина).
        public float DanceLength(string name)
        {
            if (!Ready || string.IsNullOrWhiteSpace(name) || !name.StartsWith("dance")) return 0f;
            AnimationClip c = Dance(name);
            return c != null ? c.length : 0f;
        }

        /// <summary>
        /// Plays any clip with the whole body, for at least its length or the hold.
        /// </summary>
        public float Show(AnimationClip clip, float hold = 0f)
        {
            if (!Ready || clip == null) return 0f;
            Cross(clip);
            _gestureLeft = Mathf.Max(clip.length, hold);
            _full = true;
            return _gestureLeft;
        }

        private AnimationClip Dance(string name)
        {
            int number = 1; // "dance" = первый танец
            // The suffix after "dance" is the 1-based number; a failed parse sets number to 0, so
            // "danceX", "dance0" and numbers above the count return null.
            if (name.Length > 5) int.TryParse(name.Substring(5), out number);
            if (number < 1 || number > _dances.Length) return null;
            return _dances[number - 1];
        }

        // Кость по имени: на пути Humanoid — кость аватара, на пути Generic —
        // трансформ модели по имени CC (клип Generic адресует кости по имени).
        private Transform Bone(Animator animator, HumanBodyBones hb, string ccName)
        {
            // On the humanoid path the avatar bone is preferred; otherwise the first descendant of
            // _root whose name matches case-insensitively is used. _root must already be set.
            if (_human)
            {
                Transform b = animator.GetBoneTransform(hb);
                if (b != null) return b;
            }
            if (_root == null || string.IsNullOrEmpty(ccName)) return null;
            foreach (Transform t in _root.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, ccName, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        // Наши клипы адресуют кости путём CC_Base_BoneRoot/CC_Base_Hip. Есть
        // CC_Base_BoneRoot — клипы подходят как есть. Иначе корневой узел над
        // тазом есть под иным именем: переименовываем его, и тогда путь клипа
        // сходится с моделью.
        private static bool RootLikeOurClips(Animator animator)
        {
            // Descendants are scanned in hierarchy order. An existing CC_Base_BoneRoot means no
            // change. Otherwise the first CC_Base_Hip's parent is renamed, unless the hip has no
            // parent or its parent is the Animator's own transform. The avatar is cleared so the
            // Animator binds by path. Returns true only when a rename happened.
            Transform hip = null;
            foreach (Transform t in animator.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "CC_Base_BoneRoot") return false;
                if (hip == null && t.name == "CC_Base_Hip") hip = t;
            }
            if (hip == null || hip.parent == null || hip.parent == animator.transform) return false;
            Debug.Log("[BodyAnim] узел «" + hip.parent.name
                + "» над тазом переименован в «CC_Base_BoneRoot», Avatar снят: наши клипы адресуют кости этим путём, иначе тело стоит в bind-позе");
            hip.parent.name = "CC_Base_BoneRoot";
            animator.avatar = null;
            return true;
        }

        // Кости модели делятся на три группы: руки (плечо цепью) клип двигает
        // целиком, кости корпуса из LiveBones — долей поворота, остальные
        // держим в позе покоя. Пальцы запоминаем отдельно для KeepFingers.
        private void LockAllButArms(Animator animator, GameObject model)
        {
            // Set first, since Bone's name fallback searches under it.
            _root = model.transform;
            var arm = new HashSet<Transform>();
            foreach (HumanBodyBones hb in new[] { HumanBodyBones.LeftShoulder,
                     HumanBodyBones.RightShoulder, HumanBodyBones.LeftUpperArm,
                     HumanBodyBones.RightUpperArm })
            {
                Transform b = Bone(animator, hb,
                    hb == HumanBodyBones.LeftShoulder ? "CC_Base_L_Clavicle"
                    : hb == HumanBodyBones.RightShoulder ? "CC_Base_R_Clavicle"
                    : hb == HumanBodyBones.LeftUpperArm ? "CC_Base_L_Upperarm"
                    : "CC_Base_R_Upperarm");
                if (b == null) continue;
                // All descendants of shoulders and upper arms join the arm set, hands and fingers
                // included. The HashSet keeps the upper arm, found again under the shoulder, only
                // once.
                foreach (Transform t in b.GetComponentsInChildren<Transform>(true)) arm.Add(t);
            }
            // корпус: долей поворота клипа, см. LiveBones.
            var soft = new List<Transform>();
            var mix = new List<float>();   // какая доля клипа у каждой кости
            foreach ((HumanBodyBones hb, string cc, float mx) in LiveBones)
            {
                Transform b = Bone(animator, hb, cc);
                // A torso bone already in the arm set stays fully clip-driven.
                if (b == null || arm.Contains(b)) continue;
                soft.Add(b);
                mix.Add(mx);
            }
            var lockB = new List<Transform>();
            // Everything else in the model, mesh objects and the root included, is locked.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (!arm.Contains(t) && !soft.Contains(t)) lockB.Add(t);

            // пальцы: всё под кистью, кроме самой кисти.
            var fing = new List<Transform>();
            foreach (HumanBodyBones hb in new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand })
            {
                Transform hand = Bone(animator, hb,
                    hb == HumanBodyBones.LeftHand ? "CC_Base_L_Hand" : "CC_Base_R_Hand");
                if (hand == null) continue;
                foreach (Transform t in hand.GetComponentsInChildren<Transform>(true))
                    if (t != hand) fing.Add(t);
            }
            _fing = fing.ToArray();
            _fingRot = new Quaternion[_fing.Length];
            for (int i = 0; i < _fing.Length; i++)
                _fingRot[i] = _fing[i].localRotation;

            // Arm snapshots are only used by RestPose; in Tick the arms follow the clip.
            _arm = new List<Transform>(arm).ToArray();
            _armRot = new Quaternion[_arm.Length];
            _armPos = new Vector3[_arm.Length];
            for (int i = 0; i < _arm.Length; i++)
            {
                _armRot[i] = _arm[i].localRotation;
                _armPos[i] = _arm[i].localPosition;
            }
            _lock = lockB.ToArray();
            _lockRot = new Quaternion[_lock.Length];
            _lockPos = new Vector3[_lock.Length];
            for (int i = 0; i < _lock.Length; i++)
            {
                _lockRot[i] = _lock[i].localRotation;
                _lockPos[i] = _lock[i].localPosition;
            }
            _soft = soft.ToArray();
            _softMix = mix.ToArray();
            _softRot = new Quaternion[_soft.Length];
            _softPos = new Vector3[_soft.Length];
            for (int i = 0; i < _soft.Length; i++)
            {
                _softRot[i] = _soft[i].localRotation;
                _softPos[i] = _soft[i].localPosition;
            }
            Debug.Log("[BodyAnim] клип двигает " + arm.Count + " костей рук целиком, "
                + _soft.Length + " костей корпуса частью поворота, "
                + "остальные " + _lock.Length + " держим в позе покоя");
        }

        public void Dispose()
        {
            // Destroying the graph also drops both slot playables; Ready false stops Tick.
            if (_graph.IsValid()) _graph.Destroy();
            Ready = false;
        }

        private bool _full, _human;
        private Transform _root;

        // Отпустить жест/танец: вывести клипы из игры, тело снова в позе покоя.
        private void Release()
        {
            // After this no slot is valid, so the next Cross puts its clip on at full weight
            // without a fade.
            for (int i = 0; i < _slot.Length; i++)
                if (_slot[i].IsValid()) { _mix.DisconnectInput(i); _graph.DestroyPlayable(_slot[i]); }
            _playing = null;
        }

        // Поза покоя всем костям, как они стояли при привязке.
        private void RestPose()
        {
            // Fingers are restored here through the arm group, which contains them.
            for (int i = 0; i < _lock.Length; i++)
            {
                _lock[i].localRotation = _lockRot[i];
                _lock[i].localPosition = _lockPos[i];
            }
            for (int i = 0; i < _soft.Length; i++)
            {
                _soft[i].localRotation = _softRot[i];
                _soft[i].localPosition = _softPos[i];
            }
            for (int i = 0; i < _arm.Length; i++)
            {
                _arm[i].localRotation = _armRot[i];
                _arm[i].localPosition = _armPos[i];
            }
        }

        // Шагает ли сейчас статуя: на теле основная походка.
        public bool Walking
        {
            // Only the main Walk clip counts; Walk2..Walk8 from the cycle do not.
            get { return _playing != null && _playing == _walk; }
        }

        // Остановить тело в текущей позе: клип стоит на месте, пока не придёт
        // новый клип, речь или Unfreeze.
        private bool _frozen;
        public void Freeze()
        {
            // Needs a clip on the body. Clearing the gesture timer keeps Tick from ending the
            // frozen clip.
            if (!Ready || _playing == null || _frozen) return;
            _frozen = true;
            _gestureLeft = 0f;
            if (_slot[_cur].IsValid()) _slot[_cur].SetSpeed(0);
        }

        public void Unfreeze()
        {
            if (!_frozen) return;
            _frozen = false;
            _full = false;
            Release();
        }

        // Короткий перелив к клипу: его слот набирает вес от нуля за Fade,
        // начало не рвётся. Уже играющий — ничего не делаем.
        private void Cross(AnimationClip clip)
        {
            // Returns early for the clip already on the body, so Tick can call this every frame.
            // Crossing while frozen restarts the frozen clip at normal speed as it fades out.
            if (clip == null || clip == _playing) return;
            if (_frozen)
            {
                _frozen = false;
                if (_slot[_cur].IsValid()) _slot[_cur].SetSpeed(1);
            }

            int other = 1 - _cur;
            // Only two slots exist, so the older outgoing clip is destroyed. If A is in slot 0 and
            // B is fading into slot 1, crossing to C puts C in slot 0 and leaves B fading out.
            if (_slot[other].IsValid()) { _mix.DisconnectInput(other); _graph.DestroyPlayable(_slot[other]); }

            bool had = _slot[_cur].IsValid();
            // A new playable starts the clip from its beginning; it connects at weight 0, and Tick
            // sets the weights.
            _slot[other] = AnimationClipPlayable.Create(_graph, clip);
            _mix.ConnectInput(other, _slot[other], 0);
            _cur = other;
            _w = had ? 0f : 1f;  // первый клип встаёт на тело сразу, без перелива
            _playing = clip;
        }
    }
}
