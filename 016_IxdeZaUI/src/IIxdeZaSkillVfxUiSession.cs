using IxdeZa.Core.Simulation;
using IxdeZa.Vfx;

namespace IxdeZa.UI
{
    /// <summary>Session that keeps the visual style of a player's formula skills.</summary>
    public interface IIxdeZaSkillVfxUiSession
    {
        VfxSkillStyle CaptureSkillVfxStyle(AbilityFormulaBlueprint draft, out bool custom);

        void SaveSkillVfxStyle(AbilityFormulaBlueprint draft, VfxSkillStyle style);
    }
}
