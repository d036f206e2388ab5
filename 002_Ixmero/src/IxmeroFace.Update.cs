/*
 * Drives the avatar each frame. Update first settles dance and tour state and ticks the body
 * layer. It then zeroes the face weight accumulator, fills it through Push calls for blinking,
 * expressions, gaze, breathing, swallowing and lip-sync, and writes it out with Flush. After that
 * it blends material, clip-plane, wardrobe and bloom settings between the hologram and
 * 3D-character states using _blend. LateUpdate runs the warm-up flicker, copies face blend-shape
 * weights onto the wire mesh and refreshes the medical cross, whose objects
 * BuildMedicalCrossPreview creates. Update does nothing until _accKeys exists.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Ixmero
{
public partial class IxmeroFace : MonoBehaviour
{
    // ════════════════════════════════════════════════════════════════════
    //  Анимация лица и тела
    // ════════════════════════════════════════════════════════════════════
    void Update()
    {
        if (_accKeys == null) return;     // ещё не инициализирован (Start не выполнен)
        // dt drives every rate-limited MoveTowards below, so each ramp speed is given in units per
        // second.
        float dt = Time.deltaTime, t = Time.time;
        // Отложенный танец — запускаем, когда она замолчала
        if (_dancePending != null && !IsSpeaking) { string pend = _dancePending; _dancePending = null; StartDance(pend); }
        // Тур: по окончании — следующий из пула
        if (_tour && DanceLoop && _dancePending == null && _tourPool != null)
            if (_grooveStem != null && t >= _tourNext) StartDance(NextAfter(_tourPool, _tourPool, _grooveStem));
        // Обычный танец («Потанцуй»): кончился круг — стоп
        if (DanceLoop && !_tour && !Foreign && _dancePending == null &&
            _grooveStem != null && t >= _danceUntil)
        { DanceLoop = false; _grooveStem = null; if (ActionState == "dance_plain") ActionState = "idle"; }
        // This uses the same _danceUntil deadline that ends a plain dance, and DanceLightOff is
        // called on every frame where both conditions hold.
        if (_danceLightForce == true && t >= _danceUntil) DanceLightOff();   // танец кончился — погасить свет
        // The body layer counts only when it exists and reports Ready; the Tick call and poseClip
        // both depend on this flag.
        bool body = _body != null && _body.Ready;
        // Тело (Body Action Layer): состояние assistant:state → клип.
        bool presenting = ActionPhase != "completed" && ActionState == "presenting";
        // held is true while the character speaks or presents an unfinished action; it feeds the
        // body tick and the presenting arm gesture.
        bool held = IsSpeaking || presenting;
        // The globe is wanted only for searching or reading, and only when ActionUsesBody agrees.
        // Unlike the other flags, this one does not check the action phase.
        bool lens = ActionUsesBody() && (ActionState == "searching" || ActionState == "reading");
        // Any of these six work states counts as analysis until the phase is completed; together
        // with Thinking and the user talking, it becomes the body's busy flag.
        bool analysis = ActionPhase != "completed" && (ActionState == "thinking" || ActionState == "searching" || ActionState == "reading" || ActionState == "writing" || ActionState == "executing" || ActionState == "waiting_confirmation");
        bool hearing = _net != null && _net.UserTalking;   // пользователь говорит
        if (body)
        {
            // WalkAround is set to true on every frame, just before Tick reads it.
            _body.WalkAround = true;
            _body.Tick(dt, held, Thinking || analysis || hearing, ActionState);
        }
        // While a body clip is running, the procedural arm pose below is skipped so it does not
        // fight the animation.
        bool poseClip = body && _body.ClipRunning;   // тело ведёт анимация; кисть не накладываем

        // ── Аккумулятор весов: сбрасывается каждый кадр ──
        VoiceLevel = OwnLevel();
        // Every key is zeroed each frame, so only this frame's Push calls reach Flush.
        foreach (var k in _accKeys) _acc[k] = 0f;

        // ── Два состояния (показ ⇄ вид с 3D-камерой): вес тянется к цели ──
        if (twoStates)
        {
            // Танец или музыка — переходим в 3D-персонажа
            bool stageWant = Time.time < _danceUntil || (_showMusic != null && _showMusic.IsPlaying);
            // The target is 1 (3D character) while a dance is timed or show music plays, and 0
            // (hologram) otherwise.
            float bt = stageWant ? 1f : 0f;
            // For example, with transitionSeconds 2 and dt 0.016, the step is 0.008, so a full 0→1
            // move takes 125 frames, or 2 s. The 0.2 floor caps the speed and avoids dividing by
            // zero.
            float maxStep = dt / Mathf.Max(0.2f, transitionSeconds);   // за transitionSeconds — целиком
            float wasBlend = _blend;
            _blend = Mathf.MoveTowards(_blend, bt, maxStep);
            // _morphing is true only on frames where _blend actually moved; it drives the glowing
            // clip edge further down.
            _morphing = Mathf.Abs(_blend - wasBlend) > 1e-6f;   // идёт переход голограмма ⇄ персонаж
            // Once the blend is almost back at the hologram state, the body is unfrozen.
            if (_blend < 0.05f) _body?.Unfreeze();
        }

        Camera cam = Camera.main;
        Vector3 camRight = cam != null ? cam.transform.right : Vector3.right;
        // This is true when the face's right side, Cross(up, _faceFwd), points the same way as the
        // camera's right. It only picks the sign of the presenting head turn and the gaze offset
        // below.
        bool bodyFacesCam = Vector3.Dot(Vector3.Cross(Vector3.up, _faceFwd), camRight) > 0f;
        // If either upper arm is missing, this defaults to true. In that case the right arm and
        // forearm take the presenting offset, and the globe goes to the left hand.
        bool gestureLeft = _lUpperArm == null || _rUpperArm == null ||
            Vector3.Dot(_rUpperArm.position - _lUpperArm.position, camRight) > 0f;

        // Жест показа — вес presenting
        float presentTarget = 0f;
        // Presenting weight is built only in the Chat stage.
        if (stage == Stage.Chat && held)
        {
            // When speaking with a voice source, this is playback time. Otherwise it is action
            // progress scaled by 4, so a progress of 0.4 counts as 1.6 s.
            float heldSec = IsSpeaking && _voice != null ? _voice.time
                : ActionProgress01 * 4f;
            // Full gesture only for the first 1.6 seconds, then it eases down to 0.4.
            presentTarget = heldSec < 1.6f ? 1f : 0.4f;
        }
        // At 1.8 per second, a full rise from 0 to 1 takes about 0.56 s.
        _presentW = Mathf.MoveTowards(_presentW, presentTarget, dt * 1.8f);

        // ── Руки: опущены и дышат ──
        if (bodyIdle && !poseClip && !FullBodyAvatar)
        {
            // ps is the presenting weight, forced to 0 when hand gestures are off.
            float ps = handGestures ? _presentW : 0f;
            // The breath sway is ±2.5° with a period of about 7.9 s (2π/0.8).
            float breathBob = Mathf.Sin(t * 0.8f) * 2.5f;
            Vector3 axis = transform.forward;
            float presentDeg = armLower + breathBob, mirDeg = armLower + breathBob;
            // At ps 1, the chosen arm loses 55% of its lowering. For example, with armLower 60, it
            // drops to 60 − 33 = 27°, plus breath.
            if (gestureLeft) mirDeg -= armLower * 0.55f * ps; else presentDeg -= armLower * 0.55f * ps;
            // Each arm is restored to its base rotation before rotating, so the rotations do not
            // pile up from frame to frame. The right arm gets the negated angle to mirror the
            // left.
            if (_lUpperArm != null) { _lUpperArm.localRotation = _lArmBase; _lUpperArm.Rotate(axis, presentDeg, Space.World); }
            if (_rUpperArm != null) { _rUpperArm.localRotation = _rArmBase; _rUpperArm.Rotate(axis, -mirDeg, Space.World); }
            // Говорит — предплечья жестикулируют
            float gT = handGestures && IsSpeaking && _blend > 0.3f ? 1f : 0f;
            // The gesture fades in at 2 per second, and only while speaking with gestures on and
            // _blend above 0.3.
            _gestureW = Mathf.MoveTowards(_gestureW, gT, dt * 2f);
            // When both weights are negligible, the forearms are not written at all.
            if (_gestureW > 1e-3f || ps > 1e-3f)
            {
                Vector3 gAxis = transform.right;
                // The two forearms use different frequencies and a phase offset so they do not
                // swing in step; each swings up to ±22° at full weight.
                float gPresent = Mathf.Sin(t * 2.3f) * 22f * _gestureW;
                float gMir = Mathf.Sin(t * 2.0f + 1.1f) * 22f * _gestureW;
                // The side that takes the presenting offset also bends its forearm by an extra 16°
                // times ps.
                if (gestureLeft) gMir += 16f * ps;
                else gPresent += 16f * ps;
                if (_lForearm != null) { _lForearm.localRotation = _lForeBase; _lForearm.Rotate(gAxis, gPresent, Space.World); }
                if (_rForearm != null) { _rForearm.localRotation = _rForeBase; _rForearm.Rotate(gAxis, gMir, Space.World); }
            }
        }

        // ── Глобус поиска: одна рука держит, вторая — с другой стороны ──
        if (_globe != null && _globe.Ready)
        {
            bool wantGlobe = lens;
            // The globe hand is the right one only when gestureLeft is false.
            bool handIsRight = !gestureLeft;
            Transform armUpper = handIsRight ? _rUpperArm : _lUpperArm;
            Transform armFore = handIsRight ? _rForearm : _lForearm;
            Transform armHand = handIsRight ? _rHand : _lHand;
            // If the holding hand is missing, the target drops to 0 and the globe weight fades
            // out.
            float gt = wantGlobe && armHand != null ? 1f : 0f;
            _globeW = Mathf.MoveTowards(_globeW, gt, dt / 0.5f);   // за 0,5 с
            if (_globeW > 1e-3f)
            {
                // gSide is the face's side axis, flipped so it points toward the side where the
                // holding hand is.
                Vector3 gSide = Vector3.Cross(Vector3.up, _faceFwd).normalized;
                if (Vector3.Dot(armHand.position - transform.position, gSide) < 0f) gSide = -gSide;
                SearchGlobe.PoseHand(armUpper, armFore, armHand,
                    handIsRight ? _lUpperArm : _rUpperArm, _faceFwd, gSide, _globeW);
                SearchGlobe.PalmUp(armHand,
                    handIsRight ? _rMid : _lMid,
                    handIsRight ? _rIndex : _lIndex,
                    handIsRight ? _rPinky : _lPinky, _faceFwd, gSide, _globeW);
                // Вторая рука к другой стороне глобуса
                Transform restUpper = handIsRight ? _lUpperArm : _rUpperArm;
                Transform restFore = handIsRight ? _lForearm : _rForearm;
                Transform restHand = handIsRight ? _lHand : _rHand;
                if (restHand != null)
                    SearchGlobe.RestHand(restUpper, restFore, restHand, armUpper, _faceFwd, -gSide, _globeW);
            }
            // _globeAt sits 0.85 of the radius above the holding hand, or above the root if there
            // is no hand. The head-look code reads it, and it is updated even when the weight is
            // 0.
            _globeAt = (armHand != null ? armHand.position : transform.position) + Vector3.up * _globeRadius * 0.85f;
            // The last argument becomes true once the globe weight passes 0.02.
            _globe.Tick(dt, wantGlobe, armHand != null ? armHand.position : transform.position, _globeRadius, _globeW > 0.02f);
        }

        // ── Голова: плавный дрейф; при показе — к зрителю, при поиске — в глобус ──
        if (idleMotion && _head != null)
        {
            // Two sines at unrelated frequencies give a slow yaw drift of up to ±6° that does not
            // visibly repeat.
            float slowTurn = Mathf.Sin(t * 0.6f) * 4f + Mathf.Sin(t * 0.23f) * 2f;
            // Клип тела рулит головой целиком
            bool clipHead = _body != null && _body.ClipRunning && _body.FullBodyNow;
            float nod = Mathf.Sin(t * 0.5f) * 2.5f;
            // When a full-body clip drives the head, the head starts from its animated rotation
            // and drift is 0. The Euler offset is then identity, so the clip pose is kept.
            Quaternion headBase = clipHead ? _head.localRotation : _headBaseRot;
            float drift = clipHead ? 0f : 1f;
            _head.localRotation = headBase * Quaternion.Euler(nod * drift, slowTurn * drift, 0f);
            // While presenting, the head turns up to 13° toward the side chosen by bodyFacesCam.
            if (_presentW > 1e-3f) _head.Rotate(Vector3.up, (bodyFacesCam ? 1f : -1f) * 13f * _presentW, Space.World);
            // Поиск — смотрит в голограмму, что висит перед ней
            if (_globeW > 1e-3f)
            {
                Vector3 toGlobe = _globeAt - _head.position;
                Vector3 flat = Vector3.ProjectOnPlane(toGlobe, Vector3.up);
                // This is skipped when the globe is almost straight above or below the head, where
                // the flattened direction has no usable heading.
                if (flat.sqrMagnitude > 1e-6f)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, _faceFwd).normalized;
                    float inSideway = Vector3.SignedAngle(_faceFwd, flat, Vector3.up);
                    float drop = Vector3.SignedAngle(flat, toGlobe, side);
                    // Yaw and pitch toward the globe are clamped to ±38° and ±30°, then scaled by
                    // 0.62. For example, a 50° sideways offset clamps to 38° and turns the head
                    // 23.6° at full weight.
                    _head.Rotate(Vector3.up, Mathf.Clamp(inSideway, -38f, 38f) * 0.62f * _globeW, Space.World);
                    _head.Rotate(side, Mathf.Clamp(drop, -30f, 30f) * 0.62f * _globeW, Space.World);
                }
            }
        }

        // ── Моргание ──
        if (autoBlink)
        {
            _blinkTimer += dt;
            float bw = 0f;
            if (_blinkTimer > _nextBlink)
            {
                // A blink lasts 0.12 s. Its sine hump reaches full closure at 0.06 s, then the
                // timer resets and the next blink waits a random 2.5–6 s.
                float bt = (_blinkTimer - _nextBlink) / 0.12f;
                if (bt < 1f) bw = Mathf.Sin(bt * Mathf.PI);            // одно закрытие
                else { _blinkTimer = 0f; _nextBlink = Random.Range(2.5f, 6f); }
            }
            _blinkW = bw;
            Push(BlinkKeys, _blinkW);
        }

        // ── Мимика: циклически перебирает выражения с паузами ──
        if (autoEmote)
        {
            _exprTimer += dt;
            if (_exprTimer > _exprHold)
            {
                _exprTimer = 0f;
                // The cycle skips index 0, the index the event countdown returns to. For example,
                // with 5 expressions, index 4 wraps to 0 and is bumped to 1. Each expression holds
                // for emoteHold, and the pause after it for 0.4 of that.
                if (_exprPause) { _exprPause = false; _exprIdx = (_exprIdx + 1) % Exprs.Length; if (_exprIdx == 0) _exprIdx = 1; _exprHold = emoteHold; _exprHeld = 0f; Debug.Log($"[IxmeroFace] выражение: {Exprs[_exprIdx].name}"); }
                else { _exprPause = true; _exprHold = emoteHold * 0.4f; }   // пауза «лица» между гримасами
            }
        }
        // Выражение по событию: держится, пока говорит, потом гаснет
        if (_emoteLeft > 0f)
        {
            // While speaking, a non-momentary emote has its countdown refilled to EmoteTail, so it
            // only starts fading once speech stops.
            if (IsSpeaking && !_emoteMomentary) _emoteLeft = EmoteTail;
            else _emoteLeft -= dt;
            // When the countdown runs out, the expression falls back to index 0.
            if (_emoteLeft <= 0f) { _exprIdx = 0; _emoteMomentary = false; }
        }
        _exprHeld += dt;  // сколько непрерывно держит нынешнее выражение
        // Momentary emotes keep full lids. Otherwise, after LidHoldS seconds, the lid factor eases
        // over LidEaseS toward LidCapLong. For example, with a hold of 2 and an ease of 1, at 2.5
        // s it is halfway.
        float lidK = _emoteMomentary ? 1f
            : Mathf.Lerp(1f, LidCapLong, Mathf.Clamp01((_exprHeld - LidHoldS) / LidEaseS));
        // The duck reaches full strength in MouthDuckS seconds of speech and releases just as
        // fast.
        _mouthDuck = Mathf.MoveTowards(_mouthDuck, IsSpeaking ? 1f : 0f, dt / MouthDuckS);  // на речи рот выражения смягчён
        for (int e = 0; e < Exprs.Length; e++)
        {
            // Only the current expression targets 1, and only when emoting is active and not in a
            // pause. All others, and all of them during a pause, fade toward 0.
            float wT = ((autoEmote || _emoteLeft > 0f) && !_exprPause && e == _exprIdx) ? 1f : 0f;
            // Fade time has a 0.05 s floor so a zero emoteFade does not divide by zero.
            _exprW[e] = Mathf.MoveTowards(_exprW[e], wT, dt / Mathf.Max(0.05f, emoteFade));   // вдох за emoteFade
            if (_exprW[e] <= 1e-3f) continue;
            foreach (var (key, amt) in Exprs[e].parts)
            {
                float val = amt * _exprW[e];
                if (lidK < 1f && IsLidKey(key)) val *= lidK;        // долго держит — веки слабее
                if (_mouthDuck > 0f) val *= SpeechScale(key, _mouthDuck);   // речь поверх улыбки
                Push(key, val);
            }
        }

        // ── Взгляд: куда смотрит Миенора ──
        if (idleMotion)
        {
            _lookTimer += dt;
            if (_lookTimer > _nextLook)
            {
                _lookTimer = 0f;
                _nextLook = Random.Range(1.2f, 3.5f);
                // There is a 35% chance of looking straight ahead; otherwise the eyes pick a
                // random offset, with the vertical range slightly wider upward.
                _lookT = Random.value < 0.35f ? Vector2.zero
                    : new Vector2(Random.Range(-0.7f, 0.7f), Random.Range(-0.45f, 0.5f));
            }
            // While presenting strongly, this overrides the random target on every frame.
            if (_presentW > 0.3f) _lookT = new Vector2(bodyFacesCam ? 0.6f : -0.6f, 0.05f);   // презентует — к зрителю
            _look = Vector2.MoveTowards(_look, _lookT, dt * 6f);
            // The signed gaze is split into one of two opposite keys, weighted by its magnitude.
            Push(_look.x < 0f ? LookLeft : LookRight, Mathf.Abs(_look.x));
            Push(_look.y > 0f ? LookUp : LookDown, Mathf.Abs(_look.y));

            // ── Дыхание: грудь поднимается и опускается ──
            float breath = Mathf.Sin(t * 0.8f);
            // _breathIn is set to 1 when speech starts (341) and decays to 0 over 0.6
            // seconds.
            _breathIn = Mathf.MoveTowards(_breathIn, 0f, dt / 0.6f);
            // Chest weight swings between 0.02 and 0.22, plus up to 0.3 from the speech-start
            // inhale.
            Push(BreathKeys, 0.12f + 0.1f * breath + 0.3f * _breathIn);
            // The throat-in key follows the positive half of the breath sine and the throat-out
            // key the negative half, each capped at 0.25.
            Push(ThroatIn, Mathf.Max(0f, breath)*0.25f);
            Push(ThroatOut, Mathf.Max(0f, -breath)*0.25f);

            // ── Сглатывает: редкий глоток ──
            _swTimer += dt;
            if (_swTimer > _nextSwallow)
            {
                // A swallow lasts 0.9 s. tt sweeps from 0 to Length − 1, and each key peaks when
                // tt reaches its index. For example, with 3 keys at sT 0.25, tt is 0.5, so keys 0
                // and 1 each get 0.5.
                float sT = (_swTimer - _nextSwallow) / 0.9f;
                if (sT < 1f)
                {
                    // ключи горла по очереди
                    float tt = sT * (SwallowKeys.Length - 1);
                    for (int si = 0; si < SwallowKeys.Length; si++) Push(SwallowKeys[si], Mathf.Clamp01(1f - Mathf.Abs(tt - si)));
                    // The lift peaks at 0.6 in the middle of the swallow; the next one comes after
                    // a random 8–18 s.
                    Push(SwallowLift, Mathf.Sin(sT*Mathf.PI)*0.6f);
                }
                else { _swTimer = 0f; _nextSwallow = Random.Range(8f, 18f); }
            }
        }

        // ── Речь: форма рта — по дорожке фонем, открытие — по громкости ──
        bool showSpeaking = IsSpeaking && !_voicePaused;
        bool speaking = false, yawn = false;
        float level = 1f;
        // Poses are reset each frame, so only the branch below that applies sets them. Pose 0
        // means a closed mouth.
        _poseCur = 0; _poseNext = 0; _poseBlend = 0f;
        if (showSpeaking && _track != null)
        {
            // The next pose is taken OverlapFrames ahead, clamped to the last frame. Frames whose
            // pose is 0 count as silent.
            int frame = _track.At(_voice.time);
            _poseCur = _track.pose[frame];
            _poseNext = _track.pose[Mathf.Min(frame + OverlapFrames, _track.pose.Length - 1)];
            _poseBlend = OverlapMax;
            level = _track.loud[frame];
            speaking = _poseCur > 0;
        }
        else if (showSpeaking)                  // дорожки фонем нет — рот по громкости
        {
            // Without a phoneme track, VoiceLevel is amplified. For example, 0.05 × 6 × lipGain 1
            // gives 0.3, and levels at or below 0.02 count as silent.
            level = Mathf.Clamp01(VoiceLevel * 6f * lipGain);
            _poseCur = 1;
            speaking = level > 0.02f;
        }
        // Демо: без звука иногда «говорит» или зевает
        else if (demoTalk)
        {
            _talkTimer += dt;
            // A new demo event starts only when neither talk nor yawn is active and the random gap
            // has passed. About a quarter are 2.2 s yawns.
            if (_talkUntil < 0f && _yawnUntil < 0f && _talkTimer > _nextTalk)
            {
                if (Random.value < 0.25f) _yawnUntil = t + 2.2f;
                else _talkUntil = t + Random.Range(1.2f, 2.5f);
            }
            if (_talkUntil > 0f)
            {
                if (t < _talkUntil)
                {
                    // Two rectified sines give a jittery level between 0 and 1.
                    level = Mathf.Abs(Mathf.Sin(t*8f))*0.75f + Mathf.Abs(Mathf.Sin(t*3.7f))*0.25f;
                }
                else { _talkUntil = -1f; _talkTimer = 0f; _nextTalk = Random.Range(3f, 6f); }
            }
            else if (_yawnUntil > 0f)
            {
                // The yawn level is a single sine hump over 2.2 s that peaks halfway through.
                level = Mathf.Sin((1f-Mathf.Clamp01((_yawnUntil-t)/2.2f))*Mathf.PI);
                if (t >= _yawnUntil) { _yawnUntil = -1f; _talkTimer = 0f; _nextTalk = Random.Range(3f, 6f); }
            }
            speaking = _talkUntil > 0f && t < _talkUntil;
            yawn = _yawnUntil > 0f;
            if (yawn) _demoPose = 2;       // зевок: округлённые губы
            else if (speaking)
            {
                _visTimer -= dt;              // смена визем каждые 80..180 мс
                // While demo-talking, a random viseme from DemoPoses is picked every 80–180 ms.
                if (_visTimer <= 0f) { _demoPose = DemoPoses[Random.Range(0, DemoPoses.Length)]; _visTimer = Random.Range(0.08f, 0.18f); }
            }
            _poseCur = _demoPose;
        }
        // This block also runs after speech ends while the jaw is still open, so the mouth can
        // close.
        if (showSpeaking || demoTalk || _jawW > 0.001f)
        {
            // For example, at level 0.5, the lip target is 0.96 and the jaw target is 0.775; both
            // are 0 when neither speaking nor yawning.
            float lipT = speaking || yawn ? 0.92f + 0.08f * level : 0f;
            float jTarget = speaking || yawn ? 0.55f + 0.45f*level : 0f;
            if (FullBodyAvatar && !yawn)
            {
                // The full-body avatar scales the jaw by FarJawGain and caps the lips at
                // FarLipGain, except during a yawn.
                jTarget *= FarJawGain;
                lipT = Mathf.Min(FarLipGain, lipT * FarLipGain);
            }
            // Blending to the next pose happens only when it differs from the current one.
            float poseMix = _poseNext != _poseCur ? Mathf.Clamp01(_poseBlend) : 0f;
            // Mouth targets are rebuilt from 0 each frame; AimPose writes the current and next
            // poses' shares into them.
            System.Array.Clear(_mouthT, 0, _mouthT.Length);
            AimPose(_poseCur, Amp(_poseCur, lipT) * (1f - poseMix));
            AimPose(_poseNext, Amp(_poseNext, lipT) * poseMix);
            float jTargetW = (Poses[_poseCur].jaw*(1f-poseMix) + Poses[_poseNext].jaw*poseMix) * jTarget;
            // The jaw moves at 20 per second during speech or demo and at 6 per second otherwise.
            _jawW = Mathf.MoveTowards(_jawW, jTargetW,
                dt * (showSpeaking || demoTalk ? 20f : 6f));   // вне речи рот закрывается медленнее

            float spd = Mathf.Lerp(Poses[_poseCur].speed, Poses[_poseNext].speed, poseMix);
            for (var i = 0; i < _mouthW.Length; i++)
            {
                float aim = Mathf.Clamp01(_mouthT[i]);
                // Opening uses the pose's speed. Closing uses the larger of that speed and the
                // key's own release rate, times 0.55, so keys close more gently than they open.
                float rate = aim > _mouthW[i] ? spd : Mathf.Max(spd, _mouthRelease[i]) * 0.55f;
                _mouthW[i] = Mathf.MoveTowards(_mouthW[i], aim, dt * rate);
                Push(_mouthKeys[i], _mouthW[i]);
            }
            // Лоб в такт ударениям речи
            float loudT = showSpeaking ? Mathf.Clamp01(VoiceLevel * 5f) : 0f;
            // This is a frame-rate independent moving average of loudness with a time constant of
            // about 1.4 s.
            _speechAvg = Mathf.Lerp(_speechAvg, loudT, 1f - Mathf.Exp(-0.7f * dt));
            // An accent fires when loudness exceeds 1.2 times the average. For example, with an
            // average of 0.3 and a loudness of 0.5, the accent is (0.5 − 0.36) × 4 = 0.56.
            float accent = Mathf.Clamp01((loudT - _speechAvg * 1.2f) * 4f);
            // Accents rise at 5 per second and fall at 1.6 per second, so brow raises linger after
            // a stressed syllable.
            _browAccent = Mathf.MoveTowards(_browAccent, accent, dt * (accent > _browAccent ? 5f : 1.6f));
            float browT = speaking ? 0.1f + 0.55f * _browAccent : 0f;
            _browW = Mathf.MoveTowards(_browW, browT, dt * 3f);
            Push(BrowRaiseKeys, _browW);
        }
        if (speaking)
        {
            if (!_wasTalking)   // заговорила — первый звук вдохом
            {
                // The inhale plays only after more than 0.45 seconds of silence.
                if (_silenceFor > 0.45f) _breathIn = 1f;
                // и моргнуть в начале фразы
                if (_blinkTimer > 1.2f) _nextBlink = _blinkTimer;
            }
            // Any speaking frame restarts the silence count that gates the start-of-phrase inhale.
            _silenceFor = 0f;
        }
        else _silenceFor += dt;
        _wasTalking = speaking;
        if (_jawBone != null)
        {
            // The jaw is reset to its base rotation every frame, then opened around the head's
            // right axis, or the root's if there is no head.
            _jawBone.localRotation = _jawBaseRot;
            if (_jawW > 0.001f) _jawBone.Rotate(_head != null ? _head.right : transform.right, jawOpenDegrees * _jawW, Space.World);
        }

        // Походка — только пока тело свободно
        bool bodyCramped = _body != null && !_body.Walking && Time.time < _bodyUntil;
        bool bodyAvatarLive = _body != null && _body.Living;
        // «Походить»: перезапуск не чаще раза в 2 с
        if (FullBodyAvatar && walkAlways && !bodyAvatarLive && !bodyCramped && Time.time > _walkKeep)
        {
            // A positive return from BodyGesture means the walk started. If it fails, walking is
            // switched off for good and a warning is logged.
            if (BodyGesture("walk", 4f, true) > 0f) _walkKeep = Time.time + 2f;
            else { walkAlways = false; Debug.LogWarning("[IxmeroFace] нет Resources/Anim/Walk.anim — ходить нечем"); }
        }
        // Все веса лица за кадр — одним проходом
        Flush();

        // ════════════════════════════════════════════════════════════════
        //  ПЕРЕХОД «ПОКАЗ ⇄ 3D-ВИД» — веса
        // ════════════════════════════════════════════════════════════════
        float blend = twoStates ? Mathf.SmoothStep(0f, 1f, _blend) : 0f;

        if (_wireMat != null)
        {
            // The wire intensity blends from head to body values with the smoothed blend, using
            // the dot values in the code look, and is scaled by StageGlow.
            _wireMat.SetFloat("_Intensity", (CodeLook ? Mathf.Lerp(DotGlowHead, DotGlowBody, blend) : Mathf.Lerp(WireGlowHead, WireGlowBody, blend)) * StageGlow);
            _wireMat.SetColor("_Color", CodeLook ? CodeDot : wireColor);
            if (CodeLook) _wireMat.SetColor("_HaloColor", CodeGlow);
        }
        DriveRain(blend);

        // Кожа: в 3D ярче, ободок слабее
        float bright = Mathf.Lerp(1f, 0.7f, blend) * StageGlow;
        // Rim dimming moves from the hologram value to the 3D value as the blend rises.
        float rim = Mathf.Lerp(RimDimHead, RimDimBody, blend);
        foreach (var m in _skinMats)
        {
            if (m == null) continue;
            m.SetFloat("_Brightness", skinBrightness * bright);
            m.SetFloat("_RimStrength", rimStrength * rim * (WhiteGlowLook ? 0.35f : 1f));
            // Ambient is taken from the first look flag that is set, in the order white glow,
            // futuristic, full-body; otherwise it is 0.35.
            m.SetFloat("_Amb", WhiteGlowLook ? 0.28f : futuristic ? 0.45f : FullBodyAvatar ? 0.62f : 0.35f);
            m.SetFloat("_RimPower", rimPower);
            m.SetFloat("_TexInfluence", WhiteGlowLook ? 0f : texDetail);
            m.SetFloat("_Natural", futuristic ? 0f : 1f);
            m.SetColor("_Tint", WhiteGlowLook ? new Color(0.72f,0.73f,0.76f) : CodeLook ? CodeSkin : futuristic ? skinColor : HoloTint);
            m.SetColor("_RimColor", WhiteGlowLook ? Color.white : CodeLook ? CodeRim : RimCol);
            // The code look overrides the texture influence and rim strength set above, so this
            // has to come after those calls.
            if (CodeLook) { m.SetFloat("_TexInfluence", 0f); m.SetFloat("_RimStrength", rimStrength * rim * 0.1f); }
        }
        foreach (var m in _eyeMats) { if (m != null) m.SetColor("_Tint", WhiteGlowLook ? new Color(0.82f,0.86f,0.9f) : CodeLook ? CodeEye : EyeTint); }
        foreach (var m in _teethMats)
        {
            if (m == null) continue;
            m.SetColor("_Tint", WhiteGlowLook ? new Color(0.7f,0.72f,0.75f) : CodeLook ? CodeTeeth : TeethTint);
            // Teeth keep 0.6 texture influence except in the code and white-glow looks.
            m.SetFloat("_TexInfluence", CodeLook || WhiteGlowLook ? 0f : 0.6f);   // под кодом — гладкая
            m.SetColor("_RimColor", WhiteGlowLook ? Color.white : CodeLook ? CodeRim : RimCol);
        }
        // The wire renderer is toggled only when its state differs from showWire.
        if (_wireSmr != null && _wireSmr.enabled != showWire) _wireSmr.enabled = showWire;

        // Срез снизу: в голограмме — по линии шеи, в 3D — от ног
        float cut = _clipFeetY;
        if (twoStates && !FullBodyAvatar)
        {
            float hY = _head != null ? _head.position.y - _headRefY : 0f;   // голова сдвинулась — срез за ней
            // In the hologram, the cut sits at the neckLine fraction between feet and top, shifted
            // by how far the head has moved. For example, with feet at 0, top at 1.8 and neckLine
            // 0.8, it is 1.44. The blend then lowers it to the feet.
            float cutIn = Mathf.Lerp(_clipFeetY, _clipTopY, neckLine) + hY;
            cut = Mathf.Lerp(cutIn, _clipFeetY, Mathf.SmoothStep(0f, 1f, _blend));
        }

        // The fade band is 2% of the model height (0.036 for a height of 1.8), with a floor of
        // 0.001.
        float edgeBand = Mathf.Max(0.001f, (_clipTopY - _clipFeetY) * 0.02f);
        // Плоскость среза наклонена вместе с шеей
        Vector3 up=Vector3.up;
        if(Mathf.Abs(neckTilt)>0.01f)
        {
            // The plane normal leans along the face's forward axis by tan(neckTilt); a 10° tilt
            // leans it by about 0.176 before normalizing.
            Vector3 n=Vector3.up-_faceFwd*Mathf.Tan(neckTilt*Mathf.Deg2Rad);
            up=n.normalized;
        }
        Vector3 bcen = _boundsRef != null ? _boundsRef.bounds.center : transform.position;
        // The plane offset is the dot of the normal with a point at cut height under the bounds
        // centre, so a tilted plane pivots there.
        float cutD=Vector3.Dot(new Vector3(bcen.x,cut,bcen.z),up);
        // The edge glow ramps up in 0.25 s during a transition and fades the same way afterward.
        _edgeGlow = Mathf.MoveTowards(_edgeGlow, _morphing ? 1f : 0f, dt * 4f);   // кромка светится во время перехода
        float sweepY = Mathf.Lerp(_clipFeetY, _clipTopY, SweepAt);
        float sweepWide = Mathf.Max(0.02f, (_clipTopY - _clipFeetY) * 0.09f);
        foreach (var m in _clipMats)
        {
            if (m == null) continue;
            m.SetFloat("_ClipMinY", cutD);
            m.SetVector("_ClipNrm", up);
            m.SetFloat("_ClipFade", edgeBand);
            m.SetFloat("_EdgeGlow", _edgeGlow * 2.5f);
            m.SetFloat("_SweepY", sweepY);
            m.SetFloat("_SweepWide", sweepWide);
            m.SetFloat("_SweepGlow", SweepGlow);
        }
        DriveDust(cut);
         // The wardrobe gets the same cut height as the body materials.
         _wardrobe.CutBelow(cut);     // костюм срезается по той же линии

        // ── Bloom: выключен в оригинальном облике и в чужом ──
        if (_bloom != null)
        {
            bool bloomOff = CurrentLook == Look.Original || Foreign;
            _bloom.active = bloom && !bloomOff;
            // Aspect ratio is mapped so that 9:16 portrait gives 0 and square or wider gives 1.
            float viz = Screen.height > 0 ? Mathf.InverseLerp(0.5625f, 1f, (float)Screen.width / Screen.height) : 0f;
            // The threshold follows the larger of the 3D blend and the screen-shape factor, while
            // the intensity follows the blend alone and is 0 in the hologram state.
            float glowT = Mathf.Max(blend, viz);
            _bloom.tint.value = WhiteGlowLook ? Color.white : CodeLook ? CodeGlow : RimCol;
            _bloom.intensity.value = bloomIntensity * Mathf.Lerp(0f, 0.7f, blend);
            _bloom.threshold.value = WhiteGlowLook ? BloomThreshBody : Mathf.Lerp(BloomThreshHead, BloomThreshBody, glowT);
        }
    }

    public bool Warming { get; set; }

    /// <summary>
    /// Dark reports whether the last Flicker call hid the model.
    /// </summary>
    public bool Dark => _flickerOff;
    void Flicker()
    {
        bool off = false;
        // During warm-up, Perlin noise on unscaled time hides the model whenever it falls below
        // 0.38, so the flicker ignores the time scale.
        if (Warming)
            off = Mathf.PerlinNoise(Time.unscaledTime * 6f, 0.37f) < 0.38f;
        // Renderers are touched only when the state changes. When warming stops, off is false and
        // they are shown again once.
        if (off == _flickerOff) return;
        _flickerOff = off;
        if (_model == null) return;
        // The true argument makes this include inactive children, so renderers that become active
        // later are covered too.
        foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            r.forceRenderingOff = off;
    }

    // LateUpdate — после Animator
    void LateUpdate()
    {
        Flicker();
        // This runs after animation, so it copies the final face weights. Wire shapes whose map
        // entry is negative are left unchanged.
        if (_wireSmr != null && _wireToFace != null)
        {
            for (int i = 0; i < _wireToFace.Length; i++)
                if (_wireToFace[i] >= 0) _wireSmr.SetBlendShapeWeight(i, _faceSmr.GetBlendShapeWeight(_wireToFace[i]));
        }
        UpdateMedicalCrossPreview();
        if (aimCamera) AimCamera();
    }

    void BuildMedicalCrossPreview()
    {
        // The preview needs the model, the head and eye bounds; without them nothing is created.
        if (_model == null || _head == null || !_hasEyes) return;
        var go = new GameObject("IxmeroMedicalCrossPreview");
        go.transform.SetParent(_model.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = MedicalCrossMesh();
        var renderer = go.AddComponent<MeshRenderer>();
        var shader = Shader.Find("Ixmero/MedicalCross");
        if (shader == null)
        {
            Debug.LogError("[IxmeroFace] шейдер Ixmero/MedicalCross не найден");
            // If the shader is missing, the new object is destroyed so no empty renderer stays
            // under the model.
            Destroy(go);
            return;
        }
        renderer.sharedMaterial = new Material(shader) { name = "IxmeroMedicalCrossMat" };
        // The cross size is 38% of the eye bounds' diagonal, with a minimum of 0.035.
        float scale = Mathf.Max(0.035f, _eyesB.size.magnitude * 0.38f);
        // The forehead is probed 1.25 sizes above the centre of the eye bounds, and surfaceForward
        // returns the direction the cross faces there.
        Vector3 foreheadCenter = ForeheadSurface(_eyesB.center + Vector3.up * scale * 1.25f, scale, out Vector3 surfaceForward);
        // The position and rotation are stored in head space so the cross can be re-placed as the
        // head moves.
        _medicalCrossHeadPosition = _head.InverseTransformPoint(foreheadCenter);
        _medicalCrossHeadRotation = Quaternion.Inverse(_head.rotation) * Quaternion.LookRotation(surfaceForward, Vector3.up);
        go.transform.localScale = Vector3.one * scale;
        _medicalCross = go;

        var eyeShader = Shader.Find("Ixmero/ThirdEye");
        if (eyeShader != null)
        {
            var eye = new GameObject("IxmeroThirdEyePreview");
            eye.transform.SetParent(_model.transform, false);
            eye.AddComponent<MeshFilter>().sharedMesh = ThirdEyeMesh();
            var eyeRenderer = eye.AddComponent<MeshRenderer>();
            eyeRenderer.sharedMaterial = new Material(eyeShader) { name = "IxmeroThirdEyeMat" };
            // The third eye is scaled from the same size, narrower than it is tall.
            eye.transform.localScale = new Vector3(scale * 0.6f, scale * 1.1f, scale * 0.9f);
            _thirdEye = eye;
        }
        else Debug.LogError("[IxmeroFace] шейдер Ixmero/ThirdEye не найден");

        // RefreshMedicalCross runs once after both objects exist.
        RefreshMedicalCross();
    }
}
}
