/*
 * Checks attribute intents and results that cross the network against the authenticated owner,
 * builds result wires, and routes intents on the server. TryDecodeIntent checks an incoming intent
 * and stamps it with the authenticated owner. The server router then hands the intent to a
 * processor, or answers with an unavailable result built by the factory. TryDecodeResult checks
 * that result when it arrives. The factory encodes success as transport status 0 and failure as 1,
 * which is exactly the pairing TryDecodeResult requires, so the two must change together.
 */
using System;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet
{
    public static class IxdeZaAttributeWireCodec
    {
        /// <summary>
        /// Returns false with an error for a bad owner, request id or kind-specific payload; on
        /// success, decoded is a copy of wire whose OwnerId is forced to the authenticated owner.
        /// </summary>
        public static bool TryDecodeIntent(IxdeZaAttributeIntentWire wire, EntityId authenticatedOwner,
            out IxdeZaAttributeIntentWire decoded, out ProgressionMutationError error)
        {
            decoded = default;
            // An OwnerId of 0 means the client left the owner unset, and it is accepted; any other
            // value must equal the authenticated owner, and a request id of 0 is rejected.
            if (!authenticatedOwner.IsValid || wire.RequestId == 0 ||
                wire.OwnerId != 0 && wire.OwnerId != authenticatedOwner.Value)
            {
                error = ProgressionMutationError.OwnerMismatch;
                return false;
            }

            // Allocate needs a nonzero handle and a positive amount, so handle 7 with amount 3
            // passes while amount 0 fails; Retrain needs both fields at zero; any other kind fails
            // with InvalidActionKind.
            var kind = (IxdeZaAttributeActionKind)wire.Kind;
            if (kind == IxdeZaAttributeActionKind.Allocate)
            {
                if (wire.AttributeHandle == 0 || wire.Amount <= 0)
                {
                    error = ProgressionMutationError.InvalidArgument;
                    return false;
                }
            }
            else if (kind == IxdeZaAttributeActionKind.Retrain)
            {
                if (wire.AttributeHandle != 0 || wire.Amount != 0)
                {
                    error = ProgressionMutationError.InvalidArgument;
                    return false;
                }
            }
            else
            {
                error = ProgressionMutationError.InvalidActionKind;
                return false;
            }

            decoded = wire;
            // Overwriting here means a client-supplied owner of 0 never reaches downstream code.
            decoded.OwnerId = authenticatedOwner.Value;
            error = ProgressionMutationError.None;
            return true;
        }

        /// <summary>
        /// Returns true only when the header is consistent and the snapshot, if present, belongs to
        /// the authenticated owner; a null snapshot counts as valid.
        /// </summary>
        public static bool TryDecodeResult(IxdeZaAttributeResultWire wire, EntityId authenticatedOwner,
            out ProgressionSnapshot snapshot)
        {
            snapshot = null;
            // Success and status must agree: status 0 with Success false, or status 1 with Success
            // true, is rejected.
            if (!authenticatedOwner.IsValid || wire.RequestId == 0 || !IsKnownKind(wire.Kind) ||
                !IsKnownStatus(wire.TransportStatus) ||
                wire.Success != (wire.TransportStatus == 0))
            {
                return false;
            }

            try
            {
                // Any exception from parsing the snapshot is treated as a malformed result instead
                // of being propagated.
                snapshot = IxdeZaCreatureInteractionReplication.FromWire(wire.Snapshot);
            }
            catch (Exception)
            {
                return false;
            }
            return snapshot == null || snapshot.Owner == authenticatedOwner;
        }

        public static bool IsKnownKind(byte kind) =>
            kind == 1 || kind == 2;

        private static bool IsKnownStatus(byte status) =>
            status == 0 || status == 1;
    }

    public static class IxdeZaAttributeResultFactory
    {
        public static IxdeZaAttributeResultWire CreateUnavailable(IxdeZaAttributeIntentWire submitted,
            ProgressionMutationError error, ProgressionSnapshot canonicalSnapshot)
        {
            return Create(submitted, false, error, canonicalSnapshot);
        }

        /// <summary>
        /// Copies the request id and kind from the submitted intent so the receiver can match the
        /// reply to its request; the error is narrowed to a byte.
        /// </summary>
        public static IxdeZaAttributeResultWire Create(IxdeZaAttributeIntentWire submitted, bool success,
            ProgressionMutationError error, ProgressionSnapshot canonicalSnapshot)
        {
            return new IxdeZaAttributeResultWire
            {
                RequestId = submitted.RequestId,
                Kind = submitted.Kind,
                TransportStatus = success ? (byte)0 : (byte)1,
                Success = success,
                Error = (byte)error,
                Snapshot = IxdeZaCreatureInteractionReplication.ToWire(canonicalSnapshot)
            };
        }
    }

    /// <summary>
    /// Routes an authenticated intent to the attached processor. Without a processor, an unavailable
    /// result is returned that carries the canonical snapshot when it can be captured.
    /// </summary>
    public static class IxdeZaAttributeServerIntentRouter
    {
        public static IxdeZaAttributeResultWire Process(EntityId authenticatedOwner,
            IxdeZaAttributeIntentWire submitted, IxdeZaAttributeIntentProcessor processor,
            Func<EntityId, ProgressionSnapshot> captureCanonicalSnapshot)
        {
            if (!authenticatedOwner.IsValid)
            {
                return IxdeZaAttributeResultFactory.CreateUnavailable(submitted,
                    ProgressionMutationError.OwnerMismatch, null);
            }

            if (processor != null)
                return processor.Process(authenticatedOwner, submitted);

            // The snapshot callback is optional, and any exception it throws is swallowed, which
            // leaves the result without a snapshot; this path also reports OwnerMismatch.
            ProgressionSnapshot canonical = null;
            try
            {
                canonical = captureCanonicalSnapshot?.Invoke(authenticatedOwner);
            }
            catch (Exception)
            {
                canonical = null;
            }
            return IxdeZaAttributeResultFactory.CreateUnavailable(submitted,
                ProgressionMutationError.OwnerMismatch, canonical);
        }
    }
}
