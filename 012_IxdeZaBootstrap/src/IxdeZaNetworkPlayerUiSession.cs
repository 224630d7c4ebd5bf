/*
 * Adapts the network composition root to the player, progression, map and formula-editor UI
 * session interfaces. Player, map and progression calls go straight to the root or the progression
 * backend. The session keeps only formula-editor state: an open flag, the current editor model,
 * the selected formula id and one outstanding request id. Editor commands are submitted through
 * the root, and the returned request id is recorded. Edit and equip completion events clear that
 * id only when it matches, then rebuild the editor from the owner cache. Owner snapshots rebuild
 * the editor while it is open and reset all editor state while it is closed. The editor must be
 * opened through an OpenFormulaEditor action before drafts can be selected or created or commands
 * executed.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;

namespace IxdeZa.Bootstrap
{
    /// <summary>Representation-neutral authenticated player session over the replicated network UI root.</summary>
    public sealed class IxdeZaNetworkPlayerUiSession :
        IIxdeZaFormulaEditorUiSession,
        IIxdeZaPlayerUiSession,
        IIxdeZaCharacterProgressionUiSession,
        IIxdeZaRegionalMapUiSession
    {
        private readonly IxdeZaNetworkCompositionRoot _root;
        private readonly IIxdeZaNetworkCharacterProgressionSessionBackend _progression;
        /// <summary>
        /// Created lazily on open and replaced on each selection, new draft or refresh. It is null
        /// until first needed, and again after a snapshot arrives while the editor is closed.
        /// </summary>
        private AbilityFormulaEditorModel _formulaEditor;
        private bool _formulaEditorOpen;
        /// <summary>
        /// The default value means no selection. A refresh falls back to this id when a result
        /// carries formula id 0.
        /// </summary>
        private AbilityFormulaId _selectedFormulaId;
        /// <summary>
        /// A value of 0 means no request is in flight. While it is nonzero, further editor commands
        /// are rejected.
        /// </summary>
        private ulong _pendingRequestId;

        public IxdeZaNetworkPlayerUiSession(
            IxdeZaNetworkCompositionRoot root,
            IIxdeZaNetworkCharacterProgressionSessionBackend progression)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _progression = progression ?? throw new ArgumentNullException(nameof(progression));
            // The handlers are attached only when formula replication exists. Without it, editor
            // state changes only through direct calls on this session.
            if (_root.FormulaReplication != null)
            {
                _root.FormulaReplication.FormulaEditCompleted += HandleFormulaEditCompleted;
                _root.FormulaReplication.FormulaEquipCompleted += HandleFormulaEquipCompleted;
                _root.FormulaReplication.FormulaOwnerSnapshotReceived += HandleFormulaSnapshotReceived;
            }
        }

        public IxdeZaPlayerUiSnapshot CaptureSnapshot() { return _root.CapturePlayerUiSnapshot(); }

        public IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot()
        {
            return _progression.CaptureProgressionSnapshot();
        }

        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action)
        {
            return _progression.Execute(action);
        }

        public IxdeZaRegionalMapSnapshot CaptureRegionalMapSnapshot()
        {
            return _root.CaptureRegionalMapSnapshot();
        }

        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaPlayerUiAction action)
        {
            if (action.Kind == IxdeZaPlayerUiActionKind.OpenFormulaEditor)
            {
                // Opening needs a ready client-side root with active player UI content. On the
                // server it reports Unavailable.
                if (!_root.IsReady || _root.IsServer || !_root.HasActivePlayerUiContent)
                {
                    return IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }

                if (!_root.SupportsFormulaEditorUi)
                {
                    return IxdeZaPlayerUiSubmissionStatus.UnsupportedContent;
                }

                // ??= keeps an existing model across close and reopen. If creating the model
                // throws, the editor stays closed and the action reports Unavailable.
                try { _formulaEditor ??= _root.CreateNetworkFormulaEditorModel(null); }
                catch (InvalidOperationException) { _formulaEditorOpen = false; return IxdeZaPlayerUiSubmissionStatus.Unavailable; }
                _formulaEditorOpen = true;
                return IxdeZaPlayerUiSubmissionStatus.Submitted;
            }

            if (action.Kind == IxdeZaPlayerUiActionKind.CloseFormulaEditor)
            {
                if (!_root.IsReady || _root.IsServer || !_root.HasActivePlayerUiContent)
                {
                    return IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }

                // Closing only clears the flag. The model and selection remain, so reopening shows
                // the same draft.
                _formulaEditorOpen = false;
                return IxdeZaPlayerUiSubmissionStatus.Submitted;
            }

            // All other player actions are handled entirely by the root.
            return _root.ExecutePlayerUiAction(action);
        }

        public AbilityFormulaEditorModel CaptureFormulaEditor()
        {
            // When formula editing is unsupported this returns null before the open check, so it
            // does not throw.
            if (!_root.SupportsFormulaEditorUi) { return null; }
            if (!_formulaEditorOpen)
            {
                throw new InvalidOperationException("Formula editor is closed.");
            }

            _formulaEditor ??= _root.CreateNetworkFormulaEditorModel(null);
            return _formulaEditor;
        }

        public IReadOnlyList<IxdeZaFormulaDraftUiSnapshot> CaptureFormulaDraftLibrary()
        {
            // Returns an empty library when formula editing is unsupported or no owner cache has
            // arrived yet.
            if (!_root.SupportsFormulaEditorUi || _root.FormulaReplication?.OwnerCache == null)
            {
                return Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
            }

            var drafts = _root.FormulaReplication.OwnerCache.Formulas;
            if (drafts.Length == 0) { return Array.Empty<IxdeZaFormulaDraftUiSnapshot>(); }
            // The drafts are copied into a new list so sorting does not reorder the cache's array.
            var ordered = new List<AbilityFormulaBlueprint>(drafts.Length);
            for (var index = 0; index < drafts.Length; index++) { ordered.Add(drafts[index]); }
            // Ascending by id value: cached ids 7 and 3 are listed as 3, 7.
            ordered.Sort(static (left, right) => left.Id.Value.CompareTo(right.Id.Value));
            var snapshots = new IxdeZaFormulaDraftUiSnapshot[ordered.Count];
            for (var index = 0; index < ordered.Count; index++)
            {
                var blueprint = ordered[index];
                snapshots[index] = new IxdeZaFormulaDraftUiSnapshot(
                    blueprint.Id,
                    blueprint.Revision,
                    blueprint.DisplayName,
                    blueprint.SourceTemplateKey ?? default);
            }
            return snapshots;
        }

        public FormulaPreparationContext CaptureFormulaPreparationContext()
        {
            return _root.SupportsFormulaEditorUi
                ? _root.CaptureFormulaPreparationContext()
                : FormulaPreparationContext.None;
        }

        public AbilityFormulaEditorModel SelectFormulaDraft(AbilityFormulaId formulaId)
        {
            if (!_formulaEditorOpen) { throw new InvalidOperationException("Formula editor is closed."); }
            // An id missing from the owner cache throws ArgumentException and leaves the current
            // selection and model unchanged.
            if (!_root.FormulaReplication.OwnerCache.TryGetFormula(formulaId, out var blueprint))
            {
                throw new ArgumentException("Formula draft is unavailable for the active player.", nameof(formulaId));
            }

            _selectedFormulaId = formulaId;
            _formulaEditor = _root.CreateNetworkFormulaEditorModel(blueprint);
            return _formulaEditor;
        }

        public AbilityFormulaEditorModel CreateFormulaDraft()
        {
            if (!_formulaEditorOpen) { throw new InvalidOperationException("Formula editor is closed."); }
            // A new draft has no id yet, so the selection is cleared until an edit result assigns
            // one.
            _selectedFormulaId = default;
            _formulaEditor = _root.CreateNewNetworkFormulaEditorModel();
            return _formulaEditor;
        }

        public IxdeZaPlayerUiSubmissionStatus Execute(AbilityFormulaEditorCommand command)
        {
            if (!_formulaEditorOpen) { return IxdeZaPlayerUiSubmissionStatus.InvalidAction; }
            if (command == null) { return IxdeZaPlayerUiSubmissionStatus.InvalidAction; }
            // Only one request may be outstanding. A second command before its completion returns
            // InvalidAction without submitting anything.
            if (_pendingRequestId != 0UL) { return IxdeZaPlayerUiSubmissionStatus.InvalidAction; }
            if (!_root.IsReady || _root.IsServer || !_root.HasActivePlayerUiContent)
            {
                return IxdeZaPlayerUiSubmissionStatus.Unavailable;
            }

            if (!_root.SupportsFormulaEditorUi)
            {
                return IxdeZaPlayerUiSubmissionStatus.UnsupportedContent;
            }

            try
            {
                _pendingRequestId = _root.SubmitNetworkFormulaCommand(command);
                // A command without a valid formula id, such as one for a new draft, leaves the
                // selection unchanged.
                if (command.FormulaId.IsValid) { _selectedFormulaId = command.FormulaId; }
                return IxdeZaPlayerUiSubmissionStatus.Submitted;
            }
            catch (InvalidOperationException)
            {
                // The assignment did not happen, so the pending id stays 0 and another command can
                // be tried.
                return IxdeZaPlayerUiSubmissionStatus.Unavailable;
            }
            catch (ArgumentException)
            {
                // The command could not be represented as a contracted network request and no request was submitted.
                return IxdeZaPlayerUiSubmissionStatus.InvalidAction;
            }
        }

        private void HandleFormulaEditCompleted(
            ulong requestId,
            IxdeZaFormulaEditResultBroadcast result)
        {
            // Results for any request other than the pending one are ignored.
            if (requestId != _pendingRequestId) { return; }
            _pendingRequestId = 0UL;
            // Only a successful result with a real id changes the selection. A failure keeps the
            // earlier selection, and the refresh falls back to it.
            if (result.Success && result.FormulaId != 0UL)
            {
                _selectedFormulaId = new AbilityFormulaId(result.FormulaId);
            }
            RefreshFormulaEditor(result.FormulaId);
        }

        private void HandleFormulaEquipCompleted(
            ulong requestId,
            IxdeZaFormulaEquipResultBroadcast result)
        {
            if (requestId != _pendingRequestId) { return; }
            _pendingRequestId = 0UL;
            // The selection is refreshed because an equip may change the cached blueprint the
            // editor shows.
            RefreshFormulaEditor(_selectedFormulaId.Value);
        }

        private void HandleFormulaSnapshotReceived(IxdeZaFormulaOwnerSnapshotBroadcast snapshot)
        {
            // While the editor is closed, everything is reset, including the pending id. A late
            // completion for an earlier request is then ignored.
            if (!_formulaEditorOpen) { _formulaEditor = null; _selectedFormulaId = default; _pendingRequestId = 0UL; return; }
            RefreshFormulaEditor(_selectedFormulaId.Value);
        }

        private void RefreshFormulaEditor(ulong formulaId)
        {
            // A result id of 0 with selection 42 refreshes formula 42. A result id of 5 refreshes
            // formula 5 whatever the selection is.
            var selectedId = new AbilityFormulaId(formulaId != 0UL ? formulaId : _selectedFormulaId.Value);
            if (_root.FormulaReplication != null
                && _root.FormulaReplication.OwnerCache != null
                && selectedId.IsValid
                && _root.FormulaReplication.OwnerCache.TryGetFormula(selectedId, out var blueprint))
            {
                // When the draft is in the cache, the editor is rebuilt from it. Otherwise the
                // selection is cleared and a blank model is built from null.
                _selectedFormulaId = selectedId;
                _formulaEditor = _root.CreateNetworkFormulaEditorModel(blueprint);
            }
            else
            {
                _selectedFormulaId = default;
                _formulaEditor = _root.CreateNetworkFormulaEditorModel(null);
            }
        }
    }
}
