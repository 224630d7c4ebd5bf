/*
 * Handles an attribute intent sent by a client, checking it against the server's canonical state
 * before mutating. A request is first looked up by authenticated owner and request id; a retry
 * with identical fields gets its earlier result back, and a reused id with different fields is
 * rejected as a duplicate. New requests are decoded against the authenticated owner, checked for
 * ownership and an exact expected revision against a freshly captured snapshot, and then passed to
 * the mutation handler. Every outcome, failures included, goes through Remember, which stores the
 * result when the owner is valid and the request id is nonzero. Each owner's stored results are
 * bounded by a FIFO queue of request ids.
 */
using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaAttributeIntentProcessor
    {
        /// <summary>
        /// Per-owner cap on stored results; at 64 stored ids, a 65th request evicts the oldest one
        /// first, so the count stays at 64.
        /// </summary>
        public const int MaximumCompletedRequestsPerOwner = 64;

        /// <summary>
        /// Only called through Capture, which turns an invalid owner or a thrown exception into
        /// null.
        /// </summary>
        private readonly Func<EntityId, ProgressionSnapshot> _captureCanonicalSnapshot;
        private readonly IxdeZaAttributeMutationHandler _mutate;
        /// <summary>
        /// Stores the fingerprint next to the result so that a reused request id with changed
        /// fields can be told apart from a plain retry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<AttributeRequestKey, CompletedAttributeRequest> _completed
            = new System.Collections.Generic.Dictionary<AttributeRequestKey, CompletedAttributeRequest>();
        /// <summary>
        /// Records request ids in insertion order so Remember can evict the oldest entries from
        /// _completed; an owner's queue stays in this map once created.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<EntityId, System.Collections.Generic.Queue<ulong>> _completedRequestIdsByOwner
            = new System.Collections.Generic.Dictionary<EntityId, System.Collections.Generic.Queue<ulong>>();


        private readonly struct CompletedAttributeRequest
        {
            public CompletedAttributeRequest(AttributeIntentFingerprint fingerprint, IxdeZaAttributeResultWire result)
            {
                Fingerprint = fingerprint;
                Result = result;
            }

            public AttributeIntentFingerprint Fingerprint { get; }
            public IxdeZaAttributeResultWire Result { get; }
        }

        /// <summary>
        /// Covers the payload fields of an intent but not its request id, which belongs to the key.
        /// </summary>
        private readonly struct AttributeIntentFingerprint : IEquatable<AttributeIntentFingerprint>
        {
            public AttributeIntentFingerprint(EntityId authenticatedOwner, IxdeZaAttributeIntentWire intent)
            {
                // The packet's own owner id is used only when the authenticated owner is invalid,
                // and Remember never stores such requests.
                OwnerId = authenticatedOwner.IsValid ? authenticatedOwner.Value : intent.OwnerId;
                ExpectedRevision = intent.ExpectedRevision;
                AttributeHandle = intent.AttributeHandle;
                Amount = intent.Amount;
                Kind = intent.Kind;
            }

            private ulong OwnerId { get; }
            private uint ExpectedRevision { get; }
            private uint AttributeHandle { get; }
            private int Amount { get; }
            private byte Kind { get; }

            public bool Equals(AttributeIntentFingerprint other)
            {
                return OwnerId == other.OwnerId
                    && ExpectedRevision == other.ExpectedRevision
                    && AttributeHandle == other.AttributeHandle
                    && Amount == other.Amount
                    && Kind == other.Kind;
            }

            public override bool Equals(object obj)
            {
                return obj is AttributeIntentFingerprint other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(
                    OwnerId,
                    ExpectedRevision,
                    AttributeHandle,
                    Amount,
                    Kind);
            }
        }

        /// <summary>
        /// Pairs the owner with the request id, so the same id sent by two owners gives two
        /// separate entries.
        /// </summary>
        private readonly struct AttributeRequestKey : IEquatable<AttributeRequestKey>
        {
            public AttributeRequestKey(EntityId owner, ulong requestId)
            {
                Owner = owner;
                RequestId = requestId;
            }

            private EntityId Owner { get; }
            private ulong RequestId { get; }

            public bool Equals(AttributeRequestKey other)
            {
                return Owner == other.Owner
                    && RequestId == other.RequestId;
            }

            public override bool Equals(object obj)
            {
                return obj is AttributeRequestKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(Owner, RequestId);
            }
        }

public IxdeZaAttributeIntentProcessor(
            Func<EntityId, ProgressionSnapshot> captureCanonicalSnapshot,
            IxdeZaAttributeMutationHandler mutate)
        {
            _captureCanonicalSnapshot = captureCanonicalSnapshot ?? throw new ArgumentNullException(nameof(captureCanonicalSnapshot));
            _mutate = mutate ?? throw new ArgumentNullException(nameof(mutate));
        }

        /// <summary>
        /// Decodes and validates the submitted packet, applies it through the supplied canonical owner,
        /// and returns a fully populated result packet.
        /// </summary>
        public IxdeZaAttributeResultWire Process(
            EntityId authenticatedOwner,
            IxdeZaAttributeIntentWire submitted)
        {
            // Built before any validation so that rejected packets are also stored under their id.
            AttributeRequestKey requestKey = new AttributeRequestKey(authenticatedOwner, submitted.RequestId);
            AttributeIntentFingerprint requestFingerprint = new AttributeIntentFingerprint(authenticatedOwner, submitted);
            // Invalid owners and request id 0 skip the lookup, matching the condition under which
            // Remember stores results.
            if (authenticatedOwner.IsValid
                && submitted.RequestId != 0U
                && _completed.TryGetValue(requestKey, out CompletedAttributeRequest completed))
            {
                // A different payload under a stored id gets a DuplicateMutationRequest result
                // with fresh state; that result is not stored and the mutation does not run.
                return completed.Fingerprint.Equals(requestFingerprint)
                    ? completed.Result
                    : IxdeZaAttributeResultFactory.CreateUnavailable(
                        submitted,
                        ProgressionMutationError.DuplicateMutationRequest,
                        Capture(authenticatedOwner));
            }

            // Captured before decoding so that even a decode failure reports the owner's current
            // state.
            ProgressionSnapshot current = Capture(authenticatedOwner);
            if (!IxdeZaAttributeWireCodec.TryDecodeIntent(
                    submitted,
                    authenticatedOwner,
                    out IxdeZaAttributeIntentWire trusted,
                    out ProgressionMutationError decodeError))
            {
                return Remember(
                    requestKey,
                    authenticatedOwner,
                    requestFingerprint,
                    submitted,
                    false,
                    decodeError,
                    current);
            }

            // Null here means an invalid owner or a failed capture.
            if (current is null || current.Owner != authenticatedOwner)
            {
                return Remember(
                    requestKey,
                    authenticatedOwner,
                    requestFingerprint,
                    trusted,
                    false,
                    ProgressionMutationError.IncorrectOwner,
                    current);
            }

            // The client must name the exact current revision; expecting 7 while the canonical
            // revision is 8 gives StaleClientState.
            if (trusted.ExpectedRevision != current.Revision)
            {
                return Remember(
                    requestKey,
                    authenticatedOwner,
                    requestFingerprint,
                    trusted,
                    false,
                    ProgressionMutationError.StaleClientState,
                    current);
            }

            bool success;
            ProgressionSnapshot afterSnapshot;
            // A throwing handler is reported as a failure with IncorrectOwner, and the snapshot is
            // then recaptured below.
            try
            {
                success = _mutate(
                    authenticatedOwner,
                    trusted,
                    out afterSnapshot,
                    out decodeError);
            }
            catch (Exception exception)
            {
                _ = exception;
                success = false;
                afterSnapshot = null;
                decodeError = ProgressionMutationError.IncorrectOwner;
            }

            // If the handler gave no snapshot, state is recaptured; if that also fails, the
            // pre-mutation snapshot is used, which is non-null after the owner check above.
            afterSnapshot = afterSnapshot ?? Capture(authenticatedOwner) ?? current;
            // If the resulting snapshot belongs to another entity, the result is turned into an
            // IncorrectOwner failure that reports the pre-mutation state.
            if (afterSnapshot.Owner != authenticatedOwner)
            {
                success = false;
                decodeError = ProgressionMutationError.IncorrectOwner;
                afterSnapshot = current;
            }

            // On success any error value the handler wrote is cleared.
            if (success)
            {
                decodeError = ProgressionMutationError.None;
            }

            return Remember(
                requestKey,
                authenticatedOwner,
                requestFingerprint,
                trusted,
                success,
                decodeError,
                afterSnapshot);
        }


        /// <summary>
        /// Returns how many request ids are stored for the owner, at most 64, or 0 if none were
        /// ever stored.
        /// </summary>
        public int CompletedRequestCount(EntityId owner)
        {
            return _completedRequestIdsByOwner.TryGetValue(owner, out System.Collections.Generic.Queue<ulong> requests)
                ? requests.Count
                : 0;
        }

        private ProgressionSnapshot Capture(EntityId owner)
        {
            if (!owner.IsValid)
            {
                return null;
            }

            try
            {
                return _captureCanonicalSnapshot(owner);
            }
            catch (Exception exception)
            {
                _ = exception;
                return null;
            }
        }

        private IxdeZaAttributeResultWire Remember(
            AttributeRequestKey key,
            EntityId authenticatedOwner,
            AttributeIntentFingerprint fingerprint,
            IxdeZaAttributeIntentWire intent,
            bool success,
            ProgressionMutationError error,
            ProgressionSnapshot snapshot)
        {
            IxdeZaAttributeResultWire result = IxdeZaAttributeResultFactory.Create(intent, success, error, snapshot);
            // Results for invalid owners or request id 0 are built and returned but not stored.
            if (authenticatedOwner.IsValid && intent.RequestId != 0U)
            {
                if (!_completedRequestIdsByOwner.TryGetValue(authenticatedOwner, out System.Collections.Generic.Queue<ulong> requests))
                {
                    requests = new System.Collections.Generic.Queue<ulong>();
                    _completedRequestIdsByOwner.Add(authenticatedOwner, requests);
                }

                // Evicts the oldest ids before adding, so the queue and _completed never hold more
                // than the cap per owner.
                while (requests.Count >= MaximumCompletedRequestsPerOwner)
                {
                    ulong evictedRequestId = requests.Dequeue();
                    _completed.Remove(new AttributeRequestKey(authenticatedOwner, evictedRequestId));
                }

                requests.Enqueue(intent.RequestId);
                // Indexer assignment overwrites an existing key instead of throwing.
                _completed[key] = new CompletedAttributeRequest(fingerprint, result);
            }

            return result;
        }

    }
}
