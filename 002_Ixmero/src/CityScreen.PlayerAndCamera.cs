/*
 * Drives the city screen each frame. Update calls Ask or AskOffice on a timer and moves the
 * ambient walkers and idlers. It then reads input, moves the player, moves the camera and places
 * labels, in that order, so labels are projected with the same frame's camera pose. HandleInput
 * turns touches, mouse and keys into a stick vector, look angles (_yaw, _pitch) and a zoom
 * distance (_wantDist); MovePlayer and MoveCamera read these, plus _keyWalk and _walkSpeed. The
 * player's NavMeshAgent is moved either directly with Move or by SetDestination toward a clicked
 * point or door, and reaching a building opens its card. The static helpers at the end load,
 * measure, place and cache models and materials.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Ixmero {
    /// <summary>
    /// Город: камера от уровня улицы до вида сверху. Игрок ходит по кварталу между офисами.
    /// Кнопки этого экрана, мышь и джойстик.
    /// </summary>
    public partial class CityScreen : MonoBehaviour {
        /// <summary>
        /// Creates the player only once, near _hq.door, but reapplies the layer on every call so
        /// Click's layer-masked raycast hits the whole model. In edit mode it stops there. In play
        /// mode it adds an agent only if the mesh lies within 6 units, then warps onto the nearest
        /// point within 30 units so isOnNavMesh holds before the agent is used.
        /// </summary>
        void PlacePlayer() {
            if (_player == null) {
                (_player, _playerAn) = Person("character-male-e", "idle", 2.275f);
                _player.SetParent(_world, false);
                _player.name = "Player";
                // The spawn point is 0.8 units along +x and -z from the headquarters door.
                _player.position = _hq.door + new Vector3(0.8f, 0, -0.8f);
            }
            SetLayer(_player);
            // Игрока ведёт навигационный агент
            if (!Application.isPlaying) return;
            if (_agent == null && NavMesh.SamplePosition(_player.position, out var hit, 6f, ~0)) {
                _agent = _player.gameObject.AddComponent<NavMeshAgent>();
                _agent.radius = 0.35f;
                _agent.height = 2.34f;
                _agent.speed = 5f;
                _agent.acceleration = 30f;
                _agent.angularSpeed = 900f;
                _agent.stoppingDistance = 0.2f;
                _agent.autoBraking = true;
                // With avoidance off, the player's agent does not steer around other agents.
                _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            }
            // Агента ставим на ближайшую точку меша
            if (_agent != null && NavMesh.SamplePosition(_player.position, out var onIt, 30f, ~0)) _agent.Warp(onIt.position);
        }

        /// <summary>
        /// A negative idx means the headquarters and 0..Count-1 an office; any other index, or a
        /// missing agent, does nothing. The target is the nearest mesh point within 4 units of the
        /// door; if there is none, _goal stays unchanged. MovePlayer later reads _goal to open the
        /// card on arrival.
        /// </summary>
        void GoTo(int idx) {
            if (_agent == null) return;
            var o = idx < 0 ? _hq : idx < _offices.Count ? _offices[idx] : null;
            if (o == null) return;
            HideCard();
            // Идём к ближайшей к двери точке меша
            if (NavMesh.SamplePosition(o.door, out var hit, 4f, ~0)) {
                if (_overview) SetOverview(false);
                _agent.SetDestination(hit.position);
                _goal = idx;
            }
        }

        void Update() {
            if (!_open || _content == null) return;
            // Caps the step at 0.05 s so a stalled frame does not teleport walkers or the camera.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float t = Time.time;
            if (_pollAt <= Time.unscaledTime) {
                // Polling runs on unscaled time: every 3 s inside and every 4 s outside.
                _pollAt = Time.unscaledTime + (_inside ? 3f : 4f);
                if (_inside && _inKind == "office") AskOffice(); else Ask();
            }
            foreach (var fn in _anim) fn(t, dt);
            foreach (var w in _walkers) {
                if (w.r == null) continue;
                if (w.pause > 0) w.pause -= dt;
                else {
                    // Dividing by the segment length makes speed mean units per second. With ends
                    // 10 apart and speed 2, t changes by 0.2 per second, so one leg takes 5 s. The
                    // 0.1 floor avoids dividing by zero when a equals b.
                    w.t += w.dir * dt * w.speed / Mathf.Max(0.1f, Vector3.Distance(w.a, w.b));
                    // At either end t is clamped back into 0..1, the direction flips and the
                    // walker stands still for 0.8 s.
                    if (w.t >= 1f || w.t <= 0f) { w.t = Mathf.Clamp01(w.t); w.dir *= -1; w.pause = 0.8f; }
                }
                var p = Vector3.Lerp(w.a, w.b, w.t);
                // Animated walkers switch between the idle and walk clips; unanimated ones hop up
                // to 0.08 units instead, offset by their phase ph.
                if (w.an != null) Play(w.an, w.pause > 0 ? "idle" : "walk");
                else p.y += Mathf.Abs(Mathf.Sin(t * 9f + w.ph)) * 0.08f;
                w.r.localPosition = p;
                // Faces the direction of travel, flattened to the ground; near-zero segments keep
                // the old rotation.
                var face = w.dir > 0 ? w.b - w.a : w.a - w.b;
                if (face.sqrMagnitude > 0.001f) w.r.localRotation = Quaternion.LookRotation(new Vector3(face.x, 0, face.z));
            }
            // Only idlers without an animation are moved: waiting ones bounce up to 0.25 units,
            // the rest sway by 0.02.
            foreach (var id in _idlers) {
                if (id.an != null || id.r == null) continue;
                var p = id.r.localPosition;
                p.y = id.wait ? Mathf.Abs(Mathf.Sin(t * 4f + id.ph)) * 0.25f : Mathf.Sin(t * 1.5f + id.ph) * 0.02f;
                id.r.localPosition = p;
            }
            // Input must run before MovePlayer and MoveCamera, which read _keyWalk, _walkSpeed,
            // _mvY and _lookId set during input.
            HandleInput(dt);
            MovePlayer(dt);
            MoveCamera(dt);
            PlaceLabels();
            if (_inside) InsideTick(t, dt);
            DoorCheck();
        }

        /// <summary>
        /// Escape calls Back and skips the rest of the frame's input. Every touch that is held or
        /// just released becomes a pointer in _ptrs. Only when no touch is present is one mouse
        /// pointer added, with id -1 for the left button and -2 for the right. Each pointer then
        /// goes to the stick, to looking or to a pinch, and a tap without a drag becomes a Click.
        /// </summary>
        void HandleInput(float dt) {
            var kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Back(); return; }

            // Всё, что касается экрана прямо сейчас: пальцы, а без них — мышь
            _ptrs.Clear();
            var tss = Touchscreen.current;
            var mouse = Mouse.current;
            if (tss != null) foreach (var c in tss.touches) {
                // Released touches are kept for this one frame so the stick and look handlers see
                // ended and can finish.
                bool up = c.press.wasReleasedThisFrame;
                if (!c.press.isPressed && !up) continue;
                _ptrs.Add(new Ptr { id = c.touchId.ReadValue(), pos = c.position.ReadValue(),
                    delta = c.delta.ReadValue(), began = c.press.wasPressedThisFrame, ended = up });
            }
            if (_ptrs.Count == 0 && mouse != null) {
                bool l = mouse.leftButton.isPressed, r = mouse.rightButton.isPressed;
                // The mouse pointer ends only when neither button is still held, so releasing one
                // of two held buttons keeps the drag going.
                if (l || r || mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame)
                    _ptrs.Add(new Ptr { id = r || mouse.rightButton.wasReleasedThisFrame ? -2 : -1,
                        pos = mouse.position.ReadValue(), delta = mouse.delta.ReadValue(),
                        mouse = true, began = mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame,
                        ended = (mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame) && !l && !r });

                // Колесо — отдалить/приблизить. Колесо отдаёт щелчками по 120,
                // тачпад — мелко и часто
                float sc = mouse.scroll.ReadValue().y;
                // A wheel notch reports 120, so values of 30 and above are divided by 120. One
                // notch up gives k = 0.88 (closer) and one notch down about 1.136. A small
                // touchpad value such as 2 is used as the exponent directly, giving about 0.77.
                // Zoom then clamps to 7..32 on the street or 30..MaxDist in the overview.
                if (Mathf.Abs(sc) > 0.01f && !OverUi(mouse.position.ReadValue()))
                    Zoom(Mathf.Pow(0.88f, Mathf.Abs(sc) >= 30f ? sc / 120f : sc));
            }
            // Пальца джойстика больше нет — отпустили
            if (_stickId != None && !_ptrs.Exists(p => p.id == _stickId)) StickRelease();
            if (_lookId != None && !_ptrs.Exists(p => p.id == _lookId)) _lookId = None;

            int n = 0; Ptr a = default, b = default;
            // Counts live pointers other than the stick finger and keeps the first two as a and b.
            foreach (var p in _ptrs) if (p.id != _stickId && !p.ended) { if (n == 0) a = p; else if (n == 1) b = p; n++; }
            if (n >= 2) {
                float d = Vector2.Distance(a.pos, b.pos);
                // The factor is the old distance over the new one: fingers spreading from 200 to
                // 250 px give 0.8, which moves the camera closer. On the first two-finger frame
                // _pinch is 0, so only the distance is recorded. The floor of 1 avoids dividing by
                // zero.
                if (_pinch > 0) Zoom(_pinch / Mathf.Max(1f, d));
                _pinch = d;
                _lookId = None; // второй палец — уже не обзор, а щипок
            } else _pinch = 0;

            foreach (var p in _ptrs) {
                if (p.began && !OverUi(p.pos)) {
                    // Нажатие в зоне джойстика — джойстик, иначе — взгляд
                    if (!_overview && _stickId == None && p.id != -2 && InStickZone(p.pos, p.mouse)) {
                        _stickId = p.id; _stickMoved = false; _stick = Vector2.zero;
                        // With the mouse the stick stays in place and its centre is the origin; a
                        // finger instead moves the stick base under itself.
                        if (p.mouse) { _stickAt = (Vector2)_stickBase.position; }
                        else { _stickAt = p.pos; _stickBase.position = p.pos; }
                    }
                    else if (_lookId == None && n < 2) { _lookId = p.id; _lookPress = p.pos; _lookDragged = false; }
                }
                if (p.id == _stickId) {
                    // StickR is in canvas units, so it is scaled to pixels. A finger 2r from the
                    // origin is clamped to full deflection 1, and the knob is then placed back in
                    // canvas units.
                    float r = StickR * _canvas.scaleFactor;
                    var off = p.pos - _stickAt;
                    // After 10 px the press counts as a stick drag; a finger lifted before that is
                    // treated as a tap and sent to Click.
                    if (off.magnitude > 10) _stickMoved = true;
                    _stick = Vector2.ClampMagnitude(off / r, 1f);
                    _stickKnob.anchoredPosition = _stick * StickR;
                    if (p.ended) { if (!_stickMoved && !p.mouse) Click(p.pos); StickRelease(); }
                }
                else if (p.id == _lookId) {
                    // An 8 px move turns a press into a look drag; until then it may still end as
                    // a click.
                    if ((p.pos - _lookPress).magnitude > 8) _lookDragged = true;
                    if (_lookDragged && !p.ended) {
                        // Взгляд — куда потянули
                        float k = 180f / Mathf.Max(400, Screen.height);
                        _yaw += p.delta.x * k;
                        _pitch = Mathf.Clamp(_pitch - p.delta.y * k, PitchMin, PitchMax);
                        // MoveCamera uses this time to hold off auto-rotation for 1.5 s after any
                        // manual look.
                        _lookAtT = Time.time;
                    }
                    if (p.ended) { if (!_lookDragged) Click(p.pos); _lookId = None; }
                }
            }

            // Джойстик и клавиатура — вместе
            var v = _stick;
            if (kb != null) {
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) v.y += 1;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) v.y -= 1;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) v.x += 1;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) v.x -= 1;
            }
            // Stick and keys add together; clamping keeps diagonal and combined input at magnitude
            // 1 or less.
            v = Vector2.ClampMagnitude(v, 1f);
            _mvY = v.y;

            _keyWalk = false; _walkSpeed = 0;
            // Direct walking needs an agent on the mesh and input of squared length above 0.02, a
            // magnitude of about 0.14.
            if (_agent != null && _agent.isOnNavMesh && v.sqrMagnitude > 0.02f) {
                if (_overview) SetOverview(false); // пошёл — обзор сверху больше не нужен
                // The camera sits in the _yaw direction from its target, so yaw + 180 points away
                // from the camera and yaw + 270 to its right. For yaw 0, forward is -z and right
                // is -x.
                var fwd = Quaternion.Euler(0, _yaw + 180, 0) * Vector3.forward;
                var right = Quaternion.Euler(0, _yaw + 270, 0) * Vector3.forward;
                var dir = (fwd * v.y + right * v.x).normalized;
                // Drops any path from a click so it does not steer against the manual movement.
                if (_agent.hasPath) _agent.ResetPath();
                // Speed never falls below 35% of the agent speed: with speed 5, a stick tilt of
                // 0.2 still walks at 1.75.
                _walkSpeed = _agent.speed * Mathf.Max(0.35f, v.magnitude);
                _agent.Move(dir * _walkSpeed * dt);
                // Turns toward the walk direction with smoothing that does not depend on frame
                // rate.
                _player.rotation = Quaternion.Slerp(_player.rotation, Quaternion.LookRotation(dir), 1 - Mathf.Exp(-14 * dt));
                _keyWalk = true; _goal = None;
                if (!_inside) HideCard(); // сам пошёл — карточка больше не к месту
            }
        }

        /// <summary>
        /// Clears the stick state first; the widget reset is skipped when the stick widgets do not
        /// exist.
        /// </summary>
        void StickRelease() {
            _stickId = None; _stick = Vector2.zero;
            if (_stickBase == null) return;
            _stickBase.anchoredPosition = StickHome;
            _stickKnob.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// The mouse radius of 169 is in canvas units and is converted to pixels by the canvas
        /// scale factor.
        /// </summary>
        bool InStickZone(Vector2 pos, bool mouse) {
            // Мышь — только у самого джойстика; палец — в левой нижней части экрана
            if (mouse) return Vector2.Distance(pos, _stickBase.position) < 169f * _canvas.scaleFactor;
            // Screen coordinates start at the bottom-left, so this is the left 45% of the width
            // and the bottom 60% of the height.
            return pos.x < Screen.width * .45f && pos.y < Screen.height * .6f;
        }

        /// <summary>
        /// A hit from any raycaster of the current EventSystem counts as UI; without an EventSystem
        /// nothing does. The static _uiHits list is reused on every call.
        /// </summary>
        static bool OverUi(Vector2 pos) {
            var es = EventSystem.current;
            if (es == null) return false;
            _uiHits.Clear();
            es.RaycastAll(new PointerEventData(es) { position = pos }, _uiHits);
            return _uiHits.Count > 0;
        }

        // k<1 — ближе, k>1 — дальше. В обзоре даль шире: глянуть на весь квартал целиком
        void Zoom(float k) { _wantDist = Mathf.Clamp(_wantDist * k, _overview ? 30f : 7f, _overview ? MaxDist : 32f); }

        /// <summary>
        /// These limits are in degrees: the overview allows -15..80 and the street 6..62.
        /// HandleInput clamps pitch to them on each look drag.
        /// </summary>
        float PitchMin { get { return _overview ? -15f : 6f; } }
        float PitchMax { get { return _overview ? 80f : 62f; } }

        // Вид сверху и взгляд на улице — две разные картины
        void SetOverview(bool on) {
            // Follow is always set to the opposite of the overview. Turning the overview on sets
            // the distance to 2.35 × _viewR and raises pitch to at least 38; turning it off sets
            // WalkDist and pitch 24. These distances are assigned directly, not through Zoom. For
            // comparison, a _viewR of 50 gives MaxDist 160.
            _overview = on; _follow = !on;
            if (on) { _wantDist = _viewR * 2.35f; _pitch = Mathf.Max(_pitch, 38f); }
            else { _wantDist = WalkDist; _pitch = 24f; }
            // Highlights the 3D button while the overview is on.
            if (_btn3d != null) _btn3d.color = on ? new Color(.23f, .55f, .87f, .92f) : new Color(.08f, .1f, .14f, .55f);
            // Джойстик только на улице: в обзоре ходить нечем
            if (_stickBase != null) { StickRelease(); _stickBase.gameObject.SetActive(!on); }
            HideCard();
        }

        /// <summary>
        /// Holds the marker sprite that Dot builds once.
        /// </summary>
        static Sprite _dot;

        // Мягкий круг — яркие точки-маркеры зданий
        static Sprite Dot() {
            if (_dot != null) return _dot;
            // Builds a 128×128 RGBA texture without mipmaps, measuring each pixel from its centre
            // (+0.5).
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64, 64));
                    // Alpha is 63 minus the distance from the centre, clamped. Pixels within 62
                    // are opaque, one at 62.5 is half clear and those beyond 63 are clear, so the
                    // edge fades over one pixel.
                    t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(63f - d)));
                }
            // Apply uploads the pixels; the sprite's pivot is its middle.
            t.Apply();
            return _dot = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
        }

        // Как далеко можно отдалить камеру в обзоре
        float MaxDist { get { return Mathf.Max(140f, _viewR * 3.2f); } }

        // Клик по зданию — идти к нему; иначе — в точку на земле
        void Click(Vector2 screen) {
            var ray = _cam.ScreenPointToRay(screen);
            // Only the Layer mask is tested, up to 3000 units. Inside, the hit goes to ClickInside
            // first; outside, a collider found in _pick sends the player to that building.
            if (Physics.Raycast(ray, out var hit, 3000, 1 << Layer)) {
                if (_inside && ClickInside(hit)) return;
                if (!_inside && _pick.TryGetValue(hit.collider, out int idx)) { GoTo(idx); return; }
            }
            // Мимо дома: точка, где луч пересекает землю
            if (_agent == null || Mathf.Abs(ray.direction.y) < 0.0001f) return;
            // Otherwise the ray meets the plane y = 0.12. From origin height 20.12 with direction
            // y -0.5, along = 40. An along of 0 or less means the plane lies behind the ray.
            var along = (0.12f - ray.origin.y) / ray.direction.y;
            if (along <= 0) return;
            // Snaps to the mesh within 3 units, so clicks far off the mesh do nothing. Clearing
            // _goal means no card opens on arrival.
            if (NavMesh.SamplePosition(ray.origin + ray.direction * along, out var p, 3f, ~0)) {
                if (_overview) SetOverview(false);
                HideCard();
                _agent.SetDestination(p.position);
                _goal = None;
            }
        }

        // Анимация шага и приход к цели
        void MovePlayer(float dt) {
            if (_agent == null || !_agent.isOnNavMesh) return;
            // Manual walking uses the speed from HandleInput; otherwise the agent's velocity
            // decides.
            float sp = _keyWalk ? _walkSpeed : _agent.velocity.magnitude;
            Play(_playerAn, sp > .3f ? "walk" : "idle");
            // The walk clip plays at speed / 3.2, clamped to 0.6..1.6; at speed 5 that is about
            // 1.56.
            if (_playerAn != null && _playerAn["walk"] != null)
                _playerAn["walk"].speed = Mathf.Clamp(sp / 3.2f, .6f, 1.6f);
            // Arrival counts once the path is ready and 0.4 units or less remain. _goal is cleared
            // first, so the card opens only once.
            if (_goal != None && !_agent.pathPending && _agent.remainingDistance <= 0.4f) {
                var o = _goal < 0 ? _hq : _goal < _offices.Count ? _offices[_goal] : null;
                _goal = None;
                if (o != null) {
                    // At the headquarters the player faces the world origin; at an office it faces
                    // the office top. Both directions are flattened to the ground.
                    var d = (o == _hq ? Vector3.zero : o.top) - _player.position; d.y = 0;
                    if (d.sqrMagnitude > 0.01f) _player.rotation = Quaternion.LookRotation(d);
                    ShowCard(o);
                }
            }
        }

        // Камера за игроком, в обзоре — над кварталом.
        // Пока игрок идёт, камера сама заходит ему за спину
        void MoveCamera(float dt) {
            // When following, the camera aims 1.4 units above the player. Otherwise it aims at
            // _viewC, raised by -10 at pitch -15 or lower up to +2 at pitch 25 or higher; for
            // example, -4 at pitch 5.
            var target = _follow && _player != null
                ? _player.position + Vector3.up * 1.4f
                : _viewC + Vector3.up * Mathf.Lerp(-10f, 2f, Mathf.InverseLerp(-15f, 25f, _pitch));
            // This smoothing factor does not depend on frame rate: at dt 0.05 it closes about 22%
            // of the remaining gap.
            float k = 1 - Mathf.Exp(-5 * dt);
            // Auto-rotation runs only on the street, with no look drag, 1.5 s after the last
            // manual look, and while moving faster than 0.3.
            if (_follow && !_overview && _player != null && _agent != null && _lookId == None
                && Time.time - _lookAtT > 1.5f && (_keyWalk ? _walkSpeed : _agent.velocity.magnitude) > .3f)
                // Пятится назад — камеру не разворачиваем
                if (!_keyWalk || _mvY > -0.2f) {
                    var bk = _player.forward;
                    // Picks the yaw whose offset points opposite the player's forward, which puts
                    // the camera behind the player.
                    float toYaw = Mathf.Atan2(-bk.x, -bk.z) * Deg;
                    _yaw = Mathf.LerpAngle(_yaw, toYaw, 1 - Mathf.Exp(-2.2f * dt));
                }
            // Inside, yaw is brought into -180..180 and limited to ±75.
            if (_inside) _yaw = Mathf.Clamp(Mathf.DeltaAngle(0, _yaw), -75f, 75f);
            _camTarget = Vector3.Lerp(_camTarget, target, k);
            _dist = Mathf.Lerp(_dist, _wantDist, k);
            const float d = Mathf.Deg2Rad;
            // This is a spherical offset: yaw 0 and pitch 0 put the camera _dist along +z from its
            // target, and pitch 90 puts it straight above.
            var off = new Vector3(Mathf.Sin(_yaw * d) * Mathf.Cos(_pitch * d), Mathf.Sin(_pitch * d), Mathf.Cos(_yaw * d) * Mathf.Cos(_pitch * d)) * _dist;
            _cam.transform.position = _camTarget + off;
            _cam.transform.LookAt(_camTarget);
            // В портретной ориентации угол зрения шире
            _cam.fieldOfView = _cam.aspect < 1f ? 50f : 36f;
            // Купол неба — вместе с камерой
            _skyDome.position = _cam.transform.position;
        }

        // Подписи над домами: следуют за ними на экране, вдали — мельче
        void PlaceLabels() {
            // Labels shrink to 0.8 once the camera distance reaches 70.
            bool near = _dist < 70f;
            foreach (var l in _labels) {
                var s = _cam.WorldToScreenPoint(l.pos);
                // A label shows only when it is in front of the camera and within 100 px beyond
                // the screen edges. SetActive is called only when that changes.
                bool on = s.z > 0 && s.x > -100 && s.x < Screen.width + 100 && s.y > -100 && s.y < Screen.height + 100;
                if (l.rt.gameObject.activeSelf != on) l.rt.gameObject.SetActive(on);
                if (!on) continue;
                l.rt.position = new Vector3(s.x, s.y, 0);
                float sc = near ? 1f : .8f;
                l.rt.localScale = Vector3.one * sc;
            }
        }

        /// <summary>
        /// Loads City/&lt;path&gt; from Resources and caches it in Prefabs. A missing model becomes
        /// an empty object of that name and is cached too, so the warning appears once per path. A
        /// cached object that was destroyed is loaded again.
        /// </summary>
        static GameObject Prefab(string path) {
            if (!Prefabs.TryGetValue(path, out var g) || g == null) {
                g = Resources.Load<GameObject>("City/" + path);
                if (g == null) { Debug.LogWarning("Город: нет модели " + path); g = new GameObject(path); }
                Prefabs[path] = g;
            }
            return g;
        }

        /// <summary>
        /// Merges the world bounds of every renderer in the hierarchy; with no renderers, it
        /// returns a 1-unit box at the object's position.
        /// </summary>
        static Bounds Measure(GameObject o) {
            var rs = o.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(o.transform.position, Vector3.one);
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }

        // Габарит модели в пространстве space: по восьми углам мирового бокса
        static Bounds LocalBounds(GameObject o, Transform space) {
            // The bits of i pick each of the eight corners, e.g. i = 5 gives (+x, -y, +z).
            // Transforming each corner keeps the box correct when the two spaces are rotated.
            var b = Measure(o);
            var m = space.worldToLocalMatrix;
            var r = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return r;
        }

        /// <summary>
        /// Returns the highest world y of the model's renderers.
        /// </summary>
        static float Top(GameObject o) { return Measure(o).max.y; }

        // Модель встаёт на (x, z): по ширине w, основанием на землю.
        // stretch — растяжка по высоте
        GameObject Place(string name, float w, float x, float z, float yaw, Transform parent, float stretch = 1) {
            // The copy is measured at the origin with only its yaw applied, so the bounds are
            // offsets from its pivot.
            var o = Instantiate(Prefab(name));
            o.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0, yaw * Deg, 0));
            var b = Measure(o);
            // Scales so the larger horizontal side equals w: a 2 by 1 model with w = 6 gets s = 3.
            // Height is also multiplied by stretch.
            float s = w / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.z));
            o.transform.localScale = new Vector3(s, s * stretch, s);
            b = Measure(o);
            // After measuring again, the bounds centre lands on (x, z) and the lowest point on y =
            // 0. Because worldPositionStays is false, these values become local coordinates under
            // parent.
            o.transform.position = new Vector3(x - b.center.x, -b.min.y, z - b.center.z);
            o.transform.SetParent(parent, false);
            return o;
        }

        // Растение по высоте h, основанием на землю
        GameObject Plant(string name, float h, float x, float z, float yaw, Transform parent) {
            var o = Instantiate(Prefab(name));
            o.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(0, yaw * Deg, 0));
            var b = Measure(o);
            // Scales uniformly to height h. Unlike Place, it puts the pivot, not the bounds
            // centre, at (x, z).
            o.transform.localScale = Vector3.one * (h / Mathf.Max(0.01f, b.size.y));
            b = Measure(o);
            o.transform.position = new Vector3(x, -b.min.y, z);
            o.transform.SetParent(parent, false);
            return o;
        }

        // Пустой узел в иерархии
        static Transform G(Transform parent, string name) {
            var t = new GameObject(name).transform;
            if (parent != null) t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// Creates one renderer object named after the mesh. Scale and rotation are set only when
        /// given, and the mesh and material are assigned as shared.
        /// </summary>
        static GameObject Mk(Mesh mesh, Material mat, Transform parent, Vector3 pos, Vector3? scale = null, Vector3? euler = null, bool cast = true) {
            var o = new GameObject(mesh.name);
            if (parent != null) o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            if (scale != null) o.transform.localScale = scale.Value;
            if (euler != null) o.transform.localRotation = Quaternion.Euler(euler.Value);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = cast ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return o;
        }

        static GameObject Box(Vector3 size, Material mat, Transform parent, Vector3 pos = default, Vector3? euler = null, bool cast = true) {
            return Mk(CityGeo.Cube, mat, parent, pos, size, euler, cast);
        }

        /// <summary>
        /// Sets the sphere's size by scaling it to 2r on every axis; shadows are off by default.
        /// </summary>
        static GameObject Ball(float r, Material mat, Transform parent, Vector3 pos, bool cast = false) {
            return Mk(CityGeo.Sphere, mat, parent, pos, Vector3.one * 2 * r, null, cast);
        }

        /// <summary>
        /// Searches depth-first, starting with t itself. The first match in child order wins, and
        /// it returns null if there is none.
        /// </summary>
        static Transform Find(Transform t, string name) {
            if (t.name == name) return t;
            foreach (Transform c in t) { var f = Find(c, name); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// Puts the whole hierarchy on Layer, which Click's raycast mask expects.
        /// </summary>
        static void SetLayer(Transform t) {
            t.gameObject.layer = Layer;
            foreach (Transform c in t) SetLayer(c);
        }

        /// <summary>
        /// Computes 32-bit FNV-1a over the UTF-16 characters, then clears the top bit so the result
        /// is never negative.
        /// </summary>
        static int Hash(string s) {
            unchecked {
                uint h = 2166136261;
                foreach (var c in s) h = (h ^ c) * 16777619;
                return (int)h & 0x7fffffff;
            }
        }

        /// <summary>
        /// Ignores null. Destroy works only in play mode, so edit mode uses DestroyImmediate.
        /// </summary>
        static void Kill(UnityEngine.Object o) {
            if (o == null) return;
            if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
        }

        // Базовые материалы из ресурсов
        static Material Base(ref Material m, string name) {
            // Loads City/Mat/<name> into the caller's field only while it is empty. If it is
            // missing, it warns and stores a URP Lit fallback, so the warning appears once.
            if (m == null) m = Resources.Load<Material>("City/Mat/" + name);
            if (m == null) { Debug.LogWarning("Город: нет материала " + name); m = new Material(Shader.Find("Universal Render Pipeline/Lit")); }
            return m;
        }

        static Material Mat(Color c, float smooth = 0.4f, float metal = 0, Color? emission = null, bool both = false) {
            // Caches materials by a key built from every argument, so equal arguments return the
            // same instance, and changing that instance changes every object using it. Emission
            // selects the Glow base; otherwise both selects LitBoth.
            string key = "m" + c + smooth + metal + emission + both;
            if (Mats.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(emission != null ? Base(ref _glow, "Glow") : both ? Base(ref _both, "LitBoth") : Base(ref _lit, "Lit"));
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", metal);
            if (emission != null) m.SetColor("_EmissionColor", emission.Value);
            return Mats[key] = m;
        }

        /// <summary>
        /// Gives high smoothness, a little metal and an emission of a quarter of its own colour.
        /// </summary>
        static Material Glossy(Color c) { return Mat(c, .85f, .1f, c * .25f); }

        // Светящийся материал: лампы и неон
        static Material Glow(Color c, float k) {
            string key = "g" + c + k;
            if (Mats.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(Base(ref _glow, "Glow"));
            m.SetColor("_BaseColor", c);
            // Emission is the colour times k, so a k above 1 makes it brighter than the base
            // colour.
            m.SetColor("_EmissionColor", c * k);
            m.SetFloat("_Smoothness", .4f);
            return Mats[key] = m;
        }
    }
}
