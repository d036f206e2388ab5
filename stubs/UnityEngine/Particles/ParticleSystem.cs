// Stand-in for Unity's ParticleSystem: emission by rate and bursts (up to maxParticles); each particle ages over
// its start lifetime and dies, and a finished one-shot system stops. Nothing is drawn and nothing reads where the
// particles are, so they do not move. The modules are structs whose setters write to their system, as in Unity.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float sortingFudge { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // --- value types of the modules ----------------------------------------------------------
        public struct MinMaxCurve
        {
            /// <summary>
            /// The mode and values are internal here. Unity's MinMaxCurve exposes them as mode,
            /// constant, constantMin, constantMax, curve and curveMultiplier, which this stub does
            /// not offer.
            /// </summary>
            internal ParticleSystemCurveMode m_mode;
            internal float m_min, m_max, m_multiplier;
            internal AnimationCurve m_curve;

            public MinMaxCurve(float constant) : this() { m_mode = ParticleSystemCurveMode.Constant; m_min = m_max = constant; }
            public MinMaxCurve(float min, float max) : this() { m_mode = ParticleSystemCurveMode.TwoConstants; m_min = min; m_max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_mode = ParticleSystemCurveMode.Curve; m_multiplier = multiplier; m_curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value at a point of the lifetime (0..1), <paramref name="lerp"/> picking between the two constants.</summary>
            internal float Eval(float t, float lerp)
            {
                switch (m_mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_min, m_max, lerp);
                    case ParticleSystemCurveMode.Curve: return m_curve != null ? m_curve.Evaluate(t) * m_multiplier : m_multiplier;
                    default: return m_min;
                }
            }
        }

        /// <summary>Particles have no colour here (nothing is drawn), so the colours are not kept.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { }
            public MinMaxGradient(Color min, Color max) { }
            public MinMaxGradient(Gradient gradient) { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct EmitParams
        {
            internal bool m_life;
            internal float m_startLifetime;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get => m_startLifetime; set { m_startLifetime = value; m_life = true; } }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // --- the modules --------------------------------------------------------------------------
        public struct MainModule
        {
            internal ParticleSystem s;
            public float duration { get => s.m_duration; set => s.m_duration = Mathf.Max(0.05f, value); }
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_space; set => s.m_space = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
            public MinMaxCurve startSize { get => s.m_startSize; set => s.m_startSize = value; }
            /// <summary>
            /// Reading startColor back gives a MinMaxGradient that holds no colour, unlike Unity,
            /// which returns the colour or gradient that was set.
            /// </summary>
            public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_gravity; set => s.m_gravity = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = Math.Max(0, value); }
            public bool startRotation3D { get => s.m_rotation3D; set => s.m_rotation3D = value; }
            public MinMaxCurve startRotation { get => s.m_rotZ; set => s.m_rotZ = value; }
            public MinMaxCurve startRotationX { get => s.m_rotX; set => s.m_rotX = value; }
            public MinMaxCurve startRotationY { get => s.m_rotY; set => s.m_rotY = value; }
            public MinMaxCurve startRotationZ { get => s.m_rotZ; set => s.m_rotZ = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public MinMaxCurve rateOverTime { get => s.m_rate; set => s.m_rate = value; }
            public void SetBursts(Burst[] bursts) => s.m_bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_shapeOn; set => s.m_shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.m_shape; set => s.m_shape = value; }
            public float radius { get => s.m_radius; set => s.m_radius = value; }
            public float radiusThickness { get => s.m_thickness; set => s.m_thickness = value; }
            public float angle { get => s.m_angle; set => s.m_angle = value; }
            public Vector3 position { get => s.m_shapePos; set => s.m_shapePos = value; }
            public Vector3 rotation { get => s.m_shapeRot; set => s.m_shapeRot = value; }
            public Vector3 scale { get => s.m_shapeScale; set => s.m_shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_colorLifeOn; set => s.m_colorLifeOn = value; }
            public MinMaxGradient color { get => s.m_colorLife; set => s.m_colorLife = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_sizeLifeOn; set => s.m_sizeLifeOn = value; }
            public MinMaxCurve size { get => s.m_sizeLife; set => s.m_sizeLife = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_limitOn; set => s.m_limitOn = value; }
            public bool separateAxes { get => s.m_limitAxes; set => s.m_limitAxes = value; }
            public MinMaxCurve limit { get => s.m_limit; set => s.m_limit = value; }
            public float dampen { get => s.m_dampen; set => s.m_dampen = value; }
        }

        /// <summary>Held only: the stand-in adds no turbulence.</summary>
        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_noiseOn; set => s.m_noiseOn = value; }
            public MinMaxCurve strength { get => s.m_noiseStrength; set => s.m_noiseStrength = value; }
            public float frequency { get => s.m_noiseFrequency; set => s.m_noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.m_noiseScroll; set => s.m_noiseScroll = value; }
            public bool damping { get => s.m_noiseDamping; set => s.m_noiseDamping = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_spinOn; set => s.m_spinOn = value; }
            public bool separateAxes { get => s.m_spinAxes; set => s.m_spinAxes = value; }
            public MinMaxCurve x { get => s.m_spinX; set => s.m_spinX = value; }
            public MinMaxCurve y { get => s.m_spinY; set => s.m_spinY = value; }
            public MinMaxCurve z { get => s.m_spinZ; set => s.m_spinZ = value; }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = this };

        // --- settings (Unity's defaults) ----------------------------------------------------------
        float m_duration = 5f;
        bool m_loop = true, m_playOnAwake = true, m_rotation3D;
        ParticleSystemSimulationSpace m_space;
        MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_gravity = 0f;
        MinMaxCurve m_rotX = 0f, m_rotY = 0f, m_rotZ = 0f;
        MinMaxGradient m_startColor = Color.white;
        int m_maxParticles = 1000;
        MinMaxCurve m_rate = 10f;
        Burst[] m_bursts = new Burst[0];
        bool m_shapeOn = true;
        ParticleSystemShapeType m_shape = ParticleSystemShapeType.Cone;
        float m_radius = 1f, m_thickness = 1f, m_angle = 25f;
        Vector3 m_shapePos, m_shapeRot, m_shapeScale = Vector3.one;
        bool m_colorLifeOn, m_sizeLifeOn, m_limitOn, m_limitAxes, m_noiseOn, m_noiseDamping = true, m_spinOn, m_spinAxes;
        MinMaxGradient m_colorLife = Color.white;
        MinMaxCurve m_sizeLife = 1f, m_limit = 1f, m_noiseStrength = 1f, m_noiseScroll = 0f, m_spinX = 0f, m_spinY = 0f, m_spinZ = 0.7853982f;
        float m_dampen = 1f, m_noiseFrequency = 0.5f;

        // --- state ---------------------------------------------------------------------------------
        List<(float age, float lifetime)> m_particles = new List<(float, float)>();
        bool m_playing, m_emitting;
        float m_time, m_rateCarry;
        /// <summary>
        /// One generator with a fixed seed serves every system, so runs repeat the same draws. In
        /// Unity each system has its own seed, which is picked at random by default.
        /// </summary>
        static readonly System.Random s_rng = new System.Random(12345);
        static readonly List<ParticleSystem> s_live = new List<ParticleSystem>();

        static ParticleSystem()
        {
            Host.Ticks += () => { foreach (var p in s_live.ToArray()) p.Simulate(Time.deltaTime); };
            Host.Resetting += () => s_live.Clear();
        }
        ParticleSystem()
        {
            s_live.Add(this);
            // Added at run time, a system with playOnAwake (the default) starts at once, as in Unity.
            if (!Host.CreatingAssets) m_playing = m_emitting = true;
        }
        internal override void OnCloned()
        {
            m_particles = new List<(float, float)>(m_particles);
            m_bursts = (Burst[])m_bursts.Clone();
            if (m_playOnAwake) { m_playing = m_emitting = true; m_time = 0f; }
            s_live.Add(this);
        }
        internal override void OnRemoved() => s_live.Remove(this);

        public bool isPlaying => m_playing;

        public void Play(bool withChildren = true)
        {
            foreach (var p in Family(withChildren))
            {
                if (!p.m_playing) { p.m_time = 0f; p.m_rateCarry = 0f; }
                p.m_playing = p.m_emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren))
            {
                p.m_playing = p.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_particles.Clear();
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var p in Family(withChildren)) p.m_particles.Clear();
        }

        /// <summary>
        /// Only a lifetime is kept for each emitted particle. Of EmitParams only startLifetime is
        /// used, and position, velocity, startSize and startColor are dropped, whereas Unity
        /// applies them.
        /// </summary>
        public void Emit(int count) { for (int i = 0; i < count; i++) Spawn(default); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Spawn(emitParams); }

        IEnumerable<ParticleSystem> Family(bool withChildren)
            => withChildren && m_go != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        static float Rnd() => (float)s_rng.NextDouble();

        void Spawn(EmitParams e)
        {
            if (m_particles.Count >= m_maxParticles) return;
            m_particles.Add((0f, e.m_life ? e.m_startLifetime : m_startLifetime.Eval(m_time / m_duration, Rnd())));
        }

        /// <summary>
        /// Unlike Unity's public Simulate(t, withChildren, restart), this one is private and takes
        /// only a step. Host.Ticks calls it on every live system each frame with Time.deltaTime.
        /// </summary>
        void Simulate(float dt)
        {
            if (m_go == null || m_go.m_asset || !m_go.activeInHierarchy || dt <= 0f) return;
            if (m_playing && m_emitting)
            {
                float t0 = m_time, t1 = m_time + dt;
                bool wrap = t1 >= m_duration;
                float end = wrap ? m_duration : t1;
                m_rateCarry += Mathf.Max(0f, m_rate.Eval(t0 / m_duration, Rnd())) * (end - t0);
                foreach (var b in m_bursts)
                    if (b.time >= t0 && b.time < end) Emit(b.count);
                if (wrap && m_loop)
                {
                    m_time = t1 - m_duration;
                    m_rateCarry += Mathf.Max(0f, m_rate.Eval(0f, Rnd())) * m_time;
                    foreach (var b in m_bursts)
                        if (b.time < m_time) Emit(b.count);
                }
                else if (wrap) { m_time = m_duration; m_emitting = false; }
                else m_time = t1;
                int n = (int)(m_rateCarry + 1e-4f);
                m_rateCarry -= n;
                Emit(n);
            }

            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                var (age, lifetime) = m_particles[i];
                if (age + dt >= lifetime) m_particles.RemoveAt(i);
                else m_particles[i] = (age + dt, lifetime);
            }
            // a finished one-shot system stops once its last particle died
            if (m_playing && !m_emitting && !m_loop && m_particles.Count == 0) m_playing = false;
        }
    }
}
