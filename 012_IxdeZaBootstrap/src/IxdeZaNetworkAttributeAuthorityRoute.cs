/*
 * Checks incoming progression commands before passing them to the shared attribute runtime. Both
 * entry points first require that the owner has a progression snapshot. Allocate then requires
 * that the attribute handle resolves to a definition whose key matches the pack's content
 * declaration. Retrain instead requires a commission board, a known ability actor, and a
 * horizontal distance of at most 4.5 m from the board. Runtime statuses are translated into the
 * network error vocabulary by one shared mapping.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Narrow server protocol adapter for player-entered progression commands.
    /// It validates real network command metadata and delegates every state
    /// transition to the shared runtime.
    /// </summary>
    public sealed class IxdeZaNetworkAttributeAuthorityRoute
    {
        private readonly ActiveWorldPackSet _pack;
        private readonly ProgressionStore _progressions;
        private readonly AttributeProgressionRuntime _runtime;
        private readonly AbilityAuthority _abilities;
        /// <summary>
        /// The delegates are called on every Retrain, so board presence and position reflect the
        /// moment of the request, not construction time.
        /// </summary>
        private readonly Func<bool> _hasGuildCommissionBoard;
        private readonly Func<Vector3> _guildCommissionBoardPosition;

        public IxdeZaNetworkAttributeAuthorityRoute(
            ActiveWorldPackSet pack,
            ProgressionStore progressions,
            AttributeProgressionRuntime runtime,
            AbilityAuthority abilities,
            Func<bool> hasGuildCommissionBoard,
            Func<Vector3> guildCommissionBoardPosition)
        {
            // Each dependency is rejected here when null, so the command methods never null-check
            // them.
            _pack = pack ?? throw new ArgumentNullException(nameof(pack));
            _progressions = progressions ?? throw new ArgumentNullException(nameof(progressions));
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _abilities = abilities ?? throw new ArgumentNullException(nameof(abilities));
            _hasGuildCommissionBoard = hasGuildCommissionBoard
                ?? throw new ArgumentNullException(nameof(hasGuildCommissionBoard));
            _guildCommissionBoardPosition = guildCommissionBoardPosition
                ?? throw new ArgumentNullException(nameof(guildCommissionBoardPosition));
        }

        public bool Allocate(
            EntityId owner,
            uint expectedRevision,
            ContentHandle attribute,
            int amount,
            int ignoredWireMaximumRank,
            out ProgressionSnapshot snapshot,
            out ProgressionMutationError error)
        {
            // For an unknown owner the runtime is never called; the caller gets UnknownActor and
            // whatever default snapshot the store produced.
            if (!_progressions.TryGetSnapshot(owner, out snapshot))
            {
                error = ProgressionMutationError.UnknownActor;
                return false;
            }

            // Two checks: the handle must resolve to a definition, and the pack's declaration for
            // the same handle must carry the same key. Either failure is reported as Conflict, and
            // the snapshot stays the one just read from the store.
            if (!_pack.TryGetAttribute(attribute, out WorldAttributeDefinition definition)
                || _pack.Content.GetDeclaration(attribute).Key != definition.Key)
            {
                error = ProgressionMutationError.Conflict;
                return false;
            }

            // Client UI/rank report is deliberately not trusted.
            AttributeProgressionResult result = _runtime.Allocate(
                owner,
                expectedRevision,
                definition.Key,
                amount);
            // The runtime's snapshot replaces the stored one even when the status is a failure, so
            // callers always receive the runtime's view.
            snapshot = result.Snapshot;
            error = Map(result.Status);
            // Only Succeeded yields true; every other status returns false with the mapped error
            // set.
            return result.Status == AttributeProgressionStatus.Succeeded;
        }

        public bool Retrain(
            EntityId owner,
            uint expectedRevision,
            out ProgressionSnapshot snapshot,
            out ProgressionMutationError error)
        {
            if (!_progressions.TryGetSnapshot(owner, out snapshot))
            {
                error = ProgressionMutationError.UnknownActor;
                return false;
            }

            // Retraining is a Guild service, not a free respec from anywhere.
            // The player must stand within range of the Commission Board.
            if (!_hasGuildCommissionBoard()
                || !_abilities.TryGetActor(owner, out AbilityActorRuntimeSnapshot actor)
                || !IsWithinGuildRange(actor.Position, _guildCommissionBoardPosition()))
            {
                // Checks short-circuit in order: board presence, actor lookup, then distance. Any
                // failure is a Conflict and the board position delegate is not called unless the
                // actor was found.
                error = ProgressionMutationError.Conflict;
                return false;
            }

            // Passing the location gate does not guarantee success; the runtime can still answer
            // for example RetrainNotAllowed or ActiveRetrainRestriction.
            AttributeProgressionResult result = _runtime.Retrain(owner, expectedRevision);
            snapshot = result.Snapshot;
            error = Map(result.Status);
            return result.Status == AttributeProgressionStatus.Succeeded;
        }

        /// <summary>
        /// Compares squared distance on X and Z only, ignoring height, and includes the boundary.
        /// Example: dx = 3, dz = 3 gives 18 ≤ 20.25, in range; dx = 3.2, dz = 3.2 gives 20.48, out
        /// of range.
        /// </summary>
        private static bool IsWithinGuildRange(AbilityVector actor, Vector3 guildCommissionBoard)
        {
            double dx = actor.X - guildCommissionBoard.x;
            double dz = actor.Z - guildCommissionBoard.z;
            const double rangeMeters = 4.5;
            return dx * dx + dz * dz <= rangeMeters * rangeMeters;
        }

        /// <summary>
        /// Most statuses map one to one; InvalidRoute folds into Conflict. An unlisted status
        /// throws instead of being silently treated as success or failure.
        /// </summary>
        private static ProgressionMutationError Map(AttributeProgressionStatus status)
        {
            switch (status)
            {
                case AttributeProgressionStatus.Succeeded:
                    return ProgressionMutationError.None;
                case AttributeProgressionStatus.UnknownActor:
                    return ProgressionMutationError.UnknownActor;
                case AttributeProgressionStatus.InvalidRoute:
                    return ProgressionMutationError.Conflict;
                case AttributeProgressionStatus.StaleExpectation:
                    return ProgressionMutationError.StaleRevision;
                case AttributeProgressionStatus.InvalidAmount:
                    return ProgressionMutationError.InvalidAmount;
                case AttributeProgressionStatus.InsufficientPoints:
                    return ProgressionMutationError.InsufficientPoints;
                case AttributeProgressionStatus.MaximumRankReached:
                    return ProgressionMutationError.MaximumRankReached;
                case AttributeProgressionStatus.RetrainNotAllowed:
                    return ProgressionMutationError.RetrainNotAllowed;
                case AttributeProgressionStatus.ActiveRetrainRestriction:
                    return ProgressionMutationError.RetrainRestricted;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown attribute progression status.");
            }
        }
    }
}
