using UnityEngine;

namespace Ixmero
{
    /// <summary>
    /// Model of her own voice as the microphone hears it while she speaks. It learns the level of
    /// her echo (mean and spread of the block level in dB) from the blocks that fit it, and judges
    /// a block clearly above that level as a human voice over her echo.
    /// </summary>
    public sealed class EchoWatch
    {
        const float Learn = 0.4f;       // s of her speech before the model is trusted
        const float Tau = 1.5f;         // s, time constant of the level average
        const float MinSpread = 3f;     // dB, floor of the spread
        const float Over = 6f;          // dB above her echo that a voice must reach
        const float Voiced = 0.18f;     // s of voice over her echo before Feed says human
        const float Recent = 0.6f;      // s, memory of EchoLike

        float _learnt, _mean, _var, _voiced, _over, _last;

        public bool PureEcho { get; private set; }

        /// <summary>Recent sound fits her echo: less than a third of the last ~0.6 s was above it.</summary>
        public bool EchoLike => _learnt >= Learn && _over < 0.33f;

        public string Status => string.Format("эхо {0:0.0}±{1:0.0} дБ, блок {2:0.0} дБ, голос {3:0.00} с, выше эха {4:0.00}",
            _mean, Mathf.Sqrt(_var), _last, _voiced, _over);

        public void Reset()
        {
            _learnt = _mean = _var = _voiced = _over = 0f;
            _last = -100f;
            PureEcho = false;
        }

        /// <summary>One mic block while she speaks; true once a human voice is heard over her echo.</summary>
        public bool Feed(float rms, float dt, float noiseFloor)
        {
            float db = 20f * (float)System.Math.Log10(Mathf.Max(rms, 1e-5f));
            _last = db;
            float floorDb = 20f * (float)System.Math.Log10(Mathf.Max(noiseFloor * 2f, 1e-5f));
            if (_learnt < Learn)
            {
                // Her first words teach the model; nothing is judged yet.
                float k = dt / Mathf.Max(_learnt + dt, 1e-4f);
                if (_learnt == 0f) { _mean = db; _var = MinSpread * MinSpread; }
                else { float d0 = db - _mean; _mean += k * d0; _var += k * (d0 * d0 - _var); }
                _learnt += dt;
                PureEcho = true;
                return false;
            }
            float spread = Mathf.Max(MinSpread, Mathf.Sqrt(_var));
            bool above = db > floorDb && db > _mean + Mathf.Max(Over, 2f * spread);
            float a = 1f - Mathf.Exp(-dt / Recent);
            _over += a * ((above ? 1f : 0f) - _over);
            PureEcho = !above;
            if (above) { _voiced += dt; return _voiced >= Voiced; }
            // A block that fits her echo teaches the model; voiced time drains twice as fast.
            _voiced = Mathf.Max(0f, _voiced - 2f * dt);
            float b = 1f - Mathf.Exp(-dt / Tau);
            float d = db - _mean;
            _mean += b * d;
            _var += b * (d * d - _var);
            return false;
        }
    }
}
