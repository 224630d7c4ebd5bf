// Stand-in for UnityEngine.ParticleSystem: module settings and a particle count that Emit raises and
// the lifetime ends (particles are not simulated one by one; nothing is drawn).
using System;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Settings behind the module views.
        internal bool m_PlayOnAwake = true, m_Loop = true, m_UseUnscaledTime, m_EmissionEnabled = true, m_ShapeEnabled = true, m_CollisionEnabled, m_ColorEnabled;
        internal float m_Duration = 5f, m_GravityModifier, m_SimulationSpeed = 1f, m_ShapeRadius = 1f, m_ShapeAngle = 25f;
        internal int m_MaxParticles = 1000;
        internal MinMaxCurve m_StartLifetime = new MinMaxCurve(5f), m_StartSpeed = new MinMaxCurve(5f), m_StartSize = new MinMaxCurve(1f), m_RateOverTime = new MinMaxCurve(10f);
        internal MinMaxGradient m_StartColor = new MinMaxGradient(Color.white), m_ColorOverLifetime = new MinMaxGradient(Color.white);
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;

        bool m_Playing;
        bool m_Paused;
        double m_StartedAt;
        double m_LastEmitAt;
        int m_Emitted;

        double Now => m_UseUnscaledTime ? Time.unscaledTimeAsDouble : Time.timeAsDouble;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => m_Playing && !m_Paused && (m_Loop || Now - m_StartedAt < m_Duration || particleCount > 0);
        public bool isPaused => m_Paused;
        public bool isStopped => !m_Playing && particleCount == 0;
        public bool isEmitting => m_Playing && !m_Paused && (m_Loop || Now - m_StartedAt < m_Duration);
        public float time => m_Playing ? (float)(Now - m_StartedAt) : 0f;

        // Emitted particles live for the longest start lifetime.
        public int particleCount => m_Emitted > 0 && Now - m_LastEmitAt < m_StartLifetime.constantMax ? m_Emitted : 0;

        public void Play() => Play(true);

        /// <summary>
        /// withChildren is ignored, so child systems are not played, unlike Unity.
        /// </summary>
        public void Play(bool withChildren)
        {
            if (!m_Playing) m_StartedAt = Now;
            m_Playing = true;
            m_Paused = false;
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) => m_Paused = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            m_Paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Emitted = 0;
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => m_Emitted = 0;
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => isPlaying || particleCount > 0;

        public void Emit(int count)
        {
            m_Emitted = Math.Min(m_MaxParticles, particleCount + Math.Max(0, count));
            m_LastEmitAt = Now;
        }

        /// <summary>
        /// Both overloads are empty in this stub, unlike Unity, where Simulate advances the system
        /// by t.
        /// </summary>
        public void Simulate(float t) { }
        public void Simulate(float t, bool withChildren, bool restart = true, bool fixedTimeStep = true) { }
    }
}
