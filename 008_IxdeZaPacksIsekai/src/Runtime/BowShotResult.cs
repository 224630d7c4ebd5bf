/*
 * An immutable record of one committed bow shot: whether it succeeded and hit, the damage dealt,
 * any inventory error, the inventory after the shot, and an optional combat mastery commit that
 * IsekaiMasteryEvidenceAdapter.TryCreateCombatEvidence can turn into evidence.
 */
using IxdeZa.Core.Entities;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The committed result of a bow shot.
    /// </summary>
    public readonly struct BowShotResult
    {
        /// <summary>
        /// Stores every argument unchanged and checks none of them against the others.
        /// </summary>
        public BowShotResult(bool success, bool hitConfirmed, uint damageDealt, InventoryMutationError inventoryError,
            InventorySnapshot updatedInventory, IsekaiCombatMasteryCommit? commit)
        {
            Success = success;
            HitConfirmed = hitConfirmed;
            DamageDealt = damageDealt;
            InventoryError = inventoryError;
            UpdatedInventory = updatedInventory;
            Commit = commit;
        }

        public bool Success { get; }
        public bool HitConfirmed { get; }
        public uint DamageDealt { get; }
        public InventoryMutationError InventoryError { get; }
        public InventorySnapshot UpdatedInventory { get; }
        public IsekaiCombatMasteryCommit? Commit { get; }
    }
}
