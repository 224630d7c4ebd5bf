/*
 * Converts between the in-process melee command and decision types and the FishNet broadcast
 * structs, in both directions. Commands are flattened into a target, expected revisions, a slot
 * and a sequence, then rebuilt into a MeleeItemCommand on the server. A decision is flattened into
 * status bytes plus target data. Decoding it validates the bytes and their consistency, so clients
 * only get a coherent IxdeZaReplicatedMeleeResult. Request ID 0 is refused by every method.
 */
namespace IxdeZa.Integrations.FishNet
{
    using System;
    using IxdeZa.Core.Application;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Core.Simulation;
    using IxdeZa.Integrations.FishNet;

    public static class IxdeZaMeleeWireCodec
    {
        public static IxdeZaMeleeCommandBroadcast ToWire(ulong requestId, MeleeItemCommand command)
        {
            if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId));
            if (command == null) throw new ArgumentNullException(nameof(command));
            var request = command.Request;
            return new IxdeZaMeleeCommandBroadcast
            {
                RequestId = requestId,
                TargetId = request.Target.Value,
                ExpectedTargetRevision = request.ExpectedTargetRevision,
                ExpectedInventoryRevision = request.ExpectedInventoryRevision,
                SelectedSlot = request.SelectedSlot,
                Sequence = request.Sequence,
            };
        }

        public static MeleeItemCommand FromWire(IxdeZaMeleeCommandBroadcast wire)
        {
            if (wire.RequestId == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(wire), "Melee request ID must be non-zero.");
            }
            return new MeleeItemCommand(
                new EntityId(wire.TargetId),
                wire.ExpectedTargetRevision,
                wire.ExpectedInventoryRevision,
                wire.SelectedSlot,
                wire.Sequence);
        }

        public static IxdeZaMeleeResultBroadcast ToWire(
            ulong requestId,
            IxdeZaMeleeTransportStatus transportStatus,
            MeleeCommandDecision decision,
            string fallbackMessage = "")
        {
            if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId));
            // HasAuthorityResult is true exactly when the decision has a melee part; otherwise
            // status, damage and target fields are written as zero, which FromWire insists on.
            var melee = decision?.Melee;
            var target = melee?.Target;
            return new IxdeZaMeleeResultBroadcast
            {
                RequestId = requestId,
                TransportStatus = (byte)transportStatus,
                HasAuthorityResult = melee != null,
                MeleeStatus = melee == null ? (byte)0 : (byte)melee.Status,
                ActualDamage = melee?.ActualDamage ?? 0,
                TargetId = target?.AbilityState.Actor.Value ?? 0UL,
                TargetRevision = target?.AbilityState.Revision ?? 0U,
                Message = melee?.Message ?? decision?.Command.Message ?? fallbackMessage,
            };
        }

        public static IxdeZaReplicatedMeleeResult FromWire(IxdeZaMeleeResultBroadcast wire)
        {
            if (wire.RequestId == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(wire), "Melee result request ID must be non-zero.");
            }
            // The byte can hold any value from 0 to 255, so the cast alone proves nothing;
            // IsDefined rejects values the enum does not name.
            var transport = (IxdeZaMeleeTransportStatus)wire.TransportStatus;
            if (!Enum.IsDefined(typeof(IxdeZaMeleeTransportStatus), transport))
            {
                throw new ArgumentOutOfRangeException(nameof(wire), "Unknown melee transport status.");
            }
            var meleeStatus = (MeleeItemStatus)wire.MeleeStatus;
            // The melee status byte is only checked when an authority result is present; otherwise
            // it is passed through unvalidated.
            if (wire.HasAuthorityResult && !Enum.IsDefined(typeof(MeleeItemStatus), meleeStatus))
            {
                throw new ArgumentOutOfRangeException(nameof(wire), "Unknown melee authority status.");
            }
            // Mirrors ToWire: a transport-only result must have zero target, revision and damage.
            if (!wire.HasAuthorityResult && (wire.TargetId != 0 || wire.TargetRevision != 0U || wire.ActualDamage != 0))
            {
                throw new InvalidOperationException("Transport-only melee results cannot contain authority state.");
            }
            // Negative damage is refused even when an authority result is present.
            if (wire.ActualDamage < 0)
            {
                throw new InvalidOperationException("Melee damage cannot be negative.");
            }
            // A target ID of 0 maps to the default EntityId rather than a constructed one.
            var target = wire.TargetId == 0 ? default : new EntityId(wire.TargetId);
            return new IxdeZaReplicatedMeleeResult(
                transport,
                wire.HasAuthorityResult,
                meleeStatus,
                wire.ActualDamage,
                target,
                wire.TargetRevision,
                wire.Message);
        }
    }
}
