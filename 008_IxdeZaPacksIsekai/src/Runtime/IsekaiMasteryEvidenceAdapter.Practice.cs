using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Practice evidence the offline root hands in after its own accepted actions: bench work,
    /// a formula effect landing, a melee blow and a broken voxel. Each names what was done and to
    /// what through the same fingerprints as combat and harvest, and is refused (evidence left at
    /// default) for an invalid actor or subject, a nothing outcome or a mastery the pack set lacks.
    /// </summary>
    public sealed partial class IsekaiMasteryEvidenceAdapter
    {
        public bool TryCreateBenchWorkEvidence(
            MasteryEvidenceId id, EntityId actor, ContentKey work, int quantity, out MasteryEvidence evidence)
        {
            evidence = default;
            if (id.Value == 0 || !actor.IsValid || !work.IsValid || quantity <= 0 || !_craftingMastery.IsValid)
            {
                return false;
            }

            evidence = new MasteryEvidence(id, actor, _craftingMastery, MasteryEvidenceKind.CraftCompletion,
                Fingerprint("crafting/action|bench_work|" + work.Value),
                Fingerprint("crafting/target|" + work.Value),
                checked((uint)quantity), 1000, 500, 1000, 1);
            return true;
        }

        public bool TryCreateFormulaEffectEvidence(
            MasteryEvidenceId id, EntityId actor, AbilityEffectRuntimeEvent effect, ContentKey target, out MasteryEvidence evidence)
        {
            evidence = default;
            // Only the actor's own formula (not authored) effects on a real entity count; a status
            // effect, as in combat, never does.
            if (id.Value == 0 || !actor.IsValid || effect == null || effect.SourceActor != actor
                || !effect.AffectedEntity.IsValid || effect.Invocation.IsAuthored
                || !IsValidInvocation(effect.Invocation)
                || effect.Family == AbilityEffectFamily.None || effect.Family == AbilityEffectFamily.Status)
            {
                return false;
            }

            ContentKey shown = target.IsValid ? target : SelfTargetKey;
            evidence = new MasteryEvidence(id, actor, _arcaneFormulaMastery, MapFormulaEvidenceKind(effect.Family),
                Fingerprint("formula/action|" + effect.Family + "|" + BuildInvocationIdentity(effect.Invocation)),
                Fingerprint("formula/target|" + shown.Value + "|" + effect.AffectedEntity.Value),
                (uint)System.Math.Max(1, System.Math.Abs(effect.Magnitude)), 1000, 500, 1000, 1);
            return true;
        }

        public bool TryCreateMeleeEvidence(
            MasteryEvidenceId id, EntityId actor, EntityId target, ContentKey creature, ContentKey weapon, int damage,
            out MasteryEvidence evidence)
        {
            evidence = default;
            if (id.Value == 0 || !actor.IsValid || !target.IsValid || !creature.IsValid || damage <= 0
                || !_swordMastery.IsValid)
            {
                return false;
            }

            ContentKey action = weapon.IsValid ? weapon : SwordItemKey;
            evidence = new MasteryEvidence(id, actor, _swordMastery, MasteryEvidenceKind.MonsterDamaged,
                Fingerprint("combat/action|melee|" + action.Value),
                Fingerprint("combat/target|" + creature.Value + "|" + target.Value),
                checked((uint)damage), 1000, 500, 1000, 1);
            return true;
        }

        public bool TryCreateGatheringEvidence(
            MasteryEvidenceId id, EntityId actor, ContentKey voxel, VoxelAddress address, out MasteryEvidence evidence)
        {
            evidence = default;
            if (id.Value == 0 || !actor.IsValid || !voxel.IsValid || !_gatheringMastery.IsValid)
            {
                return false;
            }

            evidence = new MasteryEvidence(id, actor, _gatheringMastery, MasteryEvidenceKind.ToolYield,
                Fingerprint("gathering/action|break|" + voxel.Value),
                Fingerprint("gathering/target|" + address),
                1, 1000, 500, 1000, 1);
            return true;
        }
    }
}
