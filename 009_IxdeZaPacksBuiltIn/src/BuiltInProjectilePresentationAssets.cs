/*
 * Maps the grenade item to its detonation sound resource path; every other item gets a null path
 * and a false result.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
    /// <summary>Bundled, explicitly indexed projectile/explosion presentation. Simulation remains authoritative.</summary>
    public static class BuiltInProjectilePresentationAssets
    {
        private static readonly ContentKey Grenade = ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/weapons/grenade");
        public static bool TryGetDetonationSound(ContentKey item, out string resourcePath)
        {
            resourcePath = item == Grenade ? "Worlds/Earth/Items/Weapons/grenadeExplosion" : null;
            return resourcePath != null;
        }
    }
}
