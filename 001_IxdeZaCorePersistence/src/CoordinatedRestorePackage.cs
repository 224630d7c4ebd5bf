/*
 * Bundles the results of a coordinated restore: one generation manifest, the recovery source, and
 * the inventory, progression and ability packages. The world part is held either as a restored
 * package or, in the owned variant, as a slot path. Both constructors are internal and reject null
 * reference parts up front, so a built package has every such part present. Generation reads the
 * manifest's counter on each access.
 */
using System;

namespace IxdeZa.Core.Persistence
{
    public sealed class CoordinatedOwnedRestorePackage
    {
        /// <summary>
        /// Takes the world as a slot path instead of a restored package, and exposes that path only
        /// internally.
        /// </summary>
        internal CoordinatedOwnedRestorePackage(SaveGenerationManifest manifest, WorldSaveRecoverySource source, string worldSlotPath, InventoryRestorePackage inventory, ProgressionRestorePackage progression, AbilityRestorePackage ability)
        {
            Manifest=manifest; Source=source; WorldSlotPath=worldSlotPath ?? throw new ArgumentNullException("worldSlotPath");
            Inventory=inventory ?? throw new ArgumentNullException("inventory");
            Progression=progression ?? throw new ArgumentNullException("progression");
            Ability=ability ?? throw new ArgumentNullException("ability");
        }
        public SaveGenerationManifest Manifest{get;}
        public ulong Generation{get{return Manifest.Generation;}}
        public WorldSaveRecoverySource Source{get;}
        internal string WorldSlotPath{get;}
        public InventoryRestorePackage Inventory{get;}
        public ProgressionRestorePackage Progression{get;}
        public AbilityRestorePackage Ability{get;}
    }

    /// <summary>
    /// Same shape as the owned variant, but holds the world as an already restored
    /// WorldRestorePackage.
    /// </summary>
    public sealed class CoordinatedRestorePackage
    {
        internal CoordinatedRestorePackage(SaveGenerationManifest manifest, WorldSaveRecoverySource source, WorldRestorePackage world, InventoryRestorePackage inventory, ProgressionRestorePackage progression, AbilityRestorePackage ability)
        {
            Manifest=manifest; Source=source; World=world ?? throw new ArgumentNullException(nameof(world));
            Inventory=inventory ?? throw new ArgumentNullException(nameof(inventory));
            Progression=progression ?? throw new ArgumentNullException(nameof(progression));
            Ability=ability ?? throw new ArgumentNullException(nameof(ability));
        }

        public SaveGenerationManifest Manifest{get;}
        public ulong Generation{get{return Manifest.Generation;}}
        public WorldSaveRecoverySource Source{get;}
        public WorldRestorePackage World{get;}
        public InventoryRestorePackage Inventory{get;}
        public ProgressionRestorePackage Progression{get;}
        public AbilityRestorePackage Ability{get;}
    }
}
