/*
 * Adapts an offline composition root to the UI session interfaces the class implements; most
 * members forward straight to the root. The class keeps its own state in only two places: the
 * formula editor (a cached model plus an open flag) and two reusable bench buffers. Open and close
 * formula-editor actions are handled here and never reach the root. Every other player action goes
 * to the root. Selecting or creating a draft needs the editor to have been opened first. Editor
 * commands may replace the cached model with one rebuilt from the root's canonical draft.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Single-player adapter from the Bootstrap authority to the UI boundary.
    /// It deliberately exposes only copied snapshots and intent submissions, keeping
    /// Unity GameObjects, ECS entities, services, scenes, and files away from UI.
    /// </summary>
    public sealed class IxdeZaOfflinePlayerUiSession :
        IIxdeZaCraftingUiSession,
        IIxdeZaPlayerUiSession,
        IIxdeZaStationWorkUiSession,
        IIxdeZaStationWorkStopUiSession,
        IIxdeZaHoldingStationUiSession,
        IIxdeZaBenchTableUiSession,
        IIxdeZaStationPlaceUiSession,
        IIxdeZaSkillMasteryUiSession,
        IIxdeZaInventoryTransferUiSession,
        IIxdeZaCreativeInventoryUiSession,
        IIxdeZaFormulaEditorUiSession,
        IIxdeZaSkillVfxUiSession,
        IIxdeZaCharacterProgressionUiSession,
        IIxdeZaMarketUiSession,
        IIxdeZaCommissionBoardUiSession,
        IIxdeZaRegionalMapUiSession,
        IIxdeZaContainerUiSession,
        IIxdeZaOutfitUiSession,
        IIxdeZaEquipmentUiSession
    {
        private readonly IxdeZaOfflineCompositionRoot _root;
        /// <summary>
        /// Ten-entry buffers created once and reused on every TryDescribeBenchTable call. The root
        /// fills them, and they are then handed to the new snapshot, so each call writes over the
        /// same arrays.
        /// </summary>
        private readonly ContentKey[] _benchItems = new ContentKey[10];
        private readonly int[] _benchQuantities = new int[10];
        /// <summary>
        /// Cached editor model. It is created lazily from a null draft, and SelectFormulaDraft,
        /// CreateFormulaDraft and some command results replace it.
        /// </summary>
        private AbilityFormulaEditorModel _formulaEditor;
        /// <summary>
        /// Set only by the Open and Close formula-editor actions. It gates SelectFormulaDraft and
        /// CreateFormulaDraft, but not CaptureFormulaEditor or command execution.
        /// </summary>
        private bool _formulaEditorOpen;

        public IxdeZaOfflinePlayerUiSession(IxdeZaOfflineCompositionRoot root)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
        }

        public IxdeZaPlayerUiSnapshot CaptureSnapshot() => _root.CapturePlayerUiSnapshot();

        public IxdeZaPlayerUiSubmissionStatus GrantCreativeItem(ContentKey itemKey, ushort quantity) =>
            _root.GrantCreativeItem(itemKey, quantity);
        public IxdeZaPlayerUiSubmissionStatus RemoveCreativeItems(int slot, ushort quantity) =>
            _root.RemoveCreativeItems(slot, quantity);
        public IxdeZaPlayerUiSubmissionStatus ClearCreativeInventory() => _root.ClearCreativeInventory();

        public IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot() =>
            _root.CaptureCharacterProgressionSnapshot();

        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action) =>
            _root.ExecuteCharacterProgressionAction(action);

        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaPlayerUiAction action)
        {
            // Readiness and active content are checked before formula-editor support. A root that
            // is not ready therefore reports Unavailable even when the editor is unsupported.
            if (action.Kind == IxdeZaPlayerUiActionKind.OpenFormulaEditor)
            {
                if (!_root.IsReady || !_root.HasActivePlayerUiContent)
                {
                    return IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }
                if (!_root.SupportsFormulaEditorUi)
                {
                    return IxdeZaPlayerUiSubmissionStatus.UnsupportedIntent;
                }
                // An existing model is kept. Reopening the editor shows the last draft instead of
                // a fresh one.
                _formulaEditorOpen = true;
                if (_formulaEditor is null)
                {
                    _formulaEditor = _root.CreateFormulaEditorModel(null);
                }
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }

            // Closing checks readiness but not editor support. It also leaves the cached model in
            // place, so a later open resumes the same draft.
            if (action.Kind == IxdeZaPlayerUiActionKind.CloseFormulaEditor)
            {
                if (!_root.IsReady || !_root.HasActivePlayerUiContent)
                {
                    return IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }
                _formulaEditorOpen = false;
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }

            // Every action kind other than the two formula-editor toggles is decided by the root.
            return _root.ExecutePlayerUiAction(action);
        }

        public VfxSkillStyle CaptureSkillVfxStyle(AbilityFormulaBlueprint draft, out bool custom) =>
            _root.CaptureSkillVfxStyle(draft, out custom);

        public void SaveSkillVfxStyle(AbilityFormulaBlueprint draft, VfxSkillStyle style) =>
            _root.SaveSkillVfxStyle(draft, style);

        /// <summary>
        /// Needs no open editor. When the editor is supported, this creates the cached model on
        /// first use even while the editor is closed.
        /// </summary>
        public AbilityFormulaEditorModel CaptureFormulaEditor()
        {
            if (!_root.SupportsFormulaEditorUi)
            {
                return null;
            }
            if (_formulaEditor is null)
            {
                _formulaEditor = _root.CreateFormulaEditorModel(null);
            }
            return _formulaEditor;
        }

        public IReadOnlyList<IxdeZaFormulaDraftUiSnapshot> CaptureFormulaDraftLibrary()
        {
            if (!_root.SupportsFormulaEditorUi)
            {
                return Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
            }
            return _root.CaptureFormulaDraftLibrary();
        }

        public FormulaPreparationContext CaptureFormulaPreparationContext()
        {
            // Without editor support this returns AwakenedOwner instead of asking the root.
            if (!_root.SupportsFormulaEditorUi)
            {
                return FormulaPreparationContext.AwakenedOwner;
            }
            return _root.CaptureFormulaPreparationContext();
        }

        /// <summary>
        /// Reports a closed editor by throwing, not by returning a status. On success the cached
        /// model becomes whatever the root returns for the id.
        /// </summary>
        public AbilityFormulaEditorModel SelectFormulaDraft(AbilityFormulaId formulaId)
        {
            if (!_formulaEditorOpen)
            {
                throw new InvalidOperationException("Formula editor is closed.");
            }
            _formulaEditor = _root.SelectFormulaEditorModel(formulaId);
            return _formulaEditor;
        }

        public AbilityFormulaEditorModel CreateFormulaDraft()
        {
            if (!_formulaEditorOpen)
            {
                throw new InvalidOperationException("Formula editor is closed.");
            }
            // Replaces the cached model with a new one from the root, discarding any draft held
            // locally.
            _formulaEditor = _root.CreateNewFormulaEditorModel();
            return _formulaEditor;
        }

        public IxdeZaPlayerUiSubmissionStatus Execute(AbilityFormulaEditorCommand command)
        {
            // A pending creative publication yields Busy before readiness is checked. A root that
            // is both busy and not ready reports Busy.
            if (_root.HasPendingCreativePublication)
            {
                return IxdeZaPlayerUiSubmissionStatus.Busy;
            }
            if (!_root.IsReady || !_root.HasActivePlayerUiContent)
            {
                return IxdeZaPlayerUiSubmissionStatus.Unavailable;
            }
            if (!_root.SupportsFormulaEditorUi)
            {
                return IxdeZaPlayerUiSubmissionStatus.UnsupportedIntent;
            }
            // A null command is rejected only after the availability and support checks, so an
            // unsupported editor reports UnsupportedIntent for null too.
            if (command is null)
            {
                return IxdeZaPlayerUiSubmissionStatus.InvalidIntent;
            }

            // Makes sure a model exists before the command runs, as the open action and
            // CaptureFormulaEditor do.
            if (_formulaEditor is null)
            {
                _formulaEditor = _root.CreateFormulaEditorModel(null);
            }

            IxdeZaFormulaEditorExecutionResult result =
                _root.ExecuteFormulaEditorCommand(command);
            // The local model is rebuilt when the command is accepted, rate limited or hits a full
            // library. It is also rebuilt on a LearnFormula revision conflict where the returned
            // loadout revision differs from the expected one. For example, expected 4 and returned
            // 5 rebuilds; a conflict that returns 4 keeps the local model. All other failures keep
            // the local draft as it is.
            if (result.Accepted
                || result.Error == FormulaAuthorityError.RateLimited
                || result.Error == FormulaAuthorityError.LibraryFull
                || (result.Error == FormulaAuthorityError.RevisionConflict
                    && command.Kind == AbilityFormulaEditorCommandKind.LearnFormula
                    && result.LoadoutRevision != command.ExpectedLoadoutRevision))
            {
                // With no canonical draft, the model is reset to the same null-draft model that
                // lazy creation builds.
                _formulaEditor = result.CanonicalDraft is null
                    ? _root.CreateFormulaEditorModel(null)
                    : _root.CreateFormulaEditorModel(result.CanonicalDraft);
            }

            // Every rejection, including rate limiting and a full library, maps to InvalidIntent.
            // Callers cannot tell these apart from the status alone.
            return result.Accepted
                ? IxdeZaPlayerUiSubmissionStatus.Accepted
                : IxdeZaPlayerUiSubmissionStatus.InvalidIntent;
        }

        public IxdeZaMarketSnapshot CaptureMarketSnapshot(ContentKey marketKey) =>
            _root.CaptureMarketSnapshot(marketKey);

        public IxdeZaUiSubmission<MarketTradeResult> ExecuteMarketTrade(IxdeZaMarketTradeAction action) =>
            _root.ExecuteMarketTrade(action);

        public IxdeZaCommissionBoardSnapshot CaptureCommissionBoardSnapshot(ContentKey boardKey) =>
            _root.CaptureCommissionBoardSnapshot(boardKey);

        public IxdeZaUiSubmission<CommissionAcceptResult> AcceptCommission(IxdeZaCommissionAcceptAction action) =>
            _root.AcceptCommission(action);

        public IxdeZaUiSubmission<CommissionCompleteResult> CompleteCommission(IxdeZaCommissionCompleteAction action) =>
            _root.CompleteCommission(action);

        public IxdeZaUiSubmission<CommissionAbandonResult> AbandonCommission(IxdeZaCommissionAbandonAction action) =>
            _root.AbandonCommission(action);

        public IxdeZaRegionalMapSnapshot CaptureRegionalMapSnapshot() => _root.CaptureRegionalMapSnapshot();

        public bool SupportsWornEquipment => _root.SupportsWornEquipment;
        public void DescribeWorn(ContentKey[] into) => _root.DescribeWorn(into);
        public EquipmentWearKind WearKindOf(ContentKey item) => _root.WearKindOf(item);
        public bool EquipFromBag(int bagSlot, EquipmentSlot target) => _root.EquipFromBag(bagSlot, target);
        public bool UnequipToBag(EquipmentSlot slot, int bagSlot) => _root.UnequipToBag(slot, bagSlot);

        public bool TryDescribeContainer(out IxdeZaContainerUiSnapshot snapshot)
        {
            return _root.TryDescribeOpenContainer(out snapshot);
        }

        public void ContainerTransfer(bool fromContainer, int slot, bool toContainer, int targetSlot, bool wholeStack)
        {
            _root.ContainerTransfer(fromContainer, slot, toContainer, targetSlot, wholeStack);
        }

        public void ContainerStoreAll() => _root.ContainerStoreAll();
        public void ContainerTakeAll() => _root.ContainerTakeAll();
        public void ContainerSort() => _root.ContainerSort();
        public void ContainerWear(int slot) => _root.ContainerWear(slot);
        public void ContainerUndress() => _root.ContainerUndress();

        public bool CanUndress => _root.CanUndress;
        public void Undress() => _root.UndressToBag();

        /// <summary>
        /// Returns the root's Inventory property as it stands; no snapshot is built here.
        /// </summary>
        public InventorySnapshot CaptureInventory() => _root.Inventory;
        public CraftingTransactionStatus? CaptureCraftingRequirements(ContentKey recipeKey)
        {
            return _root.CaptureCraftingRequirements(recipeKey);
        }


        public bool IsStationWorkUnderWay { get { return _root.IsStationWorkUnderWay; } }
        public bool IsCreativeInventoryAvailable { get { return _root.SupportsCreativeInventoryUi; } }
        public float StationWorkProgress { get { return _root.StationWorkProgress; } }
        public int StationWorkRemaining { get { return _root.StationWorkRemaining; } }
        public void StopStationWork()
        {
            _root.StopStationWork();
        }

        public bool IsHoldingStation(ContentKey station) { return _root.IsHoldingStation(station); }
        public bool TryDescribeHoldingStation(ContentKey station, out IxdeZaHoldingStationUiSnapshot snapshot)
        {
            // Locals for the root's out parameters. They are packed into a snapshot only when a
            // station in use is found.
            bool working; float progress; int batchesLeft; int secondsLeft; string held; int collectable;
            bool present = _root.TryDescribeStationInUse(station, out working, out progress, out batchesLeft,
                out secondsLeft, out held, out collectable);
            // When no station is in use, the default snapshot is returned along with false.
            snapshot = present ? new IxdeZaHoldingStationUiSnapshot(working, progress, batchesLeft, secondsLeft, held, collectable) : default(IxdeZaHoldingStationUiSnapshot);
            return present;
        }
        public void CollectFromHoldingStation() { _root.CollectFromStationInUse(); }

        public bool TryDescribeSkillMastery(IxdeZaAbilityUiSnapshot skill, out IxdeZaSkillMasteryUiSnapshot mastery)
        {
            mastery = default(IxdeZaSkillMasteryUiSnapshot);
            // Only craft-presentation skills get mastery. For any other kind, false is returned
            // with the default snapshot.
            if (skill.PresentationKind != IxdeZaAbilityPresentationKind.Craft) { return false; }
            ContentKey staff; int grade; long progress, needed;
            // The root call takes no skill argument, so every craft skill is described by the same
            // staff, grade and progress values.
            if (!_root.TryDescribeFormulaMastery(out staff, out grade, out progress, out needed)) { return false; }
            mastery = new IxdeZaSkillMasteryUiSnapshot(staff, grade, progress, needed);
            return true;
        }

        public bool IsBenchTableStation(ContentKey station) { return _root.IsBenchTableStation(station); }
        public bool TryDescribeBenchTable(ContentKey station, out IxdeZaBenchTableUiSnapshot snapshot)
        {
            // Null is returned for the snapshot whenever the root cannot describe the bench.
            snapshot = null;
            ContentKey candidate; bool ready; float progress; bool running;
            // The root writes items and quantities into the shared buffers and returns the
            // candidate, readiness, progress and running state through out parameters.
            if (!_root.TryDescribeBenchTable(station, _benchItems, _benchQuantities,
                out candidate, out ready, out progress, out running)) { return false; }
            snapshot = new IxdeZaBenchTableUiSnapshot(_benchItems, _benchQuantities, candidate, ready, progress, running);
            return true;
        }
        public void BenchPutAt(int bagSlot, UnityEngine.Vector2 screen, int quantity) { _root.BenchPutAt(bagSlot, screen, quantity); }
        public void BenchTakeAt(UnityEngine.Vector2 screen) { _root.BenchTakeAt(screen); }
        public void BenchArrange(ContentKey recipe) { _root.BenchArrange(recipe); }
        public void BenchPull(ContentKey item, int quantity) { _root.BenchPull(item, quantity); }
        public void BenchCraft(ContentKey recipe, int quantity, bool continuous) { _root.BenchCraft(recipe, quantity, continuous); }
        public bool BenchAccepts(UnityEngine.Vector2 screen) { return _root.BenchAccepts(screen); }
        public bool TryGetStationScreenRect(out UnityEngine.Rect screen) { return _root.TryGetStationScreenRect(out screen); }
        public float StationSecondsPerPiece(ContentKey recipe) { return _root.StationSecondsPerPiece(recipe); }
        /// <summary>
        /// Exposes the root's general StatusMessage under the station notice name.
        /// </summary>
        public string StationNotice { get { return _root.StatusMessage; } }
        public string HoldingStationsSummary { get { return _root.HoldingStationsSummary(); } }

        /// <summary>
        /// The inventory revision is passed through with the move. Whether the move goes ahead is
        /// decided entirely by the root's result.
        /// </summary>
        public bool MoveStack(uint revision, int source, int destination, ushort quantity)
        {
            return _root.TryMoveInventoryStack(revision, source, destination, quantity);
        }

        /// <summary>
        /// Reflects only the open flag. It stays true even if the root later stops being ready.
        /// </summary>
        public bool IsFormulaEditorOpen => _formulaEditorOpen;
    }
}
