using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// The effects for a skill: Cast on the caster, Travel from caster to
    /// target, Impact on the target, and optional pulse effects by kind.
    /// </summary>
    public sealed class VfxSkillEffects
    {
        public VfxEffect Cast;
        public VfxEffect Travel;
        public VfxEffect Impact;

        // Pulse effects by kind. An empty slot means no pulse for that kind.
        private readonly VfxEffect[] _pulses = new VfxEffect[5];

        /// <summary>
        /// kind must map to 0..4; anything else throws. Null means no pulse for that kind.
        /// </summary>
        public VfxEffect Pulse(VfxPulseKind kind) => _pulses[(int)kind];

        internal void SetPulse(VfxPulseKind kind, VfxEffect effect) => _pulses[(int)kind] = effect;
    }
}
