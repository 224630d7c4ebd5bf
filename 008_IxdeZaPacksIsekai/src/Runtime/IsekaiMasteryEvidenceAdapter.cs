/*
 * Converts committed combat and harvest records into MasteryEvidence for the active pack's mastery
 * content. The constructor looks up the mastery handles once. Each Try method rejects a record
 * that fails its checks, picks a mastery and an evidence kind, and builds two 64-bit fingerprints,
 * one for the action and one for the target. Handles are checked through the pack's declarations,
 * and an ArgumentOutOfRangeException from a stale handle becomes a false result rather than an
 * error. The event or transaction id becomes the evidence id.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Translates committed local authoritative combat and harvest outcomes into generic
    /// mastery evidence. It never observes presentation, input, projectiles or effects.
    /// </summary>
    public sealed partial class IsekaiMasteryEvidenceAdapter
    {
        /// <summary>
        /// Routing compares these keys with commit.ActionKey to send damage to sword or bow
        /// mastery.
        /// </summary>
        public static readonly ContentKey SwordActionKey = ContentKey.Parse("isekai:action/sword");
        public static readonly ContentKey BowActionKey = ContentKey.Parse("isekai:action/bow_attack");
        public static readonly ContentKey SwordItemKey = ContentKey.Parse(
            "ixdeza:item/vp/worlds/earth/items/weapons/sword");
        private static readonly ContentKey SelfTargetKey = ContentKey.Parse("isekai:target/self");

        /// <summary>
        /// Kept after construction for declaration lookups of crop and authored-ability handles.
        /// </summary>
        private readonly ActiveWorldPackSet _packSet;
        private readonly ContentHandle _swordMastery;
        private readonly ContentHandle _bowMastery;
        private readonly ContentHandle _arcaneFormulaMastery;
        private readonly ContentHandle _farmingMastery;
        private readonly ContentHandle _craftingMastery;
        private readonly ContentHandle _gatheringMastery;

        public IsekaiMasteryEvidenceAdapter(ActiveWorldPackSet packSet)
        {
            _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
            _swordMastery = packSet.Content.Resolve(BuiltInWorldPackIds.MasterySword);
            _bowMastery = packSet.Content.Resolve(BuiltInWorldPackIds.MasteryBow);
            _arcaneFormulaMastery = packSet.Content.Resolve(BuiltInWorldPackIds.MasteryArcaneFormula);
            _farmingMastery = packSet.Content.Resolve(BuiltInWorldPackIds.MasteryFarming);
            // The TryResolve results are ignored, so a pack without crafting or gathering mastery
            // still constructs.
            packSet.Content.TryResolve(BuiltInWorldPackIds.MasteryCrafting, out _craftingMastery);
            packSet.Content.TryResolve(BuiltInWorldPackIds.MasteryGathering, out _gatheringMastery);
        }

        public ContentHandle FormulaMastery => _arcaneFormulaMastery;

        public bool TryCreateCombatEvidence(
            IsekaiCombatMasteryCommit commit,
            out MasteryEvidence evidence)
        {
            // Every false return leaves evidence at default. A zero magnitude or outcome, a
            // permille above 1000, no participants, or the None and Status families all reject the
            // commit before any mastery is chosen.
            evidence = default;
            // These mechanic families are a closed local classification. A malformed
            // or unknown target/action/family/result cannot satisfy a Growth action.
            if (commit.Status != IsekaiMasteryEvidenceCommitStatus.Committed
                || commit.EventId == 0
                || !commit.Actor.IsValid
                || !commit.Target.IsValid
                || !commit.TargetKey.IsValid
                || !commit.ActionKey.IsValid
                || commit.EffectFamily == AbilityEffectFamily.None
                || commit.EffectFamily == AbilityEffectFamily.Status
                || commit.OutcomeMagnitude == 0
                || commit.OutcomePermille == 0
                || commit.ChallengePermille > 1000
                || commit.QualityPermille > 1000
                || commit.ParticipantCount == 0
                || !IsValidInvocation(commit.Invocation))
            {
                return false;
            }

            ContentHandle mastery;
            MasteryEvidenceKind kind;
            // The branches are tried in order. Sword damage counts only against RoadMimicCreature.
            // Sword damage on any other target, done with an authored invocation, matches no
            // branch and returns false.
            if (commit.EffectFamily == AbilityEffectFamily.Damage
                && commit.TargetKey == BuiltInWorldPackIds.RoadMimicCreature
                && commit.ActionKey == SwordActionKey)
            {
                mastery = _swordMastery;
                kind = MasteryEvidenceKind.MonsterDamaged;
            }
            else if (commit.EffectFamily == AbilityEffectFamily.Damage
                     && commit.ActionKey == BowActionKey)
            {
                mastery = _bowMastery;
                kind = MasteryEvidenceKind.MonsterDamaged;
            }
            else if (!commit.Invocation.IsAuthored)
            {
                // Only formula (non-authored) invocations reach arcane mastery, whatever the
                // action key, and the kind comes from the effect family.
                mastery = _arcaneFormulaMastery;
                kind = MapFormulaEvidenceKind(commit.EffectFamily);
            }
            else
            {
                return false;
            }

            // This is null only when the authored ability's declaration lookup throws, which can
            // happen even though IsValidInvocation looked it up earlier.
            string? invocationIdentity = BuildInvocationIdentity(commit.Invocation);
            if (invocationIdentity is null)
            {
                return false;
            }

            // The action fingerprint joins the action key, family and invocation identity. The
            // target fingerprint joins the target key and entity value, so the same strike on two
            // targets gives distinct targets.
            evidence = new MasteryEvidence(
                new MasteryEvidenceId(commit.EventId),
                commit.Actor,
                mastery,
                kind,
                Fingerprint(
                    "combat/action|" + commit.ActionKey.Value + "|"
                    + commit.EffectFamily + "|" + invocationIdentity),
                Fingerprint("combat/target|" + commit.TargetKey.Value + "|"
                    + commit.Target.Value),
                commit.OutcomeMagnitude,
                commit.OutcomePermille,
                commit.ChallengePermille,
                commit.QualityPermille,
                commit.ParticipantCount);
            return true;
        }

        public bool TryCreateHarvestEvidence(
            IsekaiHarvestMasteryCommit commit,
            out MasteryEvidence evidence)
        {
            evidence = default;
            // The harvest must move one plot, owned by the actor both before and after, from
            // Watered to Harvested with the same id and crop, and must yield at least one.
            if (commit.Status != IsekaiMasteryEvidenceCommitStatus.Committed
                || commit.TransactionId == 0
                || !commit.Actor.IsValid
                || commit.Before is null
                || commit.Before.Owner != commit.Actor
                || commit.Before.Stage != CropStage.Watered
                || commit.Before.Crop == default
                || !commit.Result.IsAccepted
                || commit.Result.State is null
                || commit.Result.State.Owner != commit.Actor
                || commit.Result.State.Id != commit.Before.Id
                || commit.Result.State.Crop != commit.Before.Crop
                || commit.Result.State.Stage != CropStage.Harvested
                || commit.Yield <= 0
                || commit.OutcomePermille == 0
                || commit.ChallengePermille > 1000
                || commit.QualityPermille > 1000
                || commit.ParticipantCount == 0)
            {
                return false;
            }

            ContentKey cropKey;
            try
            {
                // The crop's declaration key, not its handle, feeds the fingerprint, so the
                // fingerprint is tied to the crop declaration rather than to a handle from one
                // activation.
                cropKey = _packSet.Content.GetDeclaration(commit.Before.Crop).Key;
            }
            catch (ArgumentOutOfRangeException)
            {
                // A crop handle may outlive a content activation. Never turn a stale
                // handle or an unknown crop into a false mastery mechanic fingerprint.
                return false;
            }
            // Farming evidence is always MechanicClosed. The action fingerprint differs per crop
            // and the target fingerprint per plot id and address. The checked cast raises instead
            // of wrapping if the yield exceeds uint.
            evidence = new MasteryEvidence(
                new MasteryEvidenceId(commit.TransactionId),
                commit.Actor,
                _farmingMastery,
                MasteryEvidenceKind.MechanicClosed,
                Fingerprint("farming/action|crop_harvest|" + cropKey.Value),
                Fingerprint(
                    "farming/target|"
                    + commit.Before.Id.Value + "|" + commit.Before.Address),
                checked((uint)commit.Yield),
                commit.OutcomePermille,
                commit.ChallengePermille,
                commit.QualityPermille,
                commit.ParticipantCount);
            return true;
        }

        /// <summary>
        /// A formula invocation needs a valid id and a nonzero revision. An authored one needs a
        /// valid handle whose declaration still exists.
        /// </summary>
        private bool IsValidInvocation(AbilityInvocation invocation)
        {
            if (!invocation.IsAuthored)
            {
                return invocation.FormulaId.IsValid
                       && invocation.FormulaRevision != 0;
            }

            if (!invocation.AuthoredAbility.IsValid)
            {
                return false;
            }

            try
            {
                // The lookup serves only as an existence check, and its result is discarded.
                _packSet.Content.GetDeclaration(invocation.AuthoredAbility);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        private string? BuildInvocationIdentity(AbilityInvocation invocation)
        {
            if (!invocation.IsAuthored)
            {
                // For example, formula id 7 at revision 3 gives "formula/7/3", so each revision of
                // a formula fingerprints as a different action.
                return "formula/" + invocation.FormulaId.Value + "/"
                       + invocation.FormulaRevision;
            }

            try
            {
                // The declaration key is the closed command's stable identity.
                ContentKey commandKey = _packSet.Content.GetDeclaration(invocation.AuthoredAbility)
                    .Key;
                return "authored/" + commandKey.Value;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Status and None are filtered out before this runs, so for combat only Damage,
        /// Restoration, Transform and any other family reach it. Anything else becomes
        /// QualifyingCast.
        /// </summary>
        private static MasteryEvidenceKind MapFormulaEvidenceKind(
            AbilityEffectFamily family) => family switch
            {
                AbilityEffectFamily.Damage => MasteryEvidenceKind.MonsterDamaged,
                AbilityEffectFamily.Restoration or AbilityEffectFamily.Transform =>
                    MasteryEvidenceKind.SupportOrRestoration,
                _ => MasteryEvidenceKind.QualifyingCast
            };

        /// <summary>
        /// A collision-resistant 64-bit projection of an identity.
        /// </summary>
        private static ulong Fingerprint(string identity)
        {
            // Takes the first eight bytes of the SHA-256 digest of the UTF-8 identity.
            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
            }

            ulong value = 0;
            for (int i = 0; i < sizeof(ulong); i++)
            {
                // Bytes are packed big-endian: a digest starting 01 02 03 04 05 06 07 08 yields
                // 0x0102030405060708.
                value = (value << 8) | digest[i];
            }

            // A digest prefix of zero is mapped to 1, so a fingerprint is never 0.
            return value == 0 ? 1ul : value;
        }

    }
}
