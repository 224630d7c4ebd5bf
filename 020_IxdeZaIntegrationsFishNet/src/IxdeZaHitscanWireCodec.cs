/*
 * Converts hitscan commands and authority results between their application types and the flat
 * FishNet broadcast structs, checking each wire value on the way. Both ToWire overloads run the
 * matching FromWire check before returning, so the sender rejects the same invalid values the
 * receiver would. Commands go out with a caller-chosen request ID, and results come back tagged
 * with that ID. Result validation ties transport acceptance, shot status, hit kind, target and
 * revisions into one consistent shape.
 */
using System;
using IxdeZa.Core.Application;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    public static class IxdeZaHitscanWireCodec
    {
        public static IxdeZaHitscanCommandBroadcast ToWire(
            ulong requestId,
            HitscanItemCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            HitscanItemRequest request = command.Request;
            IxdeZaHitscanCommandBroadcast wire = new IxdeZaHitscanCommandBroadcast();
            wire.RequestId = requestId;
            wire.DirectionX = request.Direction.X;
            wire.DirectionY = request.Direction.Y;
            wire.DirectionZ = request.Direction.Z;
            wire.ExpectedInventoryRevision = request.ExpectedInventoryRevision;
            wire.SelectedSlot = request.SelectedSlot;
            wire.Sequence = request.Sequence;
            // The rebuilt command is thrown away; the call only makes an invalid ID or aim throw
            // here rather than on the receiving side.
            FromWire(wire);
            return wire;
        }

        public static HitscanItemCommand FromWire(IxdeZaHitscanCommandBroadcast wire)
        {
            AbilityVector direction = new AbilityVector(
                wire.DirectionX,
                wire.DirectionY,
                wire.DirectionZ);
            // Zero is the reserved "no request" ID, and aim must be finite with at least one
            // nonzero axis; for example (0, 0, 0) or a NaN component throws.
            if (wire.RequestId == 0UL || !direction.IsFinite ||
                (direction.X == 0.0D && direction.Y == 0.0D && direction.Z == 0.0D))
            {
                throw new ArgumentException(
                    "Hitscan requires a nonzero request ID and finite nonzero aim.",
                    "wire");
            }

            return new HitscanItemCommand(
                direction,
                wire.ExpectedInventoryRevision,
                wire.SelectedSlot,
                wire.Sequence);
        }

        public static IxdeZaHitscanResultBroadcast ToWire(
            ulong requestId,
            IxdeZaHitscanTransportStatus transport,
            HitscanCommandDecision decision,
            string message = "")
        {
            // A null decision leaves shot null, so every outcome field below falls back to zero.
            HitscanItemDecision shot = decision == null ? null : decision.Shot;
            IxdeZaHitscanResultBroadcast wire =
                new IxdeZaHitscanResultBroadcast();
            wire.RequestId = requestId;
            wire.TransportStatus = (byte)transport;
            // FromWire later requires this flag to match an Accepted transport status, so passing
            // Accepted with no shot, or a failure status with a shot, throws.
            wire.HasAuthorityResult = shot != null;
            wire.ShotStatus = shot == null ? (byte)0 : (byte)shot.Status;
            wire.HitKind = shot == null ? (byte)0 : (byte)shot.Hit.Kind;
            wire.Distance = shot == null ? 0.0D : shot.Hit.Distance;
            wire.ActualDamage = shot == null ? 0 : shot.ActualDamage;
            wire.TargetId = shot == null ? 0UL : shot.Hit.Target.Value;
            wire.TargetRevision = shot == null || shot.Target == null
                ? 0U
                : shot.Target.AbilityState.Revision;
            wire.InventoryRevision = shot == null || shot.Inventory == null
                ? 0U
                : shot.Inventory.Revision;
            // The message comes from the shot first, then the decision's command, then the
            // caller's argument, and is empty only if all three are null.
            wire.Message = (shot == null ? null : shot.Message)
                ?? (decision == null ? null : decision.Command.Message)
                ?? message ?? string.Empty;
            return FromWire(wire);
        }

        public static IxdeZaHitscanResultBroadcast FromWire(
            IxdeZaHitscanResultBroadcast wire)
        {
            // Only transport values defined in the enum pass; a zero request ID is rejected as on
            // commands.
            if (wire.RequestId == 0UL ||
                !Enum.IsDefined(
                    typeof(IxdeZaHitscanTransportStatus),
                    wire.TransportStatus))
            {
                throw new ArgumentException(
                    "Unknown hitscan transport status or empty request ID.",
                    "wire");
            }

            bool accepted = wire.TransportStatus ==
                (byte)IxdeZaHitscanTransportStatus.Accepted;
            if (accepted != wire.HasAuthorityResult)
            {
                throw new ArgumentException(
                    "Transport acceptance requires an authority result, and failure cannot carry one.",
                    "wire");
            }
            // The byte is widened to int before lookup, so only defined authority statuses are
            // accepted.
            if (wire.HasAuthorityResult &&
                !Enum.IsDefined(typeof(HitscanItemStatus), (int)wire.ShotStatus))
            {
                throw new ArgumentException("Unknown hitscan authority status.", "wire");
            }

            // A processed accepted shot needs a finite, non-negative distance, non-negative
            // damage, a nonzero inventory revision and a hit kind from Miss through Entity.
            if (accepted && wire.ShotStatus == (byte)HitscanItemStatus.Processed)
            {
                if (wire.HitKind < (byte)HitscanHitKind.Miss ||
                    wire.HitKind > (byte)HitscanHitKind.Entity ||
                    double.IsNaN(wire.Distance) || double.IsInfinity(wire.Distance) ||
                    wire.Distance < 0.0D || wire.ActualDamage < 0 ||
                    wire.InventoryRevision == 0U)
                {
                    throw new ArgumentException(
                        "Invalid accepted hitscan outcome.",
                        "wire");
                }

                // A target ID is present only for Entity hits; other kinds must also carry zero
                // target revision and zero damage, so a Miss with TargetId 5 throws.
                bool entity = wire.HitKind == (byte)HitscanHitKind.Entity;
                if (entity != (wire.TargetId != 0UL) || (!entity &&
                    (wire.TargetRevision != 0U || wire.ActualDamage != 0)))
                {
                    throw new ArgumentException(
                        "Hitscan entity state does not match its collision kind.",
                        "wire");
                }
            }
            else if (!wire.HasAuthorityResult && wire.ShotStatus != (byte)0 ||
                wire.HitKind != (byte)0 || wire.Distance != 0.0D ||
                wire.ActualDamage != 0 || wire.TargetId != 0UL ||
                wire.TargetRevision != 0U || wire.InventoryRevision != 0U)
            {
                throw new ArgumentException(
                    "Rejected hitscan results cannot contain committed state.",
                    "wire");
            }
            // A null message becomes empty, so callers can read Message without a null check.
            if (wire.Message == null)
                wire.Message = string.Empty;
            return wire;
        }
    }
}
