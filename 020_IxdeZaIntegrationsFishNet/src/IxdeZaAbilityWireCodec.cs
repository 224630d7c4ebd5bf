/*
 * Converts Core ability commands, targets, results, decisions and actor runtime snapshots into
 * flat FishNet wire structs, and rebuilds commands and targets from those structs on the receiving
 * side. Outbound, the ToWire overloads copy values field by field and flatten each invocation into
 * an IsAuthored flag plus an ability handle, a formula id and a formula revision. Inbound,
 * FromWire takes the owner from the caller's authenticated identity rather than the payload, and
 * loadout-slot commands get their invocation from the AbilityLoadoutStore. The snapshot validators
 * check schema version 2, ownership, finite positions and unique non-zero handles, and throw
 * InvalidOperationException at the first violation. The codec keeps no state, so every method
 * works only on its arguments.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>Complete value snapshot; it is never a compact delta against hidden predecessors.</summary>
    public struct IxdeZaAbilityActorSnapshotWire
    {
        /// <summary>
        /// ValidateActorSnapshot accepts only version 2, so a default-valued snapshot, which has 0
        /// here, is always rejected.
        /// </summary>
        public ushort SchemaVersion;
        public ulong ActorId;
        public uint Revision;
        public double PositionX;
        public double PositionY;
        public double PositionZ;
        /// <summary>
        /// When this is false, ActiveCast holds the default struct and carries no meaning; ToWire
        /// sets both fields from ActiveCast.HasValue.
        /// </summary>
        public bool HasActiveCast;
        public IxdeZaAbilityCastWire ActiveCast;
        /// <summary>
        /// These arrays are null on a default snapshot. TryGetResource and the validators treat
        /// null as empty.
        /// </summary>
        public IxdeZaAbilityResourceWire[] Resources;
        public uint[] UnlockedAbilityHandles;
        public IxdeZaAbilityCooldownWire[] Cooldowns;
        public IxdeZaAbilityStatusWire[] Statuses;

        /// <summary>
        /// Scans linearly for the raw handle value, and the first matching entry wins;
        /// ValidateActorSnapshot is what rules out duplicates. On a miss the value is 0 and the
        /// method returns false, so a stored 0 can be told apart only by the return value.
        /// </summary>
        public bool TryGetResource(ContentHandle resource, out int value)
        {
            IxdeZaAbilityResourceWire[] resources = Resources ?? Array.Empty<IxdeZaAbilityResourceWire>();
            for (int index = 0; index < resources.Length; index++)
            {
                if (resources[index].ResourceHandle != resource.Value) continue;
                value = resources[index].Value;
                return true;
            }
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Pairs the transport outcome with the authority's result and the actor state that came with
    /// it.
    /// </summary>
    public readonly struct IxdeZaReplicatedAbilityResult
    {
        public IxdeZaReplicatedAbilityResult(IxdeZaAbilityTransportStatus transportStatus, bool hasAuthorityResult,
            IxdeZaAbilityResultWire result, IxdeZaAbilityActorSnapshotWire actorState)
        {
            TransportStatus = transportStatus;
            HasAuthorityResult = hasAuthorityResult;
            Result = result;
            ActorState = actorState;
        }

        public IxdeZaAbilityTransportStatus TransportStatus { get; }
        public bool HasAuthorityResult { get; }
        public IxdeZaAbilityResultWire Result { get; }
        public IxdeZaAbilityActorSnapshotWire ActorState { get; }
        /// <summary>
        /// All three conditions must hold. For example, a Completed transport with
        /// HasAuthorityResult false is not accepted whatever Result.Status holds, because the
        /// &amp;&amp; chain stops before reading it.
        /// </summary>
        public bool IsAccepted => TransportStatus == IxdeZaAbilityTransportStatus.Completed &&
            HasAuthorityResult && Result.Status == (byte)AbilityResultStatus.Accepted;
    }

    /// <summary>Strict, exhaustive conversion between Core ability values and FishNet value DTOs.</summary>
    public static class IxdeZaAbilityWireCodec
    {
        /// <summary>
        /// Encodes an authored-ability command as a direct identity. A request id of 0 is rejected,
        /// just as FromWire refuses a RequestId of 0.
        /// </summary>
        public static IxdeZaAbilityCommandBroadcast ToWire(ulong requestId, AbilityCommand command)
        {
            if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId));
            AbilityInvocation invocation = command.Invocation;
            // Non-authored (formula) invocations are refused here. They reach the wire only as a
            // loadout slot through ToLoadoutSlotWire, because FromWire rejects a direct identity
            // that carries a formula id.
            if (!invocation.IsAuthored) throw new InvalidOperationException(
                "Formula casts must be submitted through an authenticated loadout slot.");
            // The formula fields are copied from the invocation, but FromWire requires them to be
            // zero on the direct path. An authored invocation must therefore carry zero formula
            // values to be decoded.
            IxdeZaAbilityCommandBroadcast wire = new IxdeZaAbilityCommandBroadcast
            {
                RequestId = requestId,
                SchemaVersion = command.SchemaVersion,
                UsesLoadoutSlot = false,
                LoadoutSlot = 0,
                IsAuthored = invocation.IsAuthored,
                AbilityHandle = invocation.AuthoredAbility.Value,
                FormulaId = invocation.FormulaId.Value,
                FormulaRevision = invocation.FormulaRevision,
                Target = ToWire(command.Target),
                ExpectedActorAbilityRevision = command.ExpectedActorAbilityRevision,
                ExpectedTargetRevision = command.ExpectedTargetRevision
            };
            return wire;
        }

        /// <summary>Encodes persisted loadout identity.</summary>
        public static IxdeZaAbilityCommandBroadcast ToLoadoutSlotWire(ulong requestId, byte loadoutSlot,
            AbilityTarget target, uint expectedActorAbilityRevision, uint expectedTargetRevision)
        {
            if (requestId == 0) throw new ArgumentOutOfRangeException(nameof(requestId));
            // Valid slots are 0 through 5, the same bound of 6 that FromWire applies.
            if (loadoutSlot >= 6) throw new ArgumentOutOfRangeException(nameof(loadoutSlot));
            // The schema is fixed at 2 and every direct-identity field is zeroed, which is exactly
            // what FromWire's loadout branch checks; any non-zero value there is treated as
            // forged.
            return new IxdeZaAbilityCommandBroadcast
            {
                RequestId = requestId,
                SchemaVersion = 2,
                UsesLoadoutSlot = true,
                LoadoutSlot = loadoutSlot,
                IsAuthored = false,
                AbilityHandle = 0,
                FormulaId = 0,
                FormulaRevision = 0,
                Target = ToWire(target),
                ExpectedActorAbilityRevision = expectedActorAbilityRevision,
                ExpectedTargetRevision = expectedTargetRevision
            };
        }

        /// <summary>Reconstructs ownership from the already-authenticated connection, never payload or convention.</summary>
        public static AbilityCommand FromWire(IxdeZaAbilityCommandBroadcast wire, EntityId authenticatedActor)
            => FromWire(wire, authenticatedActor, null);

        /// <summary>
        /// The actor always comes from authenticatedActor and never from the payload, so a sender
        /// can only issue commands as itself. A null loadoutStore makes every loadout-slot command
        /// fail.
        /// </summary>
        public static AbilityCommand FromWire(IxdeZaAbilityCommandBroadcast wire, EntityId authenticatedActor,
            AbilityLoadoutStore loadoutStore)
        {
            if (wire.RequestId == 0) throw new ArgumentOutOfRangeException(nameof(wire));
            if (!authenticatedActor.IsValid) throw new ArgumentException(
                "Authenticated ability actor must be valid.", nameof(authenticatedActor));
            AbilityInvocation invocation;
            AbilityTarget target;
            if (wire.UsesLoadoutSlot)
            {
                // On a slot command all direct-identity fields must be empty, so a payload cannot
                // name both a slot and an ability.
                if (wire.LoadoutSlot >= 6 || wire.IsAuthored ||
                    wire.AbilityHandle != 0 || wire.FormulaId != 0 || wire.FormulaRevision != 0)
                    throw new InvalidOperationException("Loadout-slot cast contains a forged direct ability identity.");
                AbilityLoadoutEntry slot = default;
                // The order of the short-circuit matters. The store is consulted only if present,
                // the snapshot's Owner is checked again against the authenticated actor, and a
                // missing store, entry or enabled slot all fail with the same message.
                if (loadoutStore == null || !loadoutStore.TryGet(authenticatedActor,
                    out AbilityLoadoutSnapshot loadout) || loadout.Owner != authenticatedActor ||
                    !loadout.TryGetEntry(wire.LoadoutSlot, out slot) || slot.IsDisabled)
                    throw new InvalidOperationException("Authenticated actor has no enabled ability in that loadout slot.");
                // The invocation, authored or formula, is taken from the stored loadout entry,
                // never from the wire.
                invocation = slot.Invocation;
            }
            else
            {
                // The direct path accepts only a non-zero authored ability handle with both
                // formula fields zero.
                if (!wire.IsAuthored || wire.AbilityHandle == 0 || wire.FormulaId != 0 ||
                    wire.FormulaRevision != 0) throw new InvalidOperationException(
                    "Direct formula identities are not accepted on the ability command wire.");
                invocation = AbilityInvocation.Authored(new ContentHandle(wire.AbilityHandle));
            }
            target = FromWire(wire.Target);
            // Version 1 can express only an authored direct cast, so it is migrated through
            // MigrateV1Authored. Every other version is passed to the constructor as sent.
            if (wire.SchemaVersion == 1)
            {
                if (wire.UsesLoadoutSlot || !invocation.IsAuthored) throw new InvalidOperationException(
                    "Schema-v1 commands cannot contain a formula or loadout-slot payload.");
                return AbilityCommand.MigrateV1Authored(authenticatedActor, invocation.AuthoredAbility, target,
                    wire.ExpectedActorAbilityRevision, wire.ExpectedTargetRevision);
            }
            return new AbilityCommand(wire.SchemaVersion, authenticatedActor, invocation, target,
                wire.ExpectedActorAbilityRevision, wire.ExpectedTargetRevision);
        }

        /// <summary>
        /// Copies every field whatever the mode; FromWire later reads only the fields its mode
        /// uses.
        /// </summary>
        public static IxdeZaAbilityTargetWire ToWire(AbilityTarget target)
        {
            if (!target.IsValid) throw new ArgumentException("Ability target must be valid.", nameof(target));
            return new IxdeZaAbilityTargetWire
            {
                Mode = (byte)target.Mode,
                EntityId = target.Entity.Value,
                X = target.Vector.X,
                Y = target.Vector.Y,
                Z = target.Vector.Z,
                ChunkX = target.Voxel.Chunk.X,
                ChunkY = target.Voxel.Chunk.Y,
                ChunkZ = target.Voxel.Chunk.Z,
                VoxelIndex = target.Voxel.LocalIndex
            };
        }

        public static AbilityTarget FromWire(IxdeZaAbilityTargetWire wire)
        {
            // The mode byte decides which fields are read: Self reads none, Entity reads only
            // EntityId, Point and Direction read X, Y and Z, and Voxel reads the chunk coordinates
            // and index. Any byte outside these five cases throws.
            switch ((AbilityTargetMode)wire.Mode)
            {
                case AbilityTargetMode.Self: return AbilityTarget.Self();
                case AbilityTargetMode.Entity: return AbilityTarget.ForEntity(new EntityId(wire.EntityId));
                case AbilityTargetMode.Point: return AbilityTarget.AtPoint(
                    new AbilityVector(wire.X, wire.Y, wire.Z));
                case AbilityTargetMode.Direction: return AbilityTarget.AlongDirection(
                    new AbilityVector(wire.X, wire.Y, wire.Z));
                case AbilityTargetMode.Voxel: return AbilityTarget.AtVoxel(new VoxelAddress(
                    new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ), wire.VoxelIndex));
                default: throw new ArgumentOutOfRangeException(nameof(wire), "Unknown ability target mode.");
            }
        }

        /// <summary>
        /// Flattens the result without validation. The invocation becomes IsAuthored plus three
        /// identity fields, in the same layout as the command wire.
        /// </summary>
        public static IxdeZaAbilityResultWire ToWire(AbilityResult result) => new IxdeZaAbilityResultWire
        {
            SchemaVersion = result.SchemaVersion,
            Status = (byte)result.Status,
            ActorId = result.Actor.Value,
            IsAuthored = result.Invocation.IsAuthored,
            AbilityHandle = result.Invocation.AuthoredAbility.Value,
            FormulaId = result.Invocation.FormulaId.Value,
            FormulaRevision = result.Invocation.FormulaRevision,
            ActorAbilityRevision = result.ActorAbilityRevision,
            TargetRevision = result.TargetRevision,
            ServerTick = result.ServerTick
        };

        public static IxdeZaAbilityActorSnapshotWire ToWire(AbilityActorRuntimeSnapshot snapshot)
        {
            // A null snapshot yields the default struct, with SchemaVersion 0 and null arrays,
            // which ValidateActorSnapshot rejects at the latest at its schema check.
            if (snapshot == null) return default;
            AbilityRuntimeState state = snapshot.AbilityState;
            // Each runtime list is copied into a new array of the same length and order.
            IxdeZaAbilityResourceWire[] resources = new IxdeZaAbilityResourceWire[snapshot.Resources.Count];
            for (int index = 0; index < resources.Length; index++)
                resources[index] = new IxdeZaAbilityResourceWire
                {
                    ResourceHandle = snapshot.Resources[index].Resource.Value,
                    Value = snapshot.Resources[index].Value
                };
            uint[] unlocked = new uint[snapshot.UnlockedAbilities.Count];
            for (int index = 0; index < unlocked.Length; index++) unlocked[index] =
                snapshot.UnlockedAbilities[index].Value;
            IxdeZaAbilityCooldownWire[] cooldowns = new IxdeZaAbilityCooldownWire[state.Cooldowns.Count];
            for (int index = 0; index < cooldowns.Length; index++) cooldowns[index] = new IxdeZaAbilityCooldownWire
            {
                AbilityHandle = state.Cooldowns[index].Ability.Value,
                ReadyAtTick = state.Cooldowns[index].ReadyAtTick
            };
            IxdeZaAbilityStatusWire[] statuses = new IxdeZaAbilityStatusWire[state.Statuses.Count];
            for (int index = 0; index < statuses.Length; index++)
            {
                // SourceAbilityHandle is taken from status.SourceAbility, while the other source
                // fields come from SourceInvocation. The validator then checks these fields
                // against the IsAuthored flag.
                AbilityStatusRuntimeState status = state.Statuses[index];
                statuses[index] = new IxdeZaAbilityStatusWire
                {
                    StatusHandle = status.Status.Value,
                    IsAuthored = status.SourceInvocation.IsAuthored,
                    SourceAbilityHandle = status.SourceAbility.Value,
                    SourceFormulaId = status.SourceInvocation.FormulaId.Value,
                    SourceFormulaRevision = status.SourceInvocation.FormulaRevision,
                    SourceActorId = status.SourceActor.Value,
                    Stacks = status.Stacks,
                    ExpiresAtTick = status.ExpiresAtTick,
                    Persistence = (byte)status.Persistence
                };
            }
            return new IxdeZaAbilityActorSnapshotWire
            {
                SchemaVersion = state.SchemaVersion,
                ActorId = state.Actor.Value,
                Revision = state.Revision,
                PositionX = snapshot.Position.X,
                PositionY = snapshot.Position.Y,
                PositionZ = snapshot.Position.Z,
                HasActiveCast = state.ActiveCast.HasValue,
                ActiveCast = state.ActiveCast.HasValue ? ToWire(state.ActiveCast.Value) : default,
                Resources = resources,
                UnlockedAbilityHandles = unlocked,
                Cooldowns = cooldowns,
                Statuses = statuses
            };
        }

        /// <summary>
        /// Carries only the schema, actor id and revision that ValidateTargetSnapshot checks.
        /// Unlike ToWire, this method throws on a null snapshot instead of returning a default.
        /// </summary>
        public static IxdeZaAbilityTargetSnapshotWire ToTargetWire(AbilityActorRuntimeSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            return new IxdeZaAbilityTargetSnapshotWire
            {
                SchemaVersion = snapshot.AbilityState.SchemaVersion,
                ActorId = snapshot.AbilityState.Actor.Value,
                Revision = snapshot.AbilityState.Revision
            };
        }

        /// <summary>
        /// Effects are converted in list order, so their positions match the decision's Effects
        /// list.
        /// </summary>
        public static IxdeZaAbilityDecisionWire ToWire(AbilityAuthorityDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            IxdeZaAbilityEffectEventWire[] effects = new IxdeZaAbilityEffectEventWire[decision.Effects.Count];
            for (int index = 0; index < effects.Length; index++) effects[index] = ToWire(decision.Effects[index]);
            return new IxdeZaAbilityDecisionWire
            {
                Phase = (byte)decision.Phase,
                Result = ToWire(decision.Result),
                Effects = effects
            };
        }

        /// <summary>Cross-domain equality is intentionally not a substitute for sender-connection authentication.</summary>
        public static void ValidateActorSnapshot(IxdeZaAbilityActorSnapshotWire snapshot,
            EntityId expectedActor)
        {
            // The ownership check runs first, and the snapshot's ActorId must equal the
            // authenticated actor's raw value.
            if (!expectedActor.IsValid || snapshot.ActorId != expectedActor.Value)
                throw new InvalidOperationException("Ability snapshot owner does not match the authenticated actor.");
            if (snapshot.SchemaVersion != 2)
                throw new InvalidOperationException("Ability snapshot schema is unsupported.");
            if (!new AbilityVector(snapshot.PositionX, snapshot.PositionY, snapshot.PositionZ).IsFinite)
                throw new InvalidOperationException("Ability snapshot position is not finite.");
            // Each collection must hold non-zero, distinct handles, and null arrays pass as empty.
            // Statuses are unique by StatusHandle, so one status cannot appear twice even from
            // different sources.
            ValidateUnique(snapshot.Resources, item => item.ResourceHandle, "resource");
            ValidateUnique(snapshot.UnlockedAbilityHandles, item => item, "unlocked ability");
            ValidateUnique(snapshot.Cooldowns, item => item.AbilityHandle, "cooldown");
            ValidateUnique(snapshot.Statuses, item => item.StatusHandle, "status");
            IxdeZaAbilityStatusWire[] statuses = snapshot.Statuses ?? Array.Empty<IxdeZaAbilityStatusWire>();
            // The source invocation must match its IsAuthored flag. An authored source needs a
            // non-zero ability handle and a zero formula id and revision. A formula source needs a
            // zero ability handle and a non-zero id and revision. The source actor must be
            // non-zero in both cases. Example: IsAuthored false, SourceFormulaId 7 and
            // SourceFormulaRevision 0 fails.
            for (int index = 0; index < statuses.Length; index++)
                if ((statuses[index].IsAuthored
                    ? statuses[index].SourceAbilityHandle == 0 || statuses[index].SourceFormulaId != 0 ||
                        statuses[index].SourceFormulaRevision != 0
                    : statuses[index].SourceAbilityHandle != 0 || statuses[index].SourceFormulaId == 0 ||
                        statuses[index].SourceFormulaRevision == 0) || statuses[index].SourceActorId == 0)
                    throw new InvalidOperationException("Ability snapshot contains an invalid status source invocation.");
        }

        public static void ValidateTargetSnapshot(IxdeZaAbilityTargetSnapshotWire snapshot)
        {
            // Uses the same version-2 rule as actor snapshots. The actor id only needs to be
            // non-zero, since no expected actor is given here.
            if (snapshot.SchemaVersion != 2)
                throw new InvalidOperationException("Ability target snapshot schema is unsupported.");
            if (snapshot.ActorId == 0)
                throw new InvalidOperationException("Ability target snapshot actor is invalid.");
        }

        /// <summary>
        /// Helper for ToWire(snapshot). The cast target goes through the public target encoder, so
        /// an invalid cast target throws there.
        /// </summary>
        private static IxdeZaAbilityCastWire ToWire(AbilityCastRuntimeState cast) => new IxdeZaAbilityCastWire
        {
            IsAuthored = cast.Invocation.IsAuthored,
            AbilityHandle = cast.Ability.Value,
            FormulaId = cast.Invocation.FormulaId.Value,
            FormulaRevision = cast.Invocation.FormulaRevision,
            Target = ToWire(cast.Target),
            StartedAtTick = cast.StartedAtTick,
            CompletesAtTick = cast.CompletesAtTick
        };

        /// <summary>
        /// Child effects are flattened to their raw handle values in list order.
        /// </summary>
        private static IxdeZaAbilityEffectEventWire ToWire(AbilityEffectRuntimeEvent effect)
        {
            uint[] children = new uint[effect.ChildEffects.Count];
            for (int index = 0; index < children.Length; index++) children[index] = effect.ChildEffects[index].Value;
            return new IxdeZaAbilityEffectEventWire
            {
                IsAuthored = effect.Invocation.IsAuthored,
                AbilityHandle = effect.Ability.Value,
                FormulaId = effect.Invocation.FormulaId.Value,
                FormulaRevision = effect.Invocation.FormulaRevision,
                FormulaOperationIndex = effect.FormulaOperationIndex,
                EffectHandle = effect.Effect.Value,
                Family = (byte)effect.Family,
                SourceActorId = effect.SourceActor.Value,
                Target = ToWire(effect.Target),
                AffectedEntityId = effect.AffectedEntity.Value,
                PayloadHandle = effect.Payload.Value,
                Magnitude = effect.Magnitude,
                DurationTicks = effect.DurationTicks,
                RadiusMillimeters = effect.RadiusMillimeters,
                ServerTick = effect.ServerTick,
                ChildEffectHandles = children
            };
        }

        /// <summary>
        /// Reads handles through selectHandle so one routine serves all four collections. Zero
        /// counts as invalid, and HashSet.Add returning false marks a duplicate: the handles 3, 5,
        /// 3 fail on the third element.
        /// </summary>
        private static void ValidateUnique<T>(T[] values, Func<T, uint> selectHandle, string label)
        {
            values = values ?? Array.Empty<T>();
            HashSet<uint> handles = new HashSet<uint>();
            for (int index = 0; index < values.Length; index++)
            {
                uint handle = selectHandle(values[index]);
                if (handle == 0 || !handles.Add(handle)) throw new InvalidOperationException(
                    $"Ability snapshot contains an invalid or duplicate {label} handle.");
            }
        }
    }
}
