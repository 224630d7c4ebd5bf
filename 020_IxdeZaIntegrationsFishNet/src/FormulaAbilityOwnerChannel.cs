/*
 * Keeps formula ownership state in step between a client and the server. On the client,
 * IxdeZaFormulaOwnerClientCache issues request IDs, tracks which are still unanswered, and
 * replaces its cached formulas, revisions and budget only when a whole owner snapshot passes
 * validation. On the server, IxdeZaFormulaOwnerAuthoritySession turns edit, delete and equip
 * command messages into calls on AbilityFormulaAuthority and the loadout store. Every result it
 * returns carries a fresh snapshot from CaptureOwnerSnapshot, so the client can resynchronise
 * after either success or rejection. Both sides treat request ID 0 as invalid and cap an owner's
 * formulas at 64.
 */
using System.Collections.Generic;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Client-side view of one owner's formulas. The owner, revisions, budget and formula map are
    /// replaced together in TryApplyOwnerSnapshot and cleared together in BeginReconnect, so they
    /// always describe the same snapshot.
    /// </summary>
    public sealed class IxdeZaFormulaOwnerClientCache
    {
        /// <summary>
        /// IDs that have been issued but not yet answered. An ID leaves this set only through
        /// CompleteRequest, a successful TryCompleteRequestAndApply, or BeginReconnect.
        /// </summary>
        private readonly HashSet<ulong> _pending = new HashSet<ulong>();
        private readonly Dictionary<AbilityFormulaId, AbilityFormulaBlueprint> _formulas = new Dictionary<AbilityFormulaId, AbilityFormulaBlueprint>();
        /// <summary>
        /// Starts at 1 so that 0 is never issued. CompleteRequest and TryCompleteRequestAndApply
        /// reject 0, and the server answers RequestId 0 as Forged.
        /// </summary>
        private ulong _nextRequestId = 1;
        private IxdeZa.Core.Kernel.EntityId _owner;
        private bool _hasOwnerSnapshot;
        private uint _progressionRevision;
        private uint _loadoutRevision;
        private FormulaBudget _budget;

        public ulong BeginRequest()
        {
            // In an unchecked context, issuing ulong.MaxValue makes the increment wrap to 0. The
            // next call then throws instead of issuing 0 or reusing earlier IDs.
            if (_nextRequestId == 0)
                throw new System.OverflowException("Formula request ID space exhausted.");
            var requestId = _nextRequestId++;
            _pending.Add(requestId);
            return requestId;
        }

        public int PendingCount => _pending.Count;
        public bool HasOwnerSnapshot => _hasOwnerSnapshot;
        public IxdeZa.Core.Kernel.EntityId Owner => _owner;
        public int CachedFormulaCount => _formulas.Count;

        /// <summary>Progression revision bound to the authenticated owner snapshot.</summary>
        public uint ProgressionRevision => _progressionRevision;

        /// <summary>Loadout revision bound to the authenticated owner snapshot.</summary>
        public uint LoadoutRevision => _loadoutRevision;

        /// <summary>Compile budget bound to the authenticated owner snapshot.</summary>
        public FormulaBudget Budget => _budget;

        /// <summary>Cached formulas sorted by ID for deterministic presentation.</summary>
        public AbilityFormulaBlueprint[] Formulas
        {
            // Returns a new array on each call, so callers may reorder or change it without
            // touching the cache. The empty case returns the shared empty array. Sorting by
            // Id.Value makes the order independent of dictionary enumeration.
            get
            {
                if (_formulas.Count == 0)
                    return System.Array.Empty<AbilityFormulaBlueprint>();
                var result = new AbilityFormulaBlueprint[_formulas.Count];
                var index = 0;
                foreach (var formula in _formulas.Values)
                    result[index++] = formula;
                System.Array.Sort(result, (left, right) => left.Id.Value.CompareTo(right.Id.Value));
                return result;
            }
        }

        /// <summary>
        /// Drops a pending ID without applying any snapshot. Returns false for 0, an unknown ID, or
        /// an ID that was already completed.
        /// </summary>
        public bool CompleteRequest(ulong requestId) => requestId != 0 && _pending.Remove(requestId);

        /// <summary>
        /// The ID is removed only after the snapshot is accepted, so a rejected snapshot leaves the
        /// request pending. For example, if request 5 is pending and its snapshot has 65 formulas,
        /// this returns false and PendingCount does not change.
        /// </summary>
        public bool TryCompleteRequestAndApply(
            ulong requestId,
            IxdeZaFormulaOwnerSnapshotBroadcast snapshot,
            IxdeZa.Core.Kernel.EntityId expectedOwner)
        {
            if (requestId == 0 || !_pending.Contains(requestId))
                return false;
            if (!TryApplyOwnerSnapshot(snapshot, expectedOwner))
                return false;
            _pending.Remove(requestId);
            return true;
        }

        /// <summary>
        /// Clears all pending and owner state but keeps _nextRequestId. IDs issued after a
        /// reconnect therefore never repeat earlier ones, and late replies to pre-reconnect
        /// requests fail because their IDs are no longer pending.
        /// </summary>
        public void BeginReconnect()
        {
            _pending.Clear();
            _formulas.Clear();
            _owner = default;
            _progressionRevision = 0;
            _loadoutRevision = 0;
            _budget = default;
            _hasOwnerSnapshot = false;
        }

        public bool TryGetFormula(AbilityFormulaId formulaId, out AbilityFormulaBlueprint formula) =>
            _formulas.TryGetValue(formulaId, out formula);

        /// <summary>
        /// All-or-nothing. Entries are decoded into a local dictionary, and the cache is
        /// overwritten only after every entry passes. Any failure leaves the previous formulas,
        /// revisions and HasOwnerSnapshot as they were. It can also be called directly, without a
        /// pending request.
        /// </summary>
        public bool TryApplyOwnerSnapshot(
            IxdeZaFormulaOwnerSnapshotBroadcast wire,
            IxdeZa.Core.Kernel.EntityId authenticatedOwner)
        {
            // The limit of 64 entries matches the server, which sends an empty list rather than
            // more than 64 formulas and refuses to create a 65th draft.
            if (!authenticatedOwner.IsValid ||
                wire.Formulas == null ||
                wire.Formulas.Length > 64)
                return false;

            var formulas = new Dictionary<AbilityFormulaId, AbilityFormulaBlueprint>();
            // The budget is built from the wire values before validation but is stored only on the
            // commit path below.
            var budget = new FormulaBudget(
                wire.MaximumComplexity,
                wire.MaximumWidth,
                wire.MaximumHeight,
                wire.MaximumPotency,
                wire.MaximumReachMillimeters);
            try
            {
                for (var index = 0; index < wire.Formulas.Length; index++)
                {
                    var source = wire.Formulas[index];
                    // One bad entry rejects the whole snapshot: a zero ID or revision, a failed
                    // decode, a missing or blank source template key, or a duplicate ID. For
                    // example, if two entries decode to the same formula ID, the second TryAdd
                    // returns false and nothing is applied.
                    if (source.FormulaId == 0 ||
                        source.FormulaRevision == 0 ||
                        !IxdeZaFormulaWireCodec.TryDecodeSnapshot(
                            source, authenticatedOwner, out var formula) ||
                        !source.HasSourceTemplate ||
                        string.IsNullOrWhiteSpace(source.SourceTemplateKey) ||
                        !formulas.TryAdd(formula.Id, formula))
                        return false;
                }
            }
            catch (System.ArgumentException)
            {
                // An ArgumentException thrown while decoding or adding entries counts as a
                // rejected snapshot and is not rethrown.
                return false;
            }

            // _formulas is readonly, so the validated entries are copied in instead of the
            // reference being swapped.
            _formulas.Clear();
            foreach (var pair in formulas)
                _formulas.Add(pair.Key, pair.Value);
            _owner = authenticatedOwner;
            _progressionRevision = wire.ProgressionRevision;
            _loadoutRevision = wire.LoadoutRevision;
            _budget = budget;
            _hasOwnerSnapshot = true;
            return true;
        }
    }

    /// <summary>
    /// Server-authoritative adapter from network command messages to formula authority.
    /// The caller must derive the actor only from an authenticated FishNet connection.
    /// </summary>
    public sealed class IxdeZaFormulaOwnerAuthoritySession
    {
        /// <summary>
        /// Only the authority is required. Any other dependency may be null, and each method then
        /// falls back: no progression gives stale or rejected results, no validator skips that
        /// check, no preparation provider means TargetOrGround, and no loadouts or compile context
        /// makes equip fail with NotCompiled.
        /// </summary>
        public IxdeZaFormulaOwnerAuthoritySession(
            AbilityFormulaAuthority authority,
            AbilityLoadoutStore loadouts,
            System.Func<IxdeZa.Core.Kernel.EntityId, IxdeZa.Core.Entities.ProgressionSnapshot> progressionProvider,
            System.Func<IxdeZa.Core.Kernel.EntityId, FormulaCompileContext> compileContextProvider,
            System.Func<IxdeZa.Core.Kernel.EntityId, bool> inCombatProvider,
            System.Func<AbilityFormulaBlueprint, bool> sourceCellValidator,
            System.Func<IxdeZa.Core.Kernel.EntityId, FormulaPreparationContext> preparationContextProvider = null)
        {
            _authority = authority ?? throw new System.ArgumentNullException(nameof(authority));
            _loadouts = loadouts;
            _progressionProvider = progressionProvider;
            _compileContextProvider = compileContextProvider;
            _inCombatProvider = inCombatProvider;
            _sourceCellValidator = sourceCellValidator;
            _preparationContextProvider = preparationContextProvider;
        }

        private readonly AbilityFormulaAuthority _authority;
        private readonly AbilityLoadoutStore _loadouts;
        /// <summary>
        /// Each provider is invoked per call with the actor. Only the progression and preparation
        /// providers run inside try/catch, through GetProgression and GetPreparationContext. An
        /// exception from the compile-context, in-combat or source-cell delegates leaves the
        /// calling method.
        /// </summary>
        private readonly System.Func<IxdeZa.Core.Kernel.EntityId, IxdeZa.Core.Entities.ProgressionSnapshot> _progressionProvider;
        private readonly System.Func<IxdeZa.Core.Kernel.EntityId, FormulaCompileContext> _compileContextProvider;
        private readonly System.Func<IxdeZa.Core.Kernel.EntityId, bool> _inCombatProvider;
        private readonly System.Func<AbilityFormulaBlueprint, bool> _sourceCellValidator;
        private readonly System.Func<IxdeZa.Core.Kernel.EntityId, FormulaPreparationContext> _preparationContextProvider;

        /// <summary>
        /// Validates in a fixed order: request ID, wire decode against the actor's progression, the
        /// optional source-cell check, then presence of a source template key. After that it
        /// creates a draft when FormulaId is 0 and updates an existing draft otherwise. The one
        /// result object is filled in on every path.
        /// </summary>
        public IxdeZaFormulaEditResultBroadcast ProcessEdit(
            IxdeZa.Core.Kernel.EntityId authenticatedActor,
            IxdeZaFormulaEditCommandBroadcast wire)
        {
            // The defaults echo the wire's request ID, formula ID and expected revision with a
            // Rejected status, so early returns only need to set the error and snapshot.
            var invalidRequest = new IxdeZaFormulaEditResultBroadcast
            {
                RequestId = wire.RequestId,
                FormulaId = wire.FormulaId,
                NewRevision = wire.ExpectedFormulaRevision,
                TransportStatus = (byte)IxdeZaNonAuthoritativeResult.Rejected,
                Error = FormulaAuthorityError.None
            };
            var progression = GetProgression(authenticatedActor);
            if (wire.RequestId == 0)
            {
                invalidRequest.Error = FormulaAuthorityError.Forged;
                invalidRequest.TransportStatus = (byte)IxdeZaNonAuthoritativeResult.Forged;
                invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
                return invalidRequest;
            }
            var decodeError = FormulaAuthorityError.None;
            // A null progression short-circuits before decoding, which leaves decodeError as None.
            // The reply is then Rejected with Error None.
            if (progression == null ||
                !IxdeZaFormulaWireCodec.TryDecodeEdit(
                    wire,
                    authenticatedActor,
                    progression,
                    out var command,
                    out decodeError))
            {
                invalidRequest.Error = decodeError;
                // Only a Forged decode error is reported as a Forged transport status. Every other
                // decode error is Rejected.
                invalidRequest.TransportStatus = decodeError == FormulaAuthorityError.Forged
                    ? (byte)IxdeZaNonAuthoritativeResult.Forged
                    : (byte)IxdeZaNonAuthoritativeResult.Rejected;
                invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
                return invalidRequest;
            }
            // When no validator is supplied, this check is skipped.
            if (_sourceCellValidator != null && !_sourceCellValidator(command))
            {
                invalidRequest.Error = FormulaAuthorityError.Forged;
                invalidRequest.TransportStatus = (byte)IxdeZaNonAuthoritativeResult.Forged;
                invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
                return invalidRequest;
            }
            // The broadcast schema deliberately rejects non-source-backed blueprints.
            // If the command crossed a direct bypass, address a draft that cannot
            // exist without adopting that unsupported identity.
            if (!command.SourceTemplateKey.HasValue)
            {
                invalidRequest.Error = FormulaAuthorityError.Forged;
                invalidRequest.TransportStatus = (byte)IxdeZaNonAuthoritativeResult.Forged;
                invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
                return invalidRequest;
            }
            var success = false;
            var formulaId = new AbilityFormulaId(wire.FormulaId);
            var newRevision = 0u;
            var error = FormulaAuthorityError.None;
            // FormulaId 0 requests a new draft. The actor's existing drafts are counted across all
            // drafts: with 63 owned, a create is attempted, and with 64 it is refused as
            // BudgetExceeded with formula ID 0 and revision 0.
            if (wire.FormulaId == 0)
            {
                var drafts = _authority.GetAllDrafts();
                var accountDrafts = 0;
                for (var index = 0; index < drafts.Count; index++)
                    if (drafts[index].Owner == authenticatedActor)
                        accountDrafts++;
                if (accountDrafts >= 64)
                {
                    success = false;
                    formulaId = default;
                    newRevision = 0;
                    error = FormulaAuthorityError.BudgetExceeded;
                }
                else
                {
                    // On success, the authority supplies the new ID and revision, and these are
                    // copied into the reply below.
                    success = _authority.TryCreateDraft(authenticatedActor, command, out formulaId, out newRevision);
                }
                invalidRequest.FormulaId = formulaId.Value;
                invalidRequest.NewRevision = newRevision;
            }
            else
            {
                formulaId = new AbilityFormulaId(wire.FormulaId);
                // Update path. A missing draft echoes the client's expected revision. A different
                // owner or a mismatched template key is reported as Forged with the stored
                // revision, so the client sees the server's current value.
                if (!_authority.TryGetDraft(
                    formulaId,
                    out var draftOwner,
                    out var draftRevision,
                    out var draftBlueprint))
                {
                    success = false;
                    error = FormulaAuthorityError.Missing;
                    newRevision = wire.ExpectedFormulaRevision;
                }
                else if (draftOwner != authenticatedActor)
                {
                    success = false;
                    error = FormulaAuthorityError.Forged;
                    newRevision = draftRevision;
                }
                else if (!draftBlueprint.SourceTemplateKey.HasValue ||
                         !command.SourceTemplateKey.HasValue ||
                         draftBlueprint.SourceTemplateKey.Value != command.SourceTemplateKey.Value)
                {
                    success = false;
                    error = FormulaAuthorityError.Forged;
                    newRevision = draftRevision;
                }
                else
                {
                    // The stored draft revision, not the wire-claimed CAS value,
                    // is authoritative for a compatible update. The authority's
                    // compare-and-swap then remains the sole stale/forgery gate.
                    command = new AbilityFormulaBlueprint(
                        formulaId,
                        authenticatedActor,
                        draftRevision,
                        command.DisplayName,
                        command.Cells,
                        draftBlueprint.SourceTemplateKey);
                    // By this point the blueprint's ID, owner, revision and template key all come
                    // from server state, and only the display name and cells come from the wire.
                    // wire.ExpectedFormulaRevision is passed only as the compare value.
                    success = _authority.TryUpdateDraft(
                        authenticatedActor,
                        formulaId,
                        wire.ExpectedFormulaRevision,
                        command,
                        out newRevision,
                        out error);
                }
                invalidRequest.FormulaId = formulaId.Value;
                invalidRequest.NewRevision = newRevision;
            }
            // The snapshot is captured after the create or update, so it already includes the
            // changed draft. On success, Error is forced to None whatever the authority's out
            // value was.
            invalidRequest.Success = success;
            invalidRequest.Error = success ? FormulaAuthorityError.None : error;
            invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
            return invalidRequest;
        }

        /// <summary>
        /// All preconditions are joined in one &amp;&amp; chain, so TryDeleteDraft runs only if
        /// every one holds. The error is then reclassified, and stale progression wins over Forged:
        /// RequestId 0 with a stale progression yields StaleProgression. An invalid actor gets no
        /// progression and is also reported as stale. If every precondition holds but the delete
        /// fails, the authority's error is kept.
        /// </summary>
        public IxdeZaFormulaEditResultBroadcast ProcessDelete(
            IxdeZa.Core.Kernel.EntityId authenticatedActor,
            IxdeZaFormulaDeleteCommandBroadcast wire)
        {
            var invalidRequest = new IxdeZaFormulaEditResultBroadcast
            {
                RequestId = wire.RequestId,
                FormulaId = wire.FormulaId,
                NewRevision = wire.FormulaRevision,
                TransportStatus = (byte)IxdeZaNonAuthoritativeResult.Rejected
            };
            var progression = GetProgression(authenticatedActor);
            var error = FormulaAuthorityError.None;
            var success = wire.RequestId != 0 &&
                          wire.FormulaId != 0 &&
                          wire.FormulaRevision != 0 &&
                          progression != null &&
                          progression.Revision == wire.ExpectedProgressionRevision &&
                          authenticatedActor.IsValid &&
                          _authority.TryDeleteDraft(
                              authenticatedActor,
                              new AbilityFormulaId(wire.FormulaId),
                              wire.FormulaRevision,
                              out error);
            if (progression == null || progression.Revision != wire.ExpectedProgressionRevision)
                error = FormulaAuthorityError.StaleProgression;
            else if (wire.RequestId == 0 || wire.FormulaId == 0 || wire.FormulaRevision == 0)
                error = FormulaAuthorityError.Forged;
            invalidRequest.Success = success;
            invalidRequest.Error = success ? FormulaAuthorityError.None : error;
            invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
            return invalidRequest;
        }

        /// <summary>
        /// Checks run in priority order: zero IDs or revision give Forged, a progression mismatch
        /// gives StaleProgression, and missing loadouts, compile-context or in-combat providers
        /// give NotCompiled. The loadout revision check and the two discarded outputs are left to
        /// TryCompileAndEquip. The reply echoes the slot but not the formula ID.
        /// </summary>
        public IxdeZaFormulaEquipResultBroadcast ProcessEquip(
            IxdeZa.Core.Kernel.EntityId authenticatedActor,
            IxdeZaFormulaEquipCommandBroadcast wire)
        {
            var invalidRequest = new IxdeZaFormulaEquipResultBroadcast
            {
                RequestId = wire.RequestId,
                Slot = wire.Slot,
                TransportStatus = (byte)IxdeZaNonAuthoritativeResult.Rejected
            };
            var error = FormulaAuthorityError.None;
            var progression = GetProgression(authenticatedActor);
            var success = false;
            if (wire.RequestId == 0 || wire.FormulaId == 0 || wire.FormulaRevision == 0)
            {
                error = FormulaAuthorityError.Forged;
            }
            else if (progression == null ||
                     progression.Revision != wire.ExpectedProgressionRevision)
            {
                error = FormulaAuthorityError.StaleProgression;
            }
            else if (_authority != null && _loadouts != null &&
                     _compileContextProvider != null && _inCombatProvider != null)
            {
                var compileContext = _compileContextProvider(authenticatedActor);
                // Falls back to TargetOrGround when no provider is set or the provider throws.
                var preparation = GetPreparationContext(authenticatedActor);
                success = _authority.TryCompileAndEquip(
                    authenticatedActor,
                    new AbilityFormulaId(wire.FormulaId),
                    wire.FormulaRevision,
                    preparation,
                    _inCombatProvider(authenticatedActor),
                    compileContext,
                    wire.Slot,
                    _loadouts,
                    wire.ExpectedLoadoutRevision,
                    out _,
                    out _,
                    out error);
            }
            else
            {
                error = FormulaAuthorityError.NotCompiled;
            }
            invalidRequest.Success = success;
            invalidRequest.Error = success ? FormulaAuthorityError.None : error;
            invalidRequest.OwnerSnapshot = CaptureOwnerSnapshot(authenticatedActor);
            return invalidRequest;
        }

        /// <summary>
        /// An invalid actor gets an all-default snapshot with no formulas. Otherwise, the
        /// progression revision is 0 when unavailable, and the loadout revision and budget fields
        /// stay default when there is no loadout or compile context.
        /// </summary>
        public IxdeZaFormulaOwnerSnapshotBroadcast CaptureOwnerSnapshot(IxdeZa.Core.Kernel.EntityId authenticatedActor)
        {
            var snapshot = new IxdeZaFormulaOwnerSnapshotBroadcast
            {
                Formulas = System.Array.Empty<IxdeZaFormulaSourceSnapshotBroadcast>()
            };
            if (!authenticatedActor.IsValid)
                return snapshot;

            var progression = GetProgression(authenticatedActor);
            snapshot.ProgressionRevision = progression != null ? progression.Revision : 0u;
            if (_loadouts != null && _loadouts.TryGet(authenticatedActor, out var loadout))
                snapshot.LoadoutRevision = loadout.Revision;

            var context = _compileContextProvider != null ? _compileContextProvider(authenticatedActor) : null;
            if (context != null)
            {
                snapshot.MaximumComplexity = context.Budget.MaximumComplexity;
                snapshot.MaximumWidth = context.Budget.MaximumWidth;
                snapshot.MaximumHeight = context.Budget.MaximumHeight;
                snapshot.MaximumPotency = context.Budget.MaximumPotency;
                snapshot.MaximumReachMillimeters = context.Budget.MaximumReachMillimeters;
            }

            var drafts = _authority.GetAllDrafts();
            var ownedDrafts = new List<(AbilityFormulaId Id, uint Revision, IxdeZa.Core.Kernel.EntityId Owner, AbilityFormulaBlueprint Blueprint)>();
            for (var index = 0; index < drafts.Count; index++)
            {
                var draft = drafts[index];
                if (draft.Owner != authenticatedActor)
                    continue;
                ownedDrafts.Add(draft);
            }
            // Sorting by ID gives the same order as the client's Formulas property.
            ownedDrafts.Sort((left, right) => left.Id.Value.CompareTo(right.Id.Value));
            // The cap counts every owned draft, including ones without a template. For example, 65
            // owned drafts, 2 of them template-less, still produce an empty list while the
            // revisions and budget stay filled. The client accepts that and empties its cache.
            if (ownedDrafts.Count > 64)
                return snapshot;

            var owned = new List<IxdeZaFormulaSourceSnapshotBroadcast>(ownedDrafts.Count);
            for (var index = 0; index < ownedDrafts.Count; index++)
            {
                var draft = ownedDrafts[index];
                // Template-less drafts are left out because the client rejects the whole snapshot
                // if any entry lacks a source template.
                if (!draft.Blueprint.SourceTemplateKey.HasValue)
                    continue;
                owned.Add(ToSourceSnapshot(draft.Blueprint));
            }
            snapshot.Formulas = owned.ToArray();
            return snapshot;
        }

        /// <summary>
        /// Returns null for an invalid actor, a missing provider, or a provider that throws.
        /// Callers treat null as stale or rejected progression.
        /// </summary>
        private IxdeZa.Core.Entities.ProgressionSnapshot GetProgression(IxdeZa.Core.Kernel.EntityId actor)
        {
            if (!actor.IsValid || _progressionProvider == null)
                return null;
            try
            {
                return _progressionProvider(actor);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Any failure to get a context falls back to TargetOrGround, so equip still runs with a
        /// default preparation.
        /// </summary>
        private FormulaPreparationContext GetPreparationContext(IxdeZa.Core.Kernel.EntityId actor)
        {
            if (!actor.IsValid || _preparationContextProvider == null)
                return FormulaPreparationContext.TargetOrGround;
            try
            {
                return _preparationContextProvider(actor);
            }
            catch (System.Exception)
            {
                return FormulaPreparationContext.TargetOrGround;
            }
        }

        /// <summary>
        /// HasSourceTemplate and SourceTemplateKey mirror the blueprint's optional key, and the
        /// inner key value is sent as the string.
        /// </summary>
        private static IxdeZaFormulaSourceSnapshotBroadcast ToSourceSnapshot(AbilityFormulaBlueprint blueprint) =>
            new IxdeZaFormulaSourceSnapshotBroadcast
            {
                FormulaId = blueprint.Id.Value,
                FormulaRevision = blueprint.Revision,
                DisplayName = blueprint.DisplayName,
                Cells = IxdeZaFormulaWireCodec.EncodeCells(blueprint.Cells),
                HasSourceTemplate = blueprint.SourceTemplateKey.HasValue,
                SourceTemplateKey = blueprint.SourceTemplateKey.HasValue ? blueprint.SourceTemplateKey.Value.Value : null
            };
    }
}
