/*
 * Turns the formula editor's model into immutable intent objects for create, update, delete and
 * compile-and-equip, each carrying the formula and progression revisions the model held when it
 * was built, plus the loadout revision for equip. Save is the only factory that accepts an unsaved
 * draft. Delete and Equip first pass through EnsurePersisted, so a draft must be saved and given
 * an Id and a non-zero revision before it can be deleted or equipped.
 * AbilityFormulaEditorServerRejection carries data the other way: it admits only the two
 * stale-revision errors and holds the authoritative draft and revisions to load back into the
 * editor.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Content;

namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>Intent submitted to the server authority; it is intentionally not an ability packet.</summary>
    public sealed class AbilityFormulaEditorCommand
    {
        /// <summary>
        /// Internal, so outside this assembly commands come only from the
        /// AbilityFormulaEditorCommands factories; fields a kind does not use arrive as null, zero
        /// or FormulaPreparationContext.None.
        /// </summary>
        internal AbilityFormulaEditorCommand(
            AbilityFormulaEditorCommandKind kind,
            AbilityFormulaBlueprint draft,
            AbilityFormulaId formulaId,
            uint expectedFormulaRevision,
            uint expectedProgressionRevision,
            uint expectedLoadoutRevision,
            byte loadoutSlot,
            FormulaPreparationContext preparationContext,
            ContentKey sourceTemplateKey)
        {
            Kind = kind;
            Draft = draft;
            FormulaId = formulaId;
            ExpectedFormulaRevision = expectedFormulaRevision;
            ExpectedProgressionRevision = expectedProgressionRevision;
            ExpectedLoadoutRevision = expectedLoadoutRevision;
            LoadoutSlot = loadoutSlot;
            PreparationContext = preparationContext;
            SourceTemplateKey = sourceTemplateKey;
        }

        public AbilityFormulaEditorCommandKind Kind { get; }
        /// <summary>
        /// Null for DeleteDraft and CompileAndEquip, which identify the formula only by FormulaId
        /// and ExpectedFormulaRevision.
        /// </summary>
        public AbilityFormulaBlueprint Draft { get; }
        public AbilityFormulaId FormulaId { get; }
        public uint ExpectedFormulaRevision { get; }
        public uint ExpectedProgressionRevision { get; }
        /// <summary>
        /// ExpectedLoadoutRevision and LoadoutSlot are zero except on CompileAndEquip, where the
        /// slot lies in 0 to 5.
        /// </summary>
        public uint ExpectedLoadoutRevision { get; }
        public byte LoadoutSlot { get; }
        public FormulaPreparationContext PreparationContext { get; }
        public ContentKey SourceTemplateKey { get; }
    }

    public readonly struct AbilityFormulaEditorServerRejection
    {
        public AbilityFormulaEditorServerRejection(
            FormulaAuthorityError error,
            AbilityFormulaBlueprint authoritativeDraft,
            uint progressionRevision,
            uint loadoutRevision)
        {
            // Any other error is rejected, so this type can only describe a response that replaces
            // the local draft; a default(AbilityFormulaEditorServerRejection) skips these checks
            // and has a null AuthoritativeDraft.
            if (error != FormulaAuthorityError.StaleFormulaRevision &&
                error != FormulaAuthorityError.StaleProgressionRevision)
                throw new ArgumentException("Only stale formula or progression responses can refresh an editor draft.", "error");
            AuthoritativeDraft = authoritativeDraft ?? throw new ArgumentNullException("authoritativeDraft");
            Error = error;
            ProgressionRevision = progressionRevision;
            LoadoutRevision = loadoutRevision;
        }

        public FormulaAuthorityError Error { get; }
        public AbilityFormulaBlueprint AuthoritativeDraft { get; }
        public uint ProgressionRevision { get; }
        public uint LoadoutRevision { get; }
    }

    public static class AbilityFormulaEditorCommands
    {
        public static AbilityFormulaEditorCommand Save(AbilityFormulaEditorModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            // An invalid Id marks a never-saved draft. For example, an unsaved draft yields
            // CreateDraft with expected revision 0, while a draft with a valid Id at revision 3
            // yields UpdateDraft expecting 3.
            bool create = !model.Draft.Id.IsValid;
            return new AbilityFormulaEditorCommand(
                create ? AbilityFormulaEditorCommandKind.CreateDraft : AbilityFormulaEditorCommandKind.UpdateDraft,
                model.Draft,
                model.Draft.Id,
                create ? 0 : model.Draft.Revision,
                model.ProgressionRevision,
                0,
                0,
                FormulaPreparationContext.None,
                model.SourceTemplateKey);
        }

        public static AbilityFormulaEditorCommand Delete(AbilityFormulaEditorModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            EnsurePersisted(model);
            return new AbilityFormulaEditorCommand(
                AbilityFormulaEditorCommandKind.DeleteDraft,
                null,
                model.Draft.Id,
                model.Draft.Revision,
                model.ProgressionRevision,
                0,
                0,
                FormulaPreparationContext.None,
                model.SourceTemplateKey);
        }

        public static AbilityFormulaEditorCommand Equip(
            AbilityFormulaEditorModel model,
            byte loadoutSlot,
            FormulaPreparationContext preparationContext)
        {
            if (model == null) throw new ArgumentNullException("model");
            EnsurePersisted(model);
            // Slots 0 to 5 are accepted; 6 and above throw before any command is built.
            if (loadoutSlot >= 6) throw new ArgumentOutOfRangeException("loadoutSlot");
            // None is refused, and so is any integer cast to the enum that names no member.
            if (preparationContext == FormulaPreparationContext.None ||
                !Enum.IsDefined(typeof(FormulaPreparationContext), preparationContext))
                throw new ArgumentOutOfRangeException("preparationContext");
            return new AbilityFormulaEditorCommand(
                AbilityFormulaEditorCommandKind.CompileAndEquip,
                null,
                model.Draft.Id,
                model.Draft.Revision,
                model.ProgressionRevision,
                model.LoadoutRevision,
                loadoutSlot,
                preparationContext,
                model.SourceTemplateKey);
        }

        static void EnsurePersisted(AbilityFormulaEditorModel model)
        {
            // A valid Id alone is not enough; revision 0 also counts as unsaved.
            if (!model.Draft.Id.IsValid || model.Draft.Revision == 0)
                throw new InvalidOperationException("The formula draft must be saved before this intent can be submitted.");
        }
    }
}
