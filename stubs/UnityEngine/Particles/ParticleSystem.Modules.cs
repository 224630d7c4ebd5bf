// Stand-in for the module views of UnityEngine.ParticleSystem (main, emission, shape, collision, color over lifetime).
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public partial struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public float duration { get => m_System.m_Duration; set => m_System.m_Duration = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
            /// <summary>
            /// Only the curve's constantMax is stored, so a two-constant range or a curve collapses
            /// to one constant (setting a range of 0.5 to 2 reads back as 2), while Unity keeps the
            /// whole MinMaxCurve with its mode.
            /// </summary>
            public MinMaxCurve gravityModifier { get => m_System.m_GravityModifier; set => m_System.m_GravityModifier = value.constantMax; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_SimulationSpace; set => m_System.m_SimulationSpace = value; }
            public float simulationSpeed { get => m_System.m_SimulationSpeed; set => m_System.m_SimulationSpeed = value; }
            public bool useUnscaledTime { get => m_System.m_UseUnscaledTime; set => m_System.m_UseUnscaledTime = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_ShapeEnabled; set => m_System.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_System.m_ShapeType; set => m_System.m_ShapeType = value; }
            public float radius { get => m_System.m_ShapeRadius; set => m_System.m_ShapeRadius = value; }
            public float angle { get => m_System.m_ShapeAngle; set => m_System.m_ShapeAngle = value; }
        }

        public partial struct CollisionModule
        {
            readonly ParticleSystem m_System;
            internal CollisionModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_CollisionEnabled; set => m_System.m_CollisionEnabled = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_ColorEnabled; set => m_System.m_ColorEnabled = value; }
            public MinMaxGradient color { get => m_System.m_ColorOverLifetime; set => m_System.m_ColorOverLifetime = value; }
        }
    }
}
