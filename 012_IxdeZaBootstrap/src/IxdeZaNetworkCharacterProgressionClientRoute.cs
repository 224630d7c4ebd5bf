using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Immutable client-observed progression intent. AttributeHandle is copied
    /// only from the pack attached to that snapshot; AttributeKey remains the
    /// sole authorial identity and no transport association is implied.
    /// </summary>
    public readonly struct IxdeZaNetworkAttributeIntentSubmission
    {
        /// <summary>
        /// These are the wire codes for the intent kind; 0 is neither.
        /// </summary>
        public static byte AllocateKind => 1;
        public static byte RetrainKind => 2;

        public IxdeZaNetworkAttributeIntentSubmission(
            ulong requestId, ulong ownerId, uint expectedRevision, uint attributeHandle, int amount, byte kind)
        {
            RequestId = requestId;
            OwnerId = ownerId;
            ExpectedRevision = expectedRevision;
            AttributeHandle = attributeHandle;
            Amount = amount;
            Kind = kind;
        }

        public ulong RequestId { get; }
        public ulong OwnerId { get; }
        public uint ExpectedRevision { get; }
        public uint AttributeHandle { get; }
        public int Amount { get; }
        public byte Kind { get; }
    }

    /// <summary>
    /// Progression transport route. Allocation intents are accepted only for
    /// attribute keys active in the current WorldPack; retraining carries no
    /// attribute. Only progression actions are reachable through this route.
    /// </summary>
    public sealed class IxdeZaNetworkCharacterProgressionTransport
    {
        private readonly ActiveWorldPackSet _pack;
        private readonly Func<IxdeZaNetworkAttributeIntentSubmission, ulong> _submit;

        public IxdeZaNetworkCharacterProgressionTransport(
            ActiveWorldPackSet pack,
            Func<IxdeZaNetworkAttributeIntentSubmission, ulong> submit)
        {
            _pack = pack ?? throw new ArgumentNullException(nameof(pack));
            _submit = submit ?? throw new ArgumentNullException(nameof(submit));
        }

        public ulong Submit(IxdeZaCharacterProgressionAction action)
        {
            uint handle;
            int amount;
            byte kind;
            switch (action.Kind)
            {
                case IxdeZaProgressionActionKind.Allocate:
                    ContentHandle attribute = default;
                    // All three checks must hold: the key resolves, the handle has an attribute
                    // definition, and the declaration behind the handle carries the same key as
                    // that definition.
                    if (!_pack.TryResolveAttribute(action.AttributeKey, ref attribute)
                        || !_pack.TryGetAttribute(attribute, out WorldAttributeDefinition definition)
                        || _pack.Content.GetDeclaration(attribute).Key != definition.Key)
                    {
                        throw new ArgumentException(
                            "Attribute key is not active in the current WorldPack.",
                            nameof(action));
                    }
                    handle = attribute.Value;
                    amount = action.Amount;
                    kind = IxdeZaNetworkAttributeIntentSubmission.AllocateKind;
                    break;
                case IxdeZaProgressionActionKind.Retrain:
                    // Retraining names no attribute, so handle and amount go out as 0.
                    handle = 0;
                    amount = 0;
                    kind = IxdeZaNetworkAttributeIntentSubmission.RetrainKind;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(action));
            }
            // Request and owner ids go out as 0 here. The value the submitter returns is taken as
            // the request id.
            return _submit.Invoke(new IxdeZaNetworkAttributeIntentSubmission(
                0, 0, action.ExpectedRevision, handle, amount, kind));
        }
    }

    /// <summary>
    /// Pending single-flight state. A session generation change clears in-flight
    /// capacity without writing a result; the UI retains its prior snapshot and
    /// can retry or observe a later canonical progression snapshot.
    /// </summary>
    public sealed class IxdeZaNetworkCharacterProgressionRequestState
    {
        private readonly Func<IxdeZaCharacterProgressionAction, ulong> _submit;
        private uint _sessionGeneration;

        public IxdeZaNetworkCharacterProgressionRequestState(
            Func<IxdeZaCharacterProgressionAction, ulong> submit, uint sessionGeneration)
        {
            _submit = submit ?? throw new ArgumentNullException(nameof(submit));
            _sessionGeneration = sessionGeneration;
        }

        public ulong PendingRequestId { get; private set; }

        /// <summary>
        /// Single flight: while a request is pending, a second one is rejected as InvalidIntent
        /// without reaching the transport. Zero means none pending, so a submitter returning 0
        /// reports Unavailable and leaves nothing pending.
        /// </summary>
        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action)
        {
            if (PendingRequestId != 0)
            {
                return IxdeZaPlayerUiSubmissionStatus.InvalidIntent;
            }
            try
            {
                ulong requestId = _submit.Invoke(action);
                if (requestId == 0)
                {
                    return IxdeZaPlayerUiSubmissionStatus.Unavailable;
                }
                PendingRequestId = requestId;
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }
            catch (InvalidOperationException)
            {
                return IxdeZaPlayerUiSubmissionStatus.Unavailable;
            }
            catch (ArgumentException)
            {
                return IxdeZaPlayerUiSubmissionStatus.InvalidIntent;
            }
        }

        public bool ObserveCompletion(ulong requestId)
        {
            // A zero id never completes anything. A stale or foreign id leaves the pending request
            // untouched.
            if (requestId == 0 || requestId != PendingRequestId)
            {
                return false;
            }
            PendingRequestId = 0;
            return true;
        }

        public bool ObserveSessionGeneration(uint sessionGeneration)
        {
            // Reporting the same generation again is a no-op and keeps the pending request.
            if (sessionGeneration == _sessionGeneration)
            {
                return false;
            }
            _sessionGeneration = sessionGeneration;
            PendingRequestId = 0;
            return true;
        }
    }

    /// <summary>
    /// Explicit owner/session route. It requires a valid authenticated owner and
    /// exposes progression only after a canonical snapshot for that owner arrives.
    /// Snapshots are sequenced by canonical server revision.
    /// </summary>
    public sealed class IxdeZaNetworkCharacterProgressionClientRoute : IIxdeZaNetworkCharacterProgressionSessionBackend
    {
        private readonly ActiveWorldPackSet _pack;
        private readonly IxdeZaNetworkCharacterProgressionRequestState _requests;
        private readonly Func<bool> _canRetrainAtGuild;
        private EntityId _owner;
        private ProgressionSnapshot _canonical;

        public IxdeZaNetworkCharacterProgressionClientRoute(
            ActiveWorldPackSet pack,
            EntityId owner,
            IxdeZaNetworkCharacterProgressionTransport transport,
            uint sessionGeneration,
            Func<bool> canRetrainAtGuild)
        {
            _pack = pack ?? throw new ArgumentNullException(nameof(pack));
            if (!owner.IsValid) throw new ArgumentException("Authenticated progression owner must be valid.", nameof(owner));
            if (transport == null) throw new ArgumentNullException(nameof(transport));
            _owner = owner;
            // Submissions go through transport.Submit, so its exceptions land in the request
            // state's catch clauses.
            _requests = new IxdeZaNetworkCharacterProgressionRequestState(
                transport.Submit, sessionGeneration);
            _canRetrainAtGuild = canRetrainAtGuild ?? throw new ArgumentNullException(nameof(canRetrainAtGuild));
        }

        public ulong PendingRequestId => _requests.PendingRequestId;

        public IxdeZaCharacterProgressionSnapshot Capture(bool canRetrainAtGuild)
        {
            // Null until a canonical snapshot for the current owner has been observed, and null
            // again after an owner or generation change.
            return _owner.IsValid && _canonical != null
                ? IxdeZaCharacterProgressionSnapshotProjector.Project(_pack, _canonical, canRetrainAtGuild)
                : null;
        }

        public IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot() =>
            Capture(_canRetrainAtGuild.Invoke());

        public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action) =>
            _requests.Execute(action);

        /// <summary>
        /// Returns true whenever the snapshot belongs to the owner, even if it was older and
        /// ignored, so true means the owner matched, not that it was stored. Example: with revision
        /// 5 stored, incoming 4 keeps 5 and returns true, while incoming 5 replaces it.
        /// </summary>
        public bool ObserveCanonicalProgression(ProgressionSnapshot canonical)
        {
            if (canonical == null || !_owner.IsValid || canonical.Owner != _owner)
            {
                return false;
            }
            // Accept equal or newer revision, reject older.
            if (_canonical == null || canonical.Revision >= _canonical.Revision)
            {
                _canonical = canonical;
            }
            return true;
        }

        /// <summary>
        /// The snapshot is applied before the request id is checked, so a mismatched id can still
        /// update progression. A null or foreign snapshot leaves the pending request in place even
        /// when the id matches.
        /// </summary>
        public bool ObserveCompletion(ulong requestId, ProgressionSnapshot canonical)
        {
            if (!ObserveCanonicalProgression(canonical))
            {
                return false;
            }
            return _requests.ObserveCompletion(requestId);
        }

        public bool ObserveSessionGeneration(uint sessionGeneration, EntityId owner)
        {
            // The generation check runs first and clears any pending request when the generation
            // moved. If the generation is unchanged but the owner differs, canonical data and the
            // pending request id are both dropped.
            if (!_requests.ObserveSessionGeneration(sessionGeneration) && owner == _owner)
            {
                return false;
            }
            // A new server owner must be rediscovered explicitly; old canonical/pending
            // state cannot be reused merely because mechanical handles retained values.
            _owner = owner;
            _canonical = null;
            _requests.ObserveCompletion(_requests.PendingRequestId);
            return true;
        }
    }
}
