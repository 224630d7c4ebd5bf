/*
 * Defines the error codes for admitting or atomically changing an actor reservation, and an
 * internal callback pair that reports each offline world family lease stage being acquired or
 * released, along with the current path.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network
    {
    /// <summary>Why an actor reservation cannot be admitted or changed atomically.</summary>
    public enum PlayerIdentityDirectoryError : int
        {
        /// <summary>
        /// None is zero, so a default-initialized value reads as no error.
        /// </summary>
        None = 0,
        InvalidIdentity,
        PrincipalConflict,
        PlayerConflict,
        WorldPlayerConflict,
        WorldActorConflict,
        ReservationConflict,
        ReservationNotFound,
        ReservationReferenceMismatch,
        GenerationReferenceMismatch,
        InvalidLifecycleTransition,
        RevisionOverflow,
        InvalidSnapshot,
        }

    internal interface IOfflineWorldFamilyLeaseObserver
        {
        void OnLeaseAcquired(OfflineWorldFamilyLeaseStage stage, string currentPath);
        void OnLeaseReleased(OfflineWorldFamilyLeaseStage stage, string currentPath);
        }
    }
