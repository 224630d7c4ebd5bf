/*
 * Lets each active pack contribute runtime bindings through three types: a per-pack provider with
 * no-op hooks, a builder that checks every contribution, and an immutable holder for the results.
 * The builder writes into lists, catalog builders and duplicate-tracking sets supplied by whoever
 * creates it, which is how bindings from several providers are caught when they clash. Every key
 * is checked against the frozen active registry. ResolveOwned also requires the owning pack to
 * declare the key with the expected kind, while ResolveActive accepts any active content of that
 * kind. A placeable item is tied to a voxel binding already in the shared list, so voxels must be
 * added before the items that place them.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Pack-owned binding boundary. Providers run only while their manifest is active
    /// and may add bindings exclusively for content declared by that same pack.
    /// </summary>
    public abstract class IxdeZaPackBindingProvider
    {
        /// <summary>
        /// Rejects an invalid pack ID, so PackId on any constructed provider is valid.
        /// </summary>
        protected IxdeZaPackBindingProvider(ContentKey packId)
        {
            if (!packId.IsValid) throw new ArgumentException("A pack binding provider requires a valid pack ID.", nameof(packId));
            PackId = packId;
        }

        public ContentKey PackId { get; }

        /// <summary>
        /// Each hook defaults to doing nothing; a provider overrides only the ones it contributes
        /// to.
        /// </summary>
        public virtual void RegisterWorldContent(VoxelPlay4WorldContentRegistry registry) { }
        public virtual void AppendVoxelBindings(WorldPackDefinition definition, IxdeZaPackBindingBuilder builder) { }
        public virtual void AppendNativeItems(WorldPackDefinition definition, IxdeZaPackBindingBuilder builder) { }
        public virtual void AppendNaturalDrops(WorldPackDefinition definition, IxdeZaPackBindingBuilder builder) { }
        public virtual void AppendHarvestRequirements(WorldPackDefinition definition, IxdeZaPackBindingBuilder builder) { }
        public virtual void AppendPropertyBindings(WorldPackDefinition definition, IxdeZaPackBindingBuilder builder) { }
    }

    /// <summary>Immutable first-party runtime binding closure for the already-activated offline pack.</summary>
    public sealed class IxdeZaPackRuntimeBindings
    {
        /// <summary>
        /// Null arguments throw; the arrays are exposed only through read-only wrappers, so
        /// property callers can't replace their elements.
        /// </summary>
        internal IxdeZaPackRuntimeBindings(
            VoxelPlay4Binding[] voxelBindings,
            ItemDefinition[] nativeItems,
            FrozenNaturalVoxelDropCatalog naturalDrops,
            FrozenVoxelHarvestRequirementCatalog harvestRequirements,
            VoxelPlay4PropertyBinding[] propertyBindings)
        {
            VoxelBindings = Array.AsReadOnly(voxelBindings ?? throw new ArgumentNullException(nameof(voxelBindings)));
            NativeItems = Array.AsReadOnly(nativeItems ?? throw new ArgumentNullException(nameof(nativeItems)));
            NaturalDrops = naturalDrops ?? throw new ArgumentNullException(nameof(naturalDrops));
            HarvestRequirements = harvestRequirements ?? throw new ArgumentNullException(nameof(harvestRequirements));
            PropertyBindings = Array.AsReadOnly(propertyBindings ?? throw new ArgumentNullException(nameof(propertyBindings)));
        }

        public IReadOnlyList<VoxelPlay4Binding> VoxelBindings { get; }
        public IReadOnlyList<ItemDefinition> NativeItems { get; }
        public FrozenNaturalVoxelDropCatalog NaturalDrops { get; }
        public FrozenVoxelHarvestRequirementCatalog HarvestRequirements { get; }
        public IReadOnlyList<VoxelPlay4PropertyBinding> PropertyBindings { get; }
    }

    /// <summary>
    /// Mutable allowlist context passed to active pack providers. It resolves stable content
    /// references against the one frozen active registry and rejects cross-pack or unknown content.
    /// </summary>
    public sealed class IxdeZaPackBindingBuilder
    {
        private readonly FrozenContentRegistry _content;
        private readonly WorldPackDefinition _owner;
        /// <summary>
        /// Maps each key declared by the owning pack to its declared kind; this is the allowlist
        /// behind ResolveOwned.
        /// </summary>
        private readonly Dictionary<ContentKey, ContentKind> _ownedKinds;
        private readonly List<VoxelPlay4Binding> _voxelBindings;
        private readonly List<ItemDefinition> _nativeItems;
        private readonly NaturalVoxelDropCatalogBuilder _naturalDrops;
        private readonly VoxelHarvestRequirementCatalogBuilder _harvestRequirements;
        private readonly List<VoxelPlay4PropertyBinding> _propertyBindings;
        /// <summary>
        /// Together with _voxelDefinitions, _boundItems and _itemDefinitions, these supplied sets
        /// track what has already been bound, and every Add method rejects a second entry.
        /// </summary>
        private readonly HashSet<ContentHandle> _boundVoxels;
        private readonly HashSet<VoxelDefinition> _voxelDefinitions;
        private readonly HashSet<ContentHandle> _boundItems;
        private readonly HashSet<ItemDefinition> _itemDefinitions;
        /// <summary>
        /// Stable property keys and VP4 runtime IDs are each kept unique, so keys and runtime IDs
        /// map one to one.
        /// </summary>
        private readonly HashSet<ContentKey> _propertyKeys;
        private readonly HashSet<int> _propertyRuntimeIds;

        internal IxdeZaPackBindingBuilder(
            FrozenContentRegistry content,
            WorldPackDefinition owner,
            List<VoxelPlay4Binding> voxelBindings,
            List<ItemDefinition> nativeItems,
            NaturalVoxelDropCatalogBuilder naturalDrops,
            VoxelHarvestRequirementCatalogBuilder harvestRequirements,
            List<VoxelPlay4PropertyBinding> propertyBindings,
            HashSet<ContentHandle> boundVoxels,
            HashSet<VoxelDefinition> voxelDefinitions,
            HashSet<ContentHandle> boundItems,
            HashSet<ItemDefinition> itemDefinitions,
            HashSet<ContentKey> propertyKeys,
            HashSet<int> propertyRuntimeIds)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            // BuildOwnedKinds uses Dictionary.Add, so a pack declaring the same key twice throws
            // ArgumentException here.
            _ownedKinds = BuildOwnedKinds(owner);
            _voxelBindings = voxelBindings ?? throw new ArgumentNullException(nameof(voxelBindings));
            _nativeItems = nativeItems ?? throw new ArgumentNullException(nameof(nativeItems));
            _naturalDrops = naturalDrops ?? throw new ArgumentNullException(nameof(naturalDrops));
            _harvestRequirements = harvestRequirements ?? throw new ArgumentNullException(nameof(harvestRequirements));
            _propertyBindings = propertyBindings ?? throw new ArgumentNullException(nameof(propertyBindings));
            _boundVoxels = boundVoxels ?? throw new ArgumentNullException(nameof(boundVoxels));
            _voxelDefinitions = voxelDefinitions ?? throw new ArgumentNullException(nameof(voxelDefinitions));
            _boundItems = boundItems ?? throw new ArgumentNullException(nameof(boundItems));
            _itemDefinitions = itemDefinitions ?? throw new ArgumentNullException(nameof(itemDefinitions));
            _propertyKeys = propertyKeys ?? throw new ArgumentNullException(nameof(propertyKeys));
            _propertyRuntimeIds = propertyRuntimeIds ?? throw new ArgumentNullException(nameof(propertyRuntimeIds));
        }

        public FrozenContentRegistry Content => _content;
        public ContentKey PackId => _owner.Manifest.Id;

        public void AddVoxel(VoxelPlay4Binding binding)
        {
            // Throws for an invalid handle from another registry and proves the handle exists here.
            ContentDeclaration declaration = GetActiveDeclaration(binding.Content);
            // ResolveOwned also requires the key to be declared by this pack as a voxel; the
            // comparison fails when the supplied handle differs from the handle the registry gives
            // for that key.
            if (ResolveOwned(declaration.Key, ContentKind.Voxel) != binding.Content)
                throw new InvalidOperationException($"Voxel binding '{declaration.Key}' resolved to an unexpected content handle.");
            if (!_boundVoxels.Add(binding.Content))
                throw new InvalidOperationException($"Voxel '{declaration.Key}' is bound more than once across active pack providers.");
            // VoxelPlay4VoxelRuntime.Initialize assigns first-registration indexes; one asset at
            // two content keys would make those indexes mutually inconsistent.
            if (!_voxelDefinitions.Add(binding.Definition))
                throw new InvalidOperationException($"Voxel definition '{binding.Definition.name}' is aliased by more than one stable content key.");
            _voxelBindings.Add(binding);
        }

        /// <summary>
        /// Resolves ownership before the null check, so an unowned key reports the ownership error
        /// even when definition is null.
        /// </summary>
        public void AddNativeItem(ContentKey key, ItemDefinition definition)
        {
            ContentHandle handle = ResolveOwned(key, ContentKind.Item);
            if (definition == null) throw new InvalidOperationException($"Native ItemDefinition is missing for '{key}'.");
            string declaredKey = definition.GetPropertyValue(
                "ixdeza.contentKey", (string)null);
            // The asset's own "ixdeza.contentKey" property must parse to exactly the key it is
            // bound under.
            if (!ContentKey.TryParse(declaredKey, out ContentKey parsedKey) || parsedKey != key)
                throw new InvalidOperationException(
                    $"Native ItemDefinition for '{key}' declares mismatched stable identity '{declaredKey}'.");
            // Rebinding runs before the duplicate checks, so the definition-alias check and the
            // stored list see the runtime copy when one is made.
            definition = BindRuntimeVoxelReference(handle, key, definition);
            if (!_boundItems.Add(handle))
                throw new InvalidOperationException($"Item '{key}' is bound more than once across active pack providers.");
            // InitializeItems flattens all stable keys; one definition at two keys would collide.
            if (!_itemDefinitions.Add(definition))
                throw new InvalidOperationException($"ItemDefinition '{definition.name}' is aliased by more than one stable content key.");
            _nativeItems.Add(definition);
        }

        private ItemDefinition BindRuntimeVoxelReference(
            ContentHandle item, ContentKey itemKey, ItemDefinition definition)
        {
            // Non-placeable content such as tools must not pull in runtime VoxelRuntime state.
            if (definition.category != ItemCategory.Voxel) return definition;
            ContentDeclaration declaration = GetActiveDeclaration(item);
            ContentHandle voxel = default;
            int voxelReferences = 0;
            // Counts only references that resolve in the active registry to Voxel content;
            // unresolved references and references of other kinds are ignored. For example,
            // references to one voxel and one tool count 1 and pass, while two voxels count 2 and
            // throw.
            for (int index = 0; index < declaration.References.Count; index++)
            {
                ContentKey key = declaration.References[index];
                if (_content.TryResolve(key, out ContentHandle candidate) &&
                    _content.GetDeclaration(candidate).Kind == ContentKind.Voxel)
                {
                    voxel = candidate;
                    voxelReferences++;
                }
            }
            if (voxelReferences != 1)
                throw new InvalidOperationException(
                    $"Placeable native item '{itemKey}' must declare exactly one stable voxel reference.");
            VoxelDefinition runtimeVoxel = null;
            // Searches only the bindings added so far, from any provider sharing the list, so a
            // voxel added after this item isn't found.
            for (int index = 0; index < _voxelBindings.Count; index++)
                if (_voxelBindings[index].Content == voxel)
                {
                    runtimeVoxel = _voxelBindings[index].Definition;
                    break;
                }
            if (runtimeVoxel == null)
                throw new InvalidOperationException(
                    $"Placeable native item '{itemKey}' references a voxel without an active runtime binding.");
            // An asset already pointing at the runtime voxel is returned as is, with no copy made.
            if (definition.voxelType == runtimeVoxel) return definition;
            // Object.Instantiate appends "(Clone)" to the name, so the original name is restored
            // on the copy.
            ItemDefinition copy = Object.Instantiate(definition);
            copy.name = definition.name;
            // This runtime-only copy must always refer to its owning pack's activated voxel asset.
            copy.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            copy.voxelType = runtimeVoxel;
            return copy;
        }

        /// <summary>
        /// The dropping voxel must belong to this pack, but the dropped item may come from any
        /// active pack.
        /// </summary>
        public void AddNaturalDrop(ContentKey voxelKey, ContentKey itemKey, ushort quantity)
        {
            ContentHandle voxel = ResolveOwned(voxelKey, ContentKind.Voxel);
            ContentHandle item = ResolveActive(itemKey, ContentKind.Item);
            _naturalDrops.Declare(new NaturalVoxelDropDefinition(voxel, item, quantity));
        }

        public void AddHarvestRequirement(
            ContentKey voxelKey,
            ContentKey requiredToolKey,
            params ContentKey[] alternativeTools)
        {
            // A params call with no extra tools passes an empty array; only an explicit null array
            // is rejected here.
            if (alternativeTools == null) throw new ArgumentNullException(nameof(alternativeTools));
            ContentHandle voxel = ResolveOwned(voxelKey, ContentKind.Voxel);
            ContentHandle tool = ResolveActive(requiredToolKey, ContentKind.Item);
            // Alternatives follow the same rule as the required tool: any active Item, not only
            // one owned by this pack.
            ContentHandle[] alternatives = alternativeTools.Length == 0 ? Array.Empty<ContentHandle>() : new ContentHandle[alternativeTools.Length];
            for (int index = 0; index < alternativeTools.Length; index++)
                alternatives[index] = ResolveActive(alternativeTools[index], ContentKind.Item);
            _harvestRequirements.Declare(new VoxelHarvestRequirementDefinition(voxel, tool, alternatives));
        }

        private static Dictionary<ContentKey, ContentKind> BuildOwnedKinds(WorldPackDefinition owner)
        {
            // Presized to the owner's content count, since every declaration adds exactly one
            // entry.
            var result = new Dictionary<ContentKey, ContentKind>(owner.Content.Count);
            for (int index = 0; index < owner.Content.Count; index++)
            {
                ContentDeclaration declaration = owner.Content[index];
                result.Add(declaration.Key, declaration.Kind);
            }
            return result;
        }

        /// <summary>
        /// Unlike the other Add methods, this checks only key validity and uniqueness, not that the
        /// key is declared by the owning pack.
        /// </summary>
        public void AddProperty(ContentKey key, int runtimeId)
        {
            if (!key.IsValid) throw new ArgumentException("A VP4 property binding requires a valid stable key.", nameof(key));
            // The key is recorded before the runtime-ID check, so a rejected runtime ID still
            // leaves the key marked as bound.
            if (!_propertyKeys.Add(key)) throw new InvalidOperationException($"Stable VP4 property key '{key}' is bound more than once.");
            // VP4 persists and compares its runtime integer.
            if (!_propertyRuntimeIds.Add(runtimeId))
                throw new InvalidOperationException(
                    $"VP4 runtime property ID '{runtimeId}' is bound to more than one stable key.");
            _propertyBindings.Add(new VoxelPlay4PropertyBinding(key, runtimeId));
        }

        private ContentHandle ResolveOwned(ContentKey key, ContentKind expectedKind)
        {
            // A key missing from the owning pack's declarations is refused, even when another
            // active pack declares it.
            if (!_ownedKinds.TryGetValue(key, out ContentKind ownedKind))
                throw new InvalidOperationException($"Pack provider '{PackId}' attempted to bind content '{key}' that is not declared by that pack.");
            if (ownedKind != expectedKind)
                throw new InvalidOperationException($"Pack provider '{PackId}' expected '{key}' to be {expectedKind}, but the pack declares {ownedKind}.");
            return ResolveActive(key, expectedKind);
        }

        private ContentHandle ResolveActive(ContentKey key, ContentKind expectedKind)
        {
            // TryResolve fails for keys from inactive packs as well as unknown keys; both end in
            // the same error.
            if (!_content.TryResolve(key, out ContentHandle handle))
                throw new InvalidOperationException($"Pack provider '{PackId}' references inactive or unknown content '{key}'.");
            ContentDeclaration declaration = _content.GetDeclaration(handle);
            if (declaration.Kind != expectedKind)
                throw new InvalidOperationException($"Content '{key}' must be {expectedKind}, but active content declares {declaration.Kind}.");
            return handle;
        }

        /// <summary>
        /// The registry signals an out-of-range handle with ArgumentOutOfRangeException, which is
        /// rethrown with the pack ID and the original as inner exception.
        /// </summary>
        private ContentDeclaration GetActiveDeclaration(ContentHandle handle)
        {
            try { return _content.GetDeclaration(handle); }
            catch (ArgumentOutOfRangeException exception) { throw new InvalidOperationException($"Pack provider '{PackId}' supplied a content handle outside the active registry.", exception); }
        }
    }
}
