/*
 * Holds the built-in item tables and turns item content declarations into their final form with
 * derived source hashes. SourceItems lists native items with their primary use, while melee and
 * ranged rows come from BuiltInGameplayDataTables and validate their numbers when constructed.
 * ByKey, built once from BuiltInNativeItemAssets during type initialization, maps each key to its
 * baked native asset. Apply needs an entry there for every item declaration and swaps in a hash
 * chosen by GetSourceHash. AppendSourceItems adds a declaration for each source item plus the
 * shotgun shell, and the lookup helpers answer use, range and harvest questions by scanning the
 * tables in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
    public static class BuiltInNativeItemDefinitions
    {
        /// <summary>
        /// Melee shares MeleeEntity's underlying value, so the two names are interchangeable in
        /// comparisons.
        /// </summary>
        public enum PrimaryUse { Unsupported, HarvestVoxel, MeleeEntity, Melee = MeleeEntity }
        /// <summary>
        /// Only Hitscan, TimedProjectile and Bow have distinct values (0, 1, 2); Tube, Grenade and
        /// Timed are aliases, so a row declared as Grenade is stored and hashed exactly as
        /// TimedProjectile.
        /// </summary>
        public enum RangedKind { Hitscan, TimedProjectile, Bow, Tube = Hitscan, Grenade = TimedProjectile, Timed = TimedProjectile }
        /// <summary>
        /// AppendSourceItems adds a declaration for this key directly, without passing it through
        /// Apply, so that declaration keeps the baked native hash.
        /// </summary>
        public static readonly ContentKey ShotgunShellKey = ContentKey.Parse("ixdeza:item/ammunition/shotgun_shell");

        /// <summary>
        /// Lookups scan this list in order and stop at the first matching key; entries given no use
        /// values default to Unsupported with zero range and zero cooldown.
        /// </summary>
        public static IReadOnlyList<SourceItem> SourceItems { get; } = Array.AsReadOnly(new[]
        {
            new SourceItem("ixdeza:item/design_marker", "Assets/WorldPacks/BuiltIn/Resources/WorldItems/ixdeza_item_design_marker.asset"),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/structures/house1", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Structures/House1.asset"),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/tools/mace", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Tools/Mace.asset", PrimaryUse.MeleeEntity, 5d, 0.4d),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/tools/pickaxe", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Tools/Pickaxe.asset", PrimaryUse.HarvestVoxel, 5d, 0.1d),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/tools/shovel", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Tools/Shovel.asset", PrimaryUse.HarvestVoxel, 5d, 0.2d),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/torch/torch_red", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Torch/Torch Red.asset"),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/torch/torch", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Torch/Torch.asset"),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/weapons/grenade", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Weapons/Grenade.asset"),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/weapons/shotgun", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Weapons/Shotgun.asset"),
            new SourceItem("ixdeza:item/vp/worlds/earth/items/weapons/sword", "Assets/Voxel Play/Resources/Worlds/Earth/Items/Weapons/Sword.asset", PrimaryUse.MeleeEntity, 5d, 0.4d)
        });
        public static IReadOnlyList<MeleeItemRow> MeleeItems { get; } = Array.AsReadOnly(BuiltInGameplayDataTables.MeleeItemRows);
        public static IReadOnlyList<RangedItemRow> RangedItems { get; } = Array.AsReadOnly(BuiltInGameplayDataTables.RangedItemRows);
        /// <summary>
        /// Filled once during type initialization by CreateByKey; a duplicate asset key makes
        /// Dictionary.Add throw there, and the resulting type initialization failure makes every
        /// later use of the class fail too.
        /// </summary>
        private static readonly IReadOnlyDictionary<ContentKey, BuiltInAssetEntry> ByKey = CreateByKey();

        /// <summary>
        /// Validated ranged row with two shapes: hitscan, with separate ammunition and a range, or
        /// a projectile that consumes itself and carries fuse, blast and motion values, with the
        /// fields the other shape does not use pinned to zero.
        /// </summary>
        public sealed class RangedItemRow
        {
            public RangedItemRow(ContentKey itemKey, ContentKey ammunitionKey, RangedKind kind, int damage, double range, double cooldownSeconds, double fuseSeconds, double radius, double launchSpeed, double gravity, double collisionRadius)
            {
                // Both keys must start with "ixdeza:item/" under an ordinal comparison.
                if (!itemKey.IsValid || !itemKey.Value.StartsWith("ixdeza:item/", StringComparison.Ordinal)) throw new ArgumentException("Ranged rows require a stable IxdeZa item key.", nameof(itemKey));
                if (!ammunitionKey.IsValid || !ammunitionKey.Value.StartsWith("ixdeza:item/", StringComparison.Ordinal)) throw new ArgumentException("Ammunition must use its owning IxdeZa item identity.", nameof(ammunitionKey));
                // Rejects numeric casts outside the declared values, such as (RangedKind)7; Bow
                // passes here and then takes the non-hitscan branch below.
                if (!Enum.IsDefined(typeof(RangedKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
                // For every kind, damage must be 1 to 10000 and cooldown 0.01 to 60 seconds,
                // bounds inclusive.
                if (damage <= 0 || damage > 10000) throw new ArgumentOutOfRangeException(nameof(damage));
                if (!FiniteInRange(cooldownSeconds, 0.01d, 60d)) throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
                if (kind == RangedKind.Hitscan)
                {
                    // A hitscan item fires something else, so an item that names itself as
                    // ammunition is refused.
                    if (ammunitionKey == itemKey) throw new ArgumentException("Hitscan requires separate ammunition.", nameof(ammunitionKey));
                    if (!FiniteInRange(range, 0.1d, 256d)) throw new ArgumentOutOfRangeException(nameof(range));
                    // A hitscan row must leave every projectile field at exactly zero; only range
                    // is meaningful for it.
                    if (fuseSeconds != 0d || radius != 0d) throw new ArgumentException("Hitscan cannot have an explosion fuse or radius.");
                    if (launchSpeed != 0d || gravity != 0d || collisionRadius != 0d) throw new ArgumentException("Hitscan cannot have projectile motion parameters.");
                }
                else
                {
                    // Every non-hitscan kind, Bow included, must name itself as ammunition and
                    // leave Range at zero, so Apply adds no extra reference for it.
                    if (ammunitionKey != itemKey) throw new ArgumentException("Thrown items consume the selected item itself.", nameof(ammunitionKey));
                    if (range != 0d) throw new ArgumentException("Timed projectiles do not use hitscan range.", nameof(range));
                    // Projectile bounds, all inclusive: fuse 0.01 to 60 seconds, radius 0.1 to 64,
                    // launch speed 0.1 to 128, gravity 0.01 to 128, collision radius 0.01 to 1.
                    if (!FiniteInRange(fuseSeconds, 0.01d, 60d)) throw new ArgumentOutOfRangeException(nameof(fuseSeconds));
                    if (!FiniteInRange(radius, 0.1d, 64d)) throw new ArgumentOutOfRangeException(nameof(radius));
                    if (!FiniteInRange(launchSpeed, 0.1d, 128d)) throw new ArgumentOutOfRangeException(nameof(launchSpeed));
                    if (!FiniteInRange(gravity, 0.01d, 128d)) throw new ArgumentOutOfRangeException(nameof(gravity));
                    if (!FiniteInRange(collisionRadius, 0.01d, 1d)) throw new ArgumentOutOfRangeException(nameof(collisionRadius));
                }
                ItemKey = itemKey; AmmunitionKey = ammunitionKey; Kind = kind; Damage = damage; Range = range; CooldownSeconds = cooldownSeconds;
                FuseSeconds = fuseSeconds; Radius = radius; LaunchSpeed = launchSpeed; Gravity = gravity; CollisionRadius = collisionRadius;
            }
            public ContentKey ItemKey { get; }
            public ContentKey AmmunitionKey { get; }
            public RangedKind Kind { get; }
            public int Damage { get; }
            public double Range { get; }
            public double CooldownSeconds { get; }
            public double FuseSeconds { get; }
            public double Radius { get; }
            public double LaunchSpeed { get; }
            public double Gravity { get; }
            public double CollisionRadius { get; }
            /// <summary>
            /// Fixed at one, and still written into the source hash, so it is part of the hashed
            /// layout.
            /// </summary>
            public int AmmunitionPerUse { get { return 1; } }
            /// <summary>
            /// Derives the row's content hash from the baked native asset hash plus every gameplay
            /// value, so changing any value or the write order yields a different hash.
            /// BinaryWriter writes each string length-prefixed in UTF-8 and each double as eight
            /// raw bytes.
            /// </summary>
            public IxdeZa.Core.Kernel.Hash256 ComputeSourceHash(IxdeZa.Core.Kernel.Hash256 nativeAssetHash)
            {
                if (nativeAssetHash.IsZero) throw new ArgumentException("Native asset hash must be non-zero.", nameof(nativeAssetHash));
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        // TimedProjectile rows use the v2 tag and append launch speed, gravity and
                        // collision radius; Hitscan and Bow rows use v1 and stop after
                        // AmmunitionPerUse.
                        w.Write(Kind == RangedKind.TimedProjectile ? "ixdeza.native-ranged-item.v2" : "ixdeza.native-ranged-item.v1"); w.Write(ItemKey.Value); w.Write(nativeAssetHash.ToString()); w.Write(AmmunitionKey.Value);
                        w.Write((int)Kind); w.Write(Damage); w.Write(Range); w.Write(CooldownSeconds); w.Write(FuseSeconds); w.Write(Radius); w.Write(AmmunitionPerUse);
                        if (Kind == RangedKind.TimedProjectile) { w.Write(LaunchSpeed); w.Write(Gravity); w.Write(CollisionRadius); }
                    }
                    // The writer is disposed before ToArray so its buffered bytes are flushed, and
                    // leaveOpen keeps the stream open for this call.
                    return IxdeZa.Core.Kernel.Hash256.Compute(stream.ToArray());
                }
            }
            /// <summary>
            /// Bounds are inclusive and NaN or infinity always fails; for example 60 passes a 0.01
            /// to 60 check while 60.5 and 0 do not.
            /// </summary>
            private static bool FiniteInRange(double value, double min, double max) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max; }
        }

        /// <summary>
        /// Validated melee row whose key only has to contain ":item/", so items from any pack
        /// qualify, unlike ranged rows. Damage must be positive, range in (0, 16] and cooldown in
        /// (0, 10] seconds, with NaN and infinity rejected.
        /// </summary>
        public sealed class MeleeItemRow
        {
            public MeleeItemRow(ContentKey itemKey, int damage, double range, double cooldownSeconds)
            {
                if (!itemKey.IsValid || !itemKey.Value.Contains(":item/")) throw new ArgumentException("Melee item rows require a stable item key.", nameof(itemKey));
                if (damage <= 0) throw new ArgumentOutOfRangeException(nameof(damage));
                if (double.IsNaN(range) || double.IsInfinity(range) || range <= 0d || range > 16d) throw new ArgumentOutOfRangeException(nameof(range));
                if (double.IsNaN(cooldownSeconds) || double.IsInfinity(cooldownSeconds) || cooldownSeconds <= 0d || cooldownSeconds > 10d) throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
                ItemKey = itemKey; Damage = damage; Range = range; CooldownSeconds = cooldownSeconds;
            }

            public ContentKey ItemKey { get; }
            public int Damage { get; }
            public double Range { get; }
            public double CooldownSeconds { get; }
            /// <summary>
            /// Same scheme as the ranged hash under its own tag, writing the key, the native hash
            /// text, damage, range and cooldown in that order.
            /// </summary>
            public IxdeZa.Core.Kernel.Hash256 ComputeSourceHash(IxdeZa.Core.Kernel.Hash256 nativeAssetHash)
            {
                if (nativeAssetHash.IsZero) throw new ArgumentException("Native asset hash must be non-zero.", nameof(nativeAssetHash));
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        w.Write("ixdeza.native-melee-item.v1"); w.Write(ItemKey.Value); w.Write(nativeAssetHash.ToString());
                        w.Write(Damage); w.Write(Range); w.Write(CooldownSeconds);
                    }
                    return IxdeZa.Core.Kernel.Hash256.Compute(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Describes a native source item and its optional primary use; nothing here validates
        /// range or cooldown, so items without a use keep zeros.
        /// </summary>
        public sealed class SourceItem
        {
            public SourceItem(string key, string sourcePath, PrimaryUse primaryUse = PrimaryUse.Unsupported, double useRange = 0d, double useCooldownSeconds = 0d)
            {
                Key = ContentKey.Parse(key); SourcePath = sourcePath; Use = primaryUse; UseRange = useRange; UseCooldownSeconds = useCooldownSeconds;
            }

            public ContentKey Key { get; }
            public string SourcePath { get; }
            public PrimaryUse Use { get; }
            /// <summary>
            /// Melee weapons also count as harvest tools, so the mace and sword entries return true
            /// along with the pickaxe and shovel.
            /// </summary>
            public bool CanHarvestVoxel { get { return Use == PrimaryUse.HarvestVoxel || Use == PrimaryUse.MeleeEntity; } }
            public double UseRange { get; }
            public double UseCooldownSeconds { get; }
            /// <summary>
            /// Built from the key: "ixdeza:item/design_marker" becomes
            /// "Assets/WorldPacks/BuiltIn/Resources/WorldItems/ixdeza_item_design_marker.asset",
            /// which is the first entry's source path.
            /// </summary>
            public string AssetPath { get { return "Assets/WorldPacks/BuiltIn/Resources/WorldItems/" + Key.Value.Replace(':', '_').Replace('/', '_') + ".asset"; } }
        }

        /// <summary>
        /// A SourceItems match wins even when its use is Unsupported; only keys absent from that
        /// list fall back to the melee table, which reports MeleeEntity.
        /// </summary>
        public static PrimaryUse GetPrimaryUse(ContentKey key)
        {
            foreach (SourceItem item in SourceItems) if (item.Key == key) return item.Use;
            return TryGetMeleeItem(key, out _) ? PrimaryUse.MeleeEntity : PrimaryUse.Unsupported;
        }
        /// <summary>
        /// Consults only SourceItems, so a key found only in the melee table returns false.
        /// </summary>
        public static bool CanHarvestVoxel(ContentKey key) { foreach (SourceItem item in SourceItems) if (item.Key == key) return item.CanHarvestVoxel; return false; }
        public static bool TryGetMeleeItem(ContentKey key, out MeleeItemRow row)
        {
            foreach (MeleeItemRow candidate in MeleeItems)
                if (candidate.ItemKey == key) { row = candidate; return true; }
            row = null; return false;
        }
        /// <summary>
        /// Melee rows take priority over SourceItems, and a source item counts only when its range
        /// is positive. Example: a key in neither table, or a source item with range 0, returns the
        /// fallback of 5.
        /// </summary>
        public static double GetUseRange(ContentKey key, double fallback = 5d)
        {
            MeleeItemRow melee; if (TryGetMeleeItem(key, out melee)) return melee.Range;
            foreach (SourceItem item in SourceItems) if (item.Key == key && item.UseRange > 0d) return item.UseRange;
            return fallback;
        }
        /// <summary>
        /// Unlike TryGetMeleeItem, which returns the first match, this scans the whole list and
        /// throws when two rows share the key, so a duplicated ranged row shows up on the first
        /// lookup.
        /// </summary>
        public static bool TryGetRangedItem(ContentKey key, out RangedItemRow row)
        {
            row = null;
            for (int index = 0; index < RangedItems.Count; index++)
            {
                RangedItemRow candidate = RangedItems[index]; if (candidate.ItemKey != key) continue;
                if (row != null) throw new InvalidOperationException("Sequence contains more than one matching element.");
                row = candidate;
            }
            return row != null;
        }


        /// <summary>
        /// Rewrites item declarations only; any other kind is returned unchanged.
        /// </summary>
        public static IxdeZa.Core.Content.ContentDeclaration Apply(IxdeZa.Core.Content.ContentDeclaration declaration)
        {
            if (declaration == null) throw new ArgumentNullException("declaration"); if (declaration.Kind != IxdeZa.Core.Content.ContentKind.Item) return declaration;
            // The item's native entry must exist or the call throws. References are merged into a
            // set, which drops duplicates, and a hitscan item gains its separate ammunition key.
            // The set is then sorted by ordinal key text, so equal inputs give identical arrays.
            // The result keeps key, kind and schema version but takes its source hash from
            // GetSourceHash, which starts from the native asset hash, not the incoming one.
            BuiltInAssetEntry native; if (!ByKey.TryGetValue(declaration.Key, out native)) throw new InvalidOperationException("Item has no baked native authoring identity: " + declaration.Key); var references = new HashSet<ContentKey>(); foreach (var reference in declaration.References) references.Add(reference); RangedItemRow ranged; if (TryGetRangedItem(declaration.Key, out ranged) && ranged.AmmunitionKey != declaration.Key) references.Add(ranged.AmmunitionKey); var sorted = new ContentKey[references.Count]; references.CopyTo(sorted); Array.Sort(sorted, delegate(ContentKey a, ContentKey b) { return StringComparer.Ordinal.Compare(a.Value, b.Value); }); return new IxdeZa.Core.Content.ContentDeclaration(declaration.Key, declaration.Kind, declaration.SchemaVersion, GetSourceHash(native), sorted);
        }
        /// <summary>
        /// Replaces each element in place with its applied form; a null element makes the
        /// single-item Apply throw partway through, leaving earlier elements already replaced.
        /// </summary>
        public static void Apply(List<IxdeZa.Core.Content.ContentDeclaration> declarations) { for (int i = 0; i < declarations.Count; i++) declarations[i] = Apply(declarations[i]); }
        /// <summary>
        /// Appends one declaration per source item in list order, each seeded with schema version
        /// 1, the native hash and no references, then passed through Apply, which replaces that
        /// hash. The shotgun shell is appended last and keeps its raw native hash.
        /// </summary>
        public static void AppendSourceItems(List<IxdeZa.Core.Content.ContentDeclaration> declarations)
        {
            foreach (SourceItem item in SourceItems) { BuiltInAssetEntry entry; if (!ByKey.TryGetValue(item.Key, out entry)) throw new InvalidOperationException("Native source item has no baked authoring identity: " + item.Key); declarations.Add(Apply(new IxdeZa.Core.Content.ContentDeclaration(item.Key, IxdeZa.Core.Content.ContentKind.Item, 1, entry.SourceHash, new ContentKey[0]))); }
            BuiltInAssetEntry ammunition; if (!ByKey.TryGetValue(ShotgunShellKey, out ammunition)) throw new InvalidOperationException("Shotgun ammunition has no baked native asset."); declarations.Add(new IxdeZa.Core.Content.ContentDeclaration(ShotgunShellKey, IxdeZa.Core.Content.ContentKind.Item, 1, ammunition.SourceHash, new ContentKey[0]));
        }
        /// <summary>
        /// Picks the hash scheme from the first catalog that claims the key, in this order: hidden
        /// authoring items, templates, melee rows, ranged rows, then surface attachments for
        /// everything else. A key in both the melee and ranged tables therefore gets the melee
        /// hash.
        /// </summary>
        private static IxdeZa.Core.Kernel.Hash256 GetSourceHash(BuiltInAssetEntry native)
        {
            if (BuiltInAuthoringItemCatalog.IsHidden(native.Key)) return BuiltInAuthoringItemCatalog.ComputeSourceHash(native.SourceHash);
            BuiltInTemplateRow template; if (BuiltInTemplateCatalog.TryGet(native.Key, out template)) return template.ItemSourceHash(native.SourceHash);
            MeleeItemRow melee; if (TryGetMeleeItem(native.Key, out melee)) return melee.ComputeSourceHash(native.SourceHash);
            RangedItemRow ranged; if (TryGetRangedItem(native.Key, out ranged)) return ranged.ComputeSourceHash(native.SourceHash);
            return BuiltInSurfaceAttachmentCatalog.ComputeSourceHash(native.Key, native.SourceHash);
        }
        /// <summary>
        /// Presizes the dictionary to the asset count and keys each entry by its own Key.
        /// </summary>
        private static IReadOnlyDictionary<ContentKey, BuiltInAssetEntry> CreateByKey()
        {
            IReadOnlyList<BuiltInAssetEntry> assets = BuiltInNativeItemAssets.Assets; var lookup = new Dictionary<ContentKey, BuiltInAssetEntry>(assets.Count); for (int i = 0; i < assets.Count; i++) lookup.Add(assets[i].Key, assets[i]); return lookup;
        }
    }
}
