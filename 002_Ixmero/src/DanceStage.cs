using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Управление сценой: таймлайн песни превращается в конкретные эффекты.
    /// Лучи уходят за спину при обгоне и выстреливают на бит, клоны как зеркала,
    /// фигура крутится и идёт назад, в финале — салют.
    /// </summary>
    public sealed class DanceStage : MonoBehaviour
    {
        /// <summary>
        /// Отметки партитуры на таймлайне трека.
        /// </summary>
        enum Cue { Enter, Accent, Clones, Turn, TurnBack, Finale, Salute, Sweep, Outro }

        /// <summary>
        /// Entries must stay sorted by time, because the loop in Update stops at the first cue that
        /// is not yet due. Equal times, such as Salute and Outro, fire in array order within the
        /// same frame.
        /// </summary>
        static readonly Beat[] Score =
        {
            new Beat(0.0f, Cue.Enter),
            new Beat(6.7f, Cue.Accent), // припев: неон нарастает к удару
            new Beat(8.5f, Cue.Clones), // клоны выходят на припев куплета
            new Beat(8.9f, Cue.Turn),   // развернулись лучи
            new Beat(9.7f, Cue.Accent), // эхо припева
            new Beat(11.4f, Cue.Accent), // второй заход с расщеплением
            new Beat(12.45f, Cue.Sweep), // перед вьюгой — свет проходит по фигуре
            new Beat(14.85f, Cue.TurnBack), // уходит за спину: в кадр лезет левый борт с неонами
            new Beat(19.15f, Cue.Turn), // обратно
            new Beat(24.8f, Cue.Finale), // кульминация: вьюга и загон
            new Beat(27.6f, Cue.Salute), // финал
            new Beat(27.6f, Cue.Outro),
        };

        struct Beat
        {
            public float at; public Cue cue;
            public Beat(float at, Cue cue) { this.at = at; this.cue = cue; }
        }

        IxmeroFace _face;
        DanceLasers _lasers;
        DanceClones _clones;
        DanceFeet _feet;

        /// <summary>
        /// A negative _t means the stage is idle. Play sets it to 0, and Stop sets it back to -1.
        /// </summary>
        float _t = -1f, _total;
        int _next;
        float _glowWant = 1f;
        float _sweepAt, _sweepSpeed, _sweepPow;

        public bool Running => _t >= 0f;

        /// <summary>
        /// Repeated calls reuse the components already on the face and add only the missing ones. A
        /// null face returns null.
        /// </summary>
        public static DanceStage Ensure(IxmeroFace face)
        {
            if (face == null) return null;
            var s = face.GetComponent<DanceStage>();
            if (s == null) s = face.gameObject.AddComponent<DanceStage>();
            s._face = face;
            if (s._lasers == null) s._lasers = face.GetComponent<DanceLasers>();
            if (s._lasers == null) s._lasers = face.gameObject.AddComponent<DanceLasers>();
            if (s._clones == null) s._clones = face.GetComponent<DanceClones>();
            if (s._clones == null) s._clones = face.gameObject.AddComponent<DanceClones>();
            if (s._feet == null) s._feet = face.GetComponent<DanceFeet>();
            if (s._feet == null) s._feet = face.gameObject.AddComponent<DanceFeet>();
            return s;
        }

        /// <summary>Запускает постановку под трек на total секунд. Живёт весь bracket.</summary>
        public void Play(float total)
        {
            // The duration is clamped to at least 1 s. Update stops the stage 1.2 s after it, and
            // the break stage started below runs 0.5 s past it.
            _total = Mathf.Max(1f, total);
            _t = 0f;
            _next = 0;
            _clones?.Prepare(_face != null ? _face.BodyModel : null);
            // В постановке фигура по умолчанию танцует: повтор выключается, но
            // «Ломка» из палитры настроения всё ещё доступна поверх.
            if (_face != null)
                BreakStage.Ensure(_face).Play(_face.BodyModel,
                    _face.GetComponent<ShowMusic>()?.Source, _total + 0.5f, false);
            Debug.Log($"[Сцена] постановка пошла: {_total:0.0} с, " +
                      $"{Score.Length} отметок: лучи, клоны, неон ног, свет");
        }

        public void Stop()
        {
            // Stop does nothing when idle, so effects and glow are reset only once per run.
            if (_t < 0f) return;
            _t = -1f;
            _glowWant = 1f;
            _sweepSpeed = 0f;
            _lasers?.Hide();
            _clones?.Hide();
            _feet?.Hide();
            // Постановка тоже ставит ломку: отменяется вместе с ней.
            if (_face != null) _face.GetComponent<BreakStage>()?.Stop();
            if (_face != null) { _face.StageGlow = 1f; _face.SweepGlow = 0f; }
        }

        /// <summary>Однократная вьюга — для отладки и для петли без постановки.</summary>
        public void SweepOnce() { Sweep(0.8f, 1.15f); }

        void Update()
        {
            // Вьюга идёт отдельно от постановки: и по таймлайну, и вручную, и в
            // режиме «наряд со звуком».
            if (_sweepSpeed > 0f && _face != null)
            {
                // The sweep advances before the idle check below, so a manual or Outro sweep keeps
                // running after Stop or without Play.
                _sweepAt += _sweepSpeed * Time.deltaTime;
                // The sweep starts at -0.05 and ends at 1.12. At speed 0.8, that is 1.17 / 0.8 ≈
                // 1.46 s.
                if (_sweepAt >= 1.12f) { _sweepSpeed = 0f; _face.SweepGlow = 0f; }
                else
                {
                    _face.SweepAt = _sweepAt;
                    // The glow stays at full power until 0.77, then falls linearly to zero at
                    // 1.12. At 0.945, it is half power.
                    _face.SweepGlow = _sweepPow * Mathf.Clamp01((1.12f - _sweepAt) / 0.35f);
                }
            }

            if (_t < 0f) return;
            float dt = Time.deltaTime;
            _t += dt;

            // A long frame can pass several cue times, and this loop fires all of them in order.
            while (_next < Score.Length && _t >= Score[_next].at)
                Fire(Score[_next++].cue);

            // Свет по умолчанию движением не трогается: дыхание двигало ключевой
            // свет ±15 % — виден как неприятный фликер куртки. _glowWant
            // используется там, где спад освещения часть исполнения (поклон).
            if (_face != null)
            {
                // The glow moves at 2.6 per second. Going from the Enter value 0.25 to 1.35 takes
                // about 0.42 s.
                float g = Mathf.MoveTowards(_face.StageGlow, _glowWant, 2.6f * dt);
                _face.StageGlow = g;
                // Any target other than 1 is one-shot. Once the glow comes within 0.03 of it, the
                // target returns to 1.
                if (Mathf.Abs(_glowWant - 1f) > 0.01f && Mathf.Abs(g - _glowWant) < 0.03f)
                    _glowWant = 1f; // приглушение было разовым: вернулись к норме
            }

            if (_t > _total + 1.2f) Stop();
        }

        void Fire(Cue cue)
        {
            switch (cue)
            {
                case Cue.Enter:
                    // The glow is set directly to 0.25 here, and the target of 1.35 below eases it
                    // back up.
                    if (_face != null) _face.StageGlow = 0.25f; // гаснет и тут же загорается
                    _glowWant = 1.35f;
                    _lasers?.Show(BasePoint());
                    _lasers?.Flash(1.4f);
                    // Неон на ногах — силуэт из темноты: эффект 2020–21 годов.
                    if (_face != null) _feet?.Show(_face.BodyModel, _face.WireColor, 1f);
                    break;

                case Cue.Accent:
                    _lasers?.Flash(1.8f);
                    _glowWant = 1.2f;
                    break;

                case Cue.Clones:
                    _clones?.Show(_face != null ? _face.BodyModel : null);
                    // Неон ног — на каждого клона, чуть слабее, чем у основной фигуры.
                    if (_face != null && _clones != null)
                        foreach (GameObject c in _clones.Bodies)
                            _feet?.Show(c, _face.WireColor, 0.7f);
                    break;

                case Cue.Turn:
                    _face?.Orbit(3.2f, 26f);
                    _lasers?.NextLook();
                    _lasers?.Flash(2.2f);
                    break;

                case Cue.TurnBack:
                    _face?.Orbit(2.8f, -22f); // уходит за спину, с босом не борется
                    _lasers?.NextLook();
                    _lasers?.Flash(1.6f);
                    break;

                case Cue.Finale:
                    _lasers?.Dim(0.55f);
                    _glowWant = 0.45f;
                    break;

                case Cue.Salute:
                    _lasers?.Dim(1f);
                    _lasers?.Flash(2.4f);
                    _glowWant = 1.9f;
                    ShowEffect.Play("салют", 0f, 0);
                    _clones?.Hide();
                    break;

                case Cue.Sweep:
                    Sweep(1.35f, 0.85f);
                    break;

                case Cue.Outro:
                    _face?.FreezePose();
                    Sweep(0.8f, 1.15f);
                    break;
            }
        }

        /// <summary>
        /// Сквозная вьюга вдоль тела: никак не смешивается со сценой — выключенная
        /// сцена на вьюгу не влияет.
        /// </summary>
        void Sweep(float speed, float power)
        {
            // Starting slightly below 0 lets the band enter from just before the body rather than
            // appearing mid-figure.
            _sweepAt = -0.05f;
            _sweepSpeed = speed;
            _sweepPow = power;
        }

        Vector3 BasePoint()
        {
            var m = _face != null ? _face.BodyModel : null;
            // Without a body model, the lasers are placed at this object's own position.
            return m != null ? m.transform.position : transform.position;
        }
    }
}
