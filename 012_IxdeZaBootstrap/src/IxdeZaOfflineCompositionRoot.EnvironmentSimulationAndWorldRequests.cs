/*
 * Builds the offline runtime's environment simulation from the active pack's content, creates the
 * save and persistence services, checks identity-aware startup, and handles launch-shell requests
 * to delete or open catalog worlds. Environment setup resolves many content keys into rule lists,
 * hands them to several growth and simulation authorities, and joins those authorities in one
 * coordinator. An open request goes from HandleOfflineWorldRequested, deferred one frame when the
 * component is active, to StartOfflineWorld. That method creates or resolves a catalog location,
 * then PrepareFreshInteractiveAttempt copies it into shared fields before BeginOfflineRuntime
 * runs. The launch-in-flight flag, the identity launch kind and the identity preparation fields
 * are shared by these methods and decide which requests are refused.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Turns pack content into simulation rules. Any key that fails to resolve, or resolves to
        /// an invalid handle, is skipped, so a pack with less content gets fewer rules instead of
        /// an error. If the backend or the active pack is missing, it returns before any authority
        /// or the coordinator is assigned.
        /// </summary>
        void InitializeEnvironmentSimulation()
        {
            if (_backend == null || _activePack == null) { return; }
            // The same layout instance is passed to the dynamic, crop, sapling and flora
            // authorities built at the end of this method.
            VoxelGridLayout gridLayout = new VoxelGridLayout(16);
            List<VoxelEnvironmentalReactionRule> reactionRules = new List<VoxelEnvironmentalReactionRule>();
            List<FallingBlockRule> fallingRules = new List<FallingBlockRule>();
            List<SaplingSpeciesDefinition> trees = new List<SaplingSpeciesDefinition>();
            List<ContentHandle> waterResources = new List<ContentHandle>();
            List<ContentHandle> lavaResources = new List<ContentHandle>();
            ContentHandle blockId = default(ContentHandle);
            ContentHandle source3;
            // Water handles are gathered in key order. The first handle resolved becomes
            // waterResources[0], which the thermal rules and the combustion/falling rules rely on
            // later.
            foreach (string key in new[] { VillageFieldChannelWater,
                "built_in:voxel/vp/voxelplay/defaults/water/voxelwatersea",
                "built_in:voxel/vp/worlds/hqforest/voxels/other/water/hq_voxelwater",
                "built_in:voxel/vp/worlds/hqforest/voxels/other/water/hq_voxelwatersea",
                "built_in:voxel/vp/worlds/floatingislands/voxels/waterfall" })
            {
                // The Contains check stops two keys that resolve to the same handle from adding it
                // twice, which would otherwise duplicate every lava/water pair and spread rule
                // built from this list.
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out source3) && source3.IsValid && !waterResources.Contains(source3))
                { waterResources.Add(source3); }
            }
            ContentHandle source4;
            foreach (string key in new[] { "built_in:voxel/vp/worlds/earth/voxels/other/lava/voxellava",
                "built_in:voxel/vp/worlds/hqforest/voxels/pbr/cold_lava/cold_lava",
                "built_in:voxel/vp/worlds/hqforest/voxels/pbr/lava/lava_04" })
            {
                // Lava handles are de-duplicated the same way as water.
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out source4) && source4.IsValid && !lavaResources.Contains(source4)) { lavaResources.Add(source4); }
            }
            // Prefers the stone block as the product of lava/water contact and falls back to solid
            // rock; if neither resolves, blockId stays invalid and no reaction rules are built.
            _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/stone/block"), out blockId);
            if (!blockId.IsValid) { _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock"), out blockId); }
            List<ThermalTransformationRule> thermalRules = new List<ThermalTransformationRule>(); List<CombustionRule> fireRules = new List<CombustionRule>();
            List<FluidSpreadRule> spreadRules = new List<FluidSpreadRule>();
            List<SurfaceSpreadFloraRule> floraRules = new List<SurfaceSpreadFloraRule>();
            List<SporeFungusFloraRule> fungusRules = new List<SporeFungusFloraRule>();
            List<ColumnarFloraRule> columnarRules = new List<ColumnarFloraRule>();
            List<HangingVineFloraRule> vineRules = new List<HangingVineFloraRule>();
            // Every lava/water pair yields two rules, one for each direction of contact, with the
            // Sender and Displacer targets. For example, 2 lava and 3 water handles give 2 × 3 × 2
            // = 12 rules.
            if (lavaResources.Count > 0 && waterResources.Count > 0 && blockId.IsValid)
            {
                foreach (ContentHandle lava in lavaResources)
                {
                    foreach (ContentHandle water in waterResources)
                    {
                        reactionRules.Add(new VoxelEnvironmentalReactionRule(lava, water, blockId, VoxelReactionTarget.Sender));
                        reactionRules.Add(new VoxelEnvironmentalReactionRule(water, lava, blockId, VoxelReactionTarget.Displacer));
                    }
                }
            }
            // Water spread rules go in before lava rules, with different argument values for the
            // two fluids (1u, 6 for water and 3u, 3 for lava).
            foreach (ContentHandle water in waterResources)
            {
                spreadRules.Add(new FluidSpreadRule(water, 1u, 6));
            }
            foreach (ContentHandle lava in lavaResources)
            {
                spreadRules.Add(new FluidSpreadRule(lava, 3u, 3));
            }
            ContentHandle sourceId;
            foreach (string key in new[] { "built_in:voxel/vp/worlds/hqforest/voxels/other/sand/hq_voxelsand",
                "built_in:voxel/vp/worlds/floatingislands/voxels/sand/fi_hq_voxelsand",
                "built_in:voxel/vp/worlds/earth/voxels/desert/voxeldeserttop",
                "built_in:voxel/vp/worlds/earth/voxels/desert/voxeldesertdirt",
                "built_in:voxel/vp/worlds/earth/voxels/other/sandstone/voxelsandstone",
                "built_in:voxel/vp/voxelplay/defaults/shore/voxelbeachdirt",
                "built_in:voxel/vp/voxelplay/defaults/shore/voxelbeachtop" })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out sourceId) && sourceId.IsValid)
                {
                    // Each resolved sand-like block gets a falling rule that is handed the whole
                    // water list.
                    fallingRules.Add(new FallingBlockRule(sourceId, true, waterResources, true));
                }
            }
            ContentHandle sourceResource;
            // Combustion rules are only built when some lava exists. Each flammable block gets the
            // full lava and water lists and ContentHandle.Invalid as its second handle.
            if (lavaResources.Count > 0)
            {
                foreach (string key in new[] { "isekai:voxel/bamboo_leaf", "isekai:voxel/bamboo_culm", "isekai:voxel/bamboo_plank",
                    "isekai:voxel/maple_log", "isekai:voxel/maple_plank", "isekai:voxel/maple_leaf",
                    "built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestleaves", "built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestbark",
                    "built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1leaves", "built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1bark",
                    "built_in:voxel/vp/worlds/earth/trees/savannahtree/savannahtreeleaves", "built_in:voxel/vp/worlds/earth/trees/savannahtree/savannahtreebark",
                    "built_in:voxel/vp/worlds/earth/trees/snowtree/snowtreeleaves", "built_in:voxel/vp/worlds/earth/trees/snowtree/snowtreebark",
                    "built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelemeraldleaves", "built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxellushleaves", "built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelancientbark",
                    "built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestleaves", "built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestbark", "built_in:voxel/timber/grassforest/plank" })
                {
                    if (_activePack.Content.TryResolve(ContentKey.Parse(key), out sourceResource) && sourceResource.IsValid)
                    { fireRules.Add(new CombustionRule(sourceResource, ContentHandle.Invalid, lavaResources, waterResources, 1u)); }
                }
            }
            ContentHandle severeColdSource;
            foreach (string key in new[] { "built_in:voxel/vp/worlds/earth/voxels/snow/voxelsnowtop",
                "built_in:voxel/vp/worlds/earth/voxels/snow/voxelsnowdirt" })
            {
                // For each resolved snow block, one rule per lava handle uses snow, that lava and
                // waterResources[0]. One more rule pairs waterResources[0] with the snow block.
                // With both snow keys, 3 lava and some water, that is 2 × (3 + 1) = 8 rules.
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out severeColdSource) && severeColdSource.IsValid)
                {
                    if (lavaResources.Count > 0 && waterResources.Count > 0)
                    {
                        foreach (ContentHandle lava in lavaResources)
                        { thermalRules.Add(new ThermalTransformationRule(severeColdSource, lava, waterResources[0])); }
                    }
                    if (waterResources.Count > 0) { thermalRules.Add(new ThermalTransformationRule(waterResources[0], severeColdSource, severeColdSource)); }
                }
            }
            ContentHandle mossyEarthBlockId;
            // These three lookups are not checked here; a failed one leaves its handle as the out
            // default, and every later use tests IsValid first.
            _activePack.Content.TryResolve(BuiltInWorldPackIds.MossyEarthVoxel, out mossyEarthBlockId);
            _activePack.Content.TryResolve(ContentKey.Parse(PlainEarthVoxel), out ContentHandle earthBlockId);
            _activePack.Content.TryResolve(ContentKey.Parse(PlainGrassVoxel), out ContentHandle plainGrassId);
            // The bamboo shoot handle is the sapling for every species below, so maple is only
            // registered when the shoot resolves, and the forest tree checks
            // bambooSaplingId.IsValid.
            if (_activePack.Content.TryResolve(BuiltInWorldPackIds.BambooShootVoxel, out ContentHandle bambooSaplingId))
            {
                if (_activePack.Content.TryResolve(BuiltInWorldPackIds.BambooCulmVoxel, out ContentHandle bambooTrunkId)
                    && _activePack.Content.TryResolve(BuiltInWorldPackIds.BambooLeafVoxel, out ContentHandle bambooCanopyId))
                {
                    // Bamboo and maple prefer mossy earth as their soil and fall back to plain
                    // earth; the forest tree below prefers plain earth instead.
                    trees.Add(new SaplingSpeciesDefinition(bambooSaplingId, bambooTrunkId, bambooCanopyId,
                        100u, 5, 0, mossyEarthBlockId.IsValid ? mossyEarthBlockId : earthBlockId, true));
                }
                if (_activePack.Content.TryResolve(BuiltInWorldPackIds.MapleLogVoxel, out ContentHandle mapleTrunkId)
                    && _activePack.Content.TryResolve(BuiltInWorldPackIds.MapleLeafVoxel, out ContentHandle mapleCanopyId))
                {
                    trees.Add(new SaplingSpeciesDefinition(bambooSaplingId, mapleTrunkId, mapleCanopyId,
                        120u, 5, 2, mossyEarthBlockId.IsValid ? mossyEarthBlockId : earthBlockId, false));
                }
            }
            // bambooSaplingId is still in scope from the earlier out declaration; when that lookup
            // failed, the IsValid test keeps the forest species out.
            if (_activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestbark"), out ContentHandle forestTrunkId)
                && _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestleaves"), out ContentHandle forestCanopyId)
                && bambooSaplingId.IsValid)
            {
                trees.Add(new SaplingSpeciesDefinition(bambooSaplingId, forestTrunkId, forestCanopyId, 120u, 4, 2,
                    earthBlockId.IsValid ? earthBlockId : mossyEarthBlockId, false));
            }
            // Each surface-spread rule needs both its spreading block and plain earth; the grass
            // rule differs from the moss rule only in its fifth argument.
            if (mossyEarthBlockId.IsValid && earthBlockId.IsValid)
            {
                floraRules.Add(new SurfaceSpreadFloraRule(mossyEarthBlockId, earthBlockId, mossyEarthBlockId, default(ContentHandle), false, false));
            }
            if (plainGrassId.IsValid && earthBlockId.IsValid)
            {
                floraRules.Add(new SurfaceSpreadFloraRule(plainGrassId, earthBlockId, plainGrassId, default(ContentHandle), true, false));
            }
            if (_activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/cactustree/voxelcactusbark"), out ContentHandle cactusId)
                && _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/desert/voxeldeserttop"), out ContentHandle dryGround))
            {
                // The cactus column rule lists the desert top as its only allowed ground.
                columnarRules.Add(new ColumnarFloraRule(cactusId, new[] { dryGround }, 3, 80u, false, true, null));
            }
            ContentHandle vineId;
            foreach (string key in new[] { "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine_half",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine_thick" })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out vineId) && vineId.IsValid)
                {
                    // Each vine rule is given blockId, the stone or solid-rock fallback chosen
                    // above, as its one allowed handle.
                    vineRules.Add(new HangingVineFloraRule(vineId, new[] { blockId }, 3, 60u));
                }
            }

            // Growing things are collected in key order without de-duplication; the list and a set
            // built from it both feed the flora side below.
            List<ContentHandle> growingThings = new List<ContentHandle>();
            foreach (string key in new[] { "built_in:voxel/vp/worlds/earth/vegetation/colorfulbush", SaplingLookVoxel,
                SaplingSproutVoxel, "built_in:voxel/vp/worlds/earth/vegetation/greenyellowbush",
                "built_in:voxel/vp/worlds/earth/vegetation/greenyellowbushbig",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush1",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush2",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush3",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush4",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush1",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush2",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush3",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush4",
                "isekai:voxel/spirit_herb", "isekai:voxel/bamboo_shoot" })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out ContentHandle flora) && flora.IsValid) { growingThings.Add(flora); }
            }

            // The dynamic authority receives every reaction, falling, thermal, fire and spread
            // rule built above.
            _dynamicSimulationAuthority = new VoxelDynamicSimulationAuthority(gridLayout, VoxelCallers, reactionRules, fallingRules, thermalRules, fireRules, spreadRules);
            // The crop authority is only rebuilt when a farming authority exists; otherwise
            // _cropGrowthAuthority keeps its current value and that value goes to the coordinator.
            if (_farmingAuthority != null)
            {
                List<KeyValuePair<ContentHandle, float>> plantableSoils =
                    new List<KeyValuePair<ContentHandle, float>>();
                if (_activePack.Content.TryResolve(IsekaiFarmContent.TilledSoilVoxel,
                    out ContentHandle tilledSoilId))
                {
                    // Tilled soil is the only plantable soil added here, paired with
                    // DropMergeRadius, and only when it resolves.
                    plantableSoils.Add(new KeyValuePair<ContentHandle, float>(tilledSoilId, DropMergeRadius));
                }

                List<KeyValuePair<ContentHandle, CropGrowthRule>> cropRules =
                    new List<KeyValuePair<ContentHandle, CropGrowthRule>>();
                // Each growth rule tuple whose key does not resolve in the active pack is skipped,
                // so cropRules may end up shorter than the source list or empty.
                foreach ((ContentKey key, float moisture, int stages, float ticks) in
                    IsekaiFarmContent.GrowthRules())
                {
                    if (!_activePack.Content.TryResolve(key, out ContentHandle contentId))
                    {
                        continue;
                    }

                    cropRules.Add(new KeyValuePair<ContentHandle, CropGrowthRule>(
                        contentId, new CropGrowthRule(moisture, stages, ticks)));
                }

                // The final argument is BenchItemScale only when at least one crop rule resolved,
                // otherwise 0f.
                _cropGrowthAuthority = new CropEnvironmentalGrowthAuthority(
                    _farmingAuthority, _activePack, VoxelCallers, gridLayout,
                    waterResources, 4,
                    16, plantableSoils, cropRules, cropRules.Count > 0 ? BenchItemScale : 0f);
            }
            _saplingGrowthAuthority = new SaplingGrowthAuthority(gridLayout, VoxelCallers, trees);
            // The fragile-flora set is built after CollectGrowingThings runs, so it holds whatever
            // the list contains at that point, with duplicates merged.
            CollectGrowingThings(growingThings);
            _fragileFloraSet = new HashSet<ContentHandle>(growingThings);
            _floraEcosystemAuthority = new FloraEcosystemAuthority(gridLayout, VoxelCallers, floraRules,
                fungusRules, columnarRules, vineRules, growingThings);
            // The coordinator is built last because it takes all four authorities assigned above.
            _environmentCoordinator = new VoxelEnvironmentCoordinator(_dynamicSimulationAuthority,
                _cropGrowthAuthority, _saplingGrowthAuthority, _floraEcosystemAuthority);
        }

        /// <summary>
        /// One file system instance backs the world store, the inventory store and the save
        /// coordinator. The coordinator is only created when no identity launch kind is set, so the
        /// kind must be assigned before this runs for identity mode to skip it.
        /// </summary>
        void InitializePersistenceServices()
        {
            IAtomicFileSystem fileSystem = new SystemAtomicFileSystem();
            _worldSaveService = new OfflineWorldSaveService(new AtomicWorldSaveStore(fileSystem));
            _inventoryPersistence = new InventoryPersistenceService(new AtomicInventorySaveStore(fileSystem));
            _progressionPersistence = new ProgressionPersistenceService();
            _abilityPersistence = new AbilityPersistenceService();
            _saveCoordinator = _identityLaunchKind.HasValue
                ? null
                : new WorldSaveGenerationCoordinator(fileSystem, _worldSaveService, _inventoryPersistence);
        }

        /// <summary>
        /// Throws unless an identity launch kind was chosen first. A new world composes the
        /// template policy and stores the preparation returned by OfflineWorldLifecycle.BeginNew. A
        /// load does not compose a policy here, so the policy and preparation must already exist.
        /// Their pack object must be the same reference as _activePack and their world ID must
        /// still match, and only then are the saved generation and owner data scope validated.
        /// </summary>
        void BeginIdentityRuntime()
        {
            if (!_identityLaunchKind.HasValue)
            {
                throw new InvalidOperationException("Identity-aware startup was not explicitly selected.");
            }

            if (_identityLaunchKind.Value != IxdeZaIdentityOfflineLaunchKind.Load)
            {
                ComposeIdentityTemplatePolicy();
            }

            switch (_identityLaunchKind.Value)
            {
                case IxdeZaIdentityOfflineLaunchKind.New:
                    _identityNewPreparation = OfflineWorldLifecycle.BeginNew(
                        _saveBasePath, _selectedGameplayMode, _activePack, _identityWorldId, _templatePolicy);
                    break;
                case IxdeZaIdentityOfflineLaunchKind.Load:
                    if (_identityLoadPreparation == null || _templatePolicy == null
                        || !ReferenceEquals(_identityLoadPreparation.Packs, _activePack))
                    {
                        throw new InvalidOperationException(
                            "Identity-aware load must retain its pre-native preparation and frozen activation.");
                    }

                    if (_identityLoadPreparation.WorldId != _identityWorldId)
                    {
                        throw new InvalidOperationException(
                            "The generation world ID changed during identity-aware load.");
                    }

                    IxdeZaWorldSelection.ValidateSavedGeneration(
                        _selectedPack, _identityLoadPreparation.WorldId, _content,
                        _identityLoadPreparation.World);
                    ValidateIdentityOwnerDataScope(_identityLoadPreparation);
                    break;
                default:
                    throw new InvalidOperationException("The identity-aware launch option is invalid.");
            }
        }
        internal IxdeZaLaunchShell InteractiveLaunchShell => _launchShell;

        /// <summary>
        /// Refuses to run while a launch is in flight and needs a non-blank root. It rebuilds the
        /// catalog at the full path with the content check attached, then refreshes the shell's
        /// world list if a shell exists.
        /// </summary>
        internal void ConfigureInteractiveWorldCatalogForTests(string catalogRoot)
        {
            if (_interactiveOfflineLaunchInFlight)
            {
                throw new InvalidOperationException(
                    "An interactive world launch is already in progress.");
            }

            if (string.IsNullOrWhiteSpace(catalogRoot))
            {
                throw new ArgumentException(
                    "A test world catalog root is required.", "catalogRoot");
            }

            _offlineWorldCatalogRoot = Path.GetFullPath(catalogRoot);
            _offlineWorldCatalog = new IxdeZaOfflineWorldCatalog(_offlineWorldCatalogRoot)
                { ContentCheck = CheckSavedContent };
            _launchShell?.ConfigureOfflineWorlds(_offlineWorldCatalog.ReadEntries(), null);
        }

        internal static string GetDefaultWorldCatalogRoot()
        {
            // The default catalog lives in a fixed folder under Unity's per-user persistent data
            // path.
            return Path.Combine(Application.persistentDataPath, DefaultWorldCatalogDirectoryName);
        }

        string ResolveWorldCatalogRoot()
        {
            // An override set through the test hook wins; a blank one falls back to the default
            // root.
            return string.IsNullOrWhiteSpace(_offlineWorldCatalogRoot)
                ? GetDefaultWorldCatalogRoot()
                : Path.GetFullPath(_offlineWorldCatalogRoot);
        }

        /// <summary>
        /// Deletion is refused while a launch is in flight, a world is ready, or any identity
        /// session or preparation exists. Those refusals and any catalog failure land in the same
        /// catch, which logs a warning and shows a fixed user-facing message on the shell if one
        /// exists.
        /// </summary>
        void HandleWorldDeletionRequested(string slot)
        {
            try
            {
                if (_interactiveOfflineLaunchInFlight || IsReady
                    || _identitySession != null || _identityNewPreparation != null
                    || _identityLoadPreparation != null)
                {
                    throw new InvalidOperationException(
                        "Close the active world before deleting a catalog entry.");
                }

                if (_offlineWorldCatalog == null)
                {
                    throw new InvalidOperationException(
                        "The local world catalog is unavailable.");
                }

                _offlineWorldCatalog.Delete(slot);
                _launchShell.ShowWorldDeletionResult(_offlineWorldCatalog.ReadEntries());
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "IxdeZa world deletion failed: " + exception.Message, this);
                _launchShell?.ShowWorldDeletionFailure(
                    "Không thể hoàn tất xóa. Hãy đóng world đang dùng và kiểm tra quyền truy cập hoặc dữ liệu lạ trong thư mục.");
            }
        }

        void HandleOfflineWorldRequested(IxdeZaOfflineWorldRequest request)
        {
            // Requests that arrive during a launch, or while one is already queued, are dropped
            // without feedback.
            if (_interactiveOfflineLaunchInFlight || _offlineWorldRequestPending) { return; }
            // Unity coroutines need an active, enabled component, so an inactive one starts the
            // launch at once instead of deferring it.
            if (!isActiveAndEnabled)
            {
                StartOfflineWorld(request);
                return;
            }

            // Unity Button.onClick may dispatch inside the OnGUI pass. Defer the
            // bootstrap by a single frame.
            _offlineWorldRequestPending = true;
            StartCoroutine(StartOfflineWorldAfterFrame(request));
        }

        IEnumerator StartOfflineWorldAfterFrame(IxdeZaOfflineWorldRequest request)
        {
            // Yielding null resumes on the next frame; the pending flag is cleared before the
            // launch so the in-flight flag takes over as the guard.
            yield return null;
            _offlineWorldRequestPending = false;
            StartOfflineWorld(request);
        }

        void StartOfflineWorld(IxdeZaOfflineWorldRequest request)
        {
            RequireWholeWorldColdPoolRefusal(environment, true);
            // The shell is captured up front so the catch block reports through the same instance.
            IxdeZaLaunchShell shell = _launchShell;
            if (_interactiveOfflineLaunchInFlight)
            {
                return;
            }

            // The flag is set before any catalog work and is only cleared here on failure, so a
            // successful launch keeps later requests blocked.
            _interactiveOfflineLaunchInFlight = true;
            Stopwatch phaseStopwatch = Stopwatch.StartNew();
            try
            {
                if (_offlineWorldCatalog == null)
                {
                    throw new InvalidOperationException(
                        "The local world catalog is unavailable.");
                }

                IxdeZaOfflineWorldLocation location;
                switch (request.Action)
                {
                    // A new world provisions the offline profile, creates its catalog entry and
                    // writes the character name, then marks the launch as New with the request's
                    // preset and asks for the opening.
                    case IxdeZaOfflineWorldAction.New:
                        TrustedOfflineProfile.ProvisionForNewUse();
                        location = _offlineWorldCatalog.CreateNew(
                            request.WorldName, request.Pack, request.Mode, request.Infinite);
                        IxdeZaOfflineWorldCatalog.WriteCharacterName(
                            location.BasePath, request.CharacterName);
                        _identityLaunchKind = IxdeZaIdentityOfflineLaunchKind.New;
                        _selectedGenerationPresetKey = request.PresetKey;
                        _openingRequested = true;
                        break;
                    case IxdeZaOfflineWorldAction.Load:
                        // For a load, the resolved catalog entry must match the pack and mode the
                        // request was built with; a mismatch aborts before any runtime state
                        // changes.
                        location = _offlineWorldCatalog.ResolveLoad(request.WorldSlot);
                        if (request.Pack != location.Pack)
                        {
                            throw new InvalidOperationException(
                                "The selected world pack changed during catalog validation.");
                        }

                        if (request.Mode != location.Mode)
                        {
                            throw new InvalidOperationException(
                                "The selected gameplay mode changed during catalog validation.");
                        }

                        _identityLaunchKind = IxdeZaIdentityOfflineLaunchKind.Load;
                        _selectedGenerationPresetKey = null;
                        _openingRequested = false;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("request");
                }
                // Each startup phase is logged with the shared stopwatch, giving timings for the
                // catalog, attempt preparation and runtime start.
                LogStartupPhase("open.catalog", phaseStopwatch);

                // This must run before BeginOfflineRuntime, because it sets the save path, pack,
                // mode and world ID that the runtime reads.
                PrepareFreshInteractiveAttempt(location);
                LogStartupPhase("open.prepare-attempt", phaseStopwatch);
                BeginOfflineRuntime(location.Pack, true);
                LogStartupPhase("open.begin-runtime", phaseStopwatch);
            }
            catch (Exception exception)
            {
                // On failure the in-flight flag, launch kind and save path are reset so a later
                // request can start again; the message includes the exception type name, and the
                // full exception goes to the error log.
                _interactiveOfflineLaunchInFlight = false;
                _identityLaunchKind = null;
                _saveBasePath = null;
                _statusMessage = BuildInteractiveWorldFailureMessage(
                    exception.GetType().Name + ": " + exception.Message);
                shell?.ShowWorldLaunchFailure(_statusMessage);
                Debug.LogError(
                    "IxdeZa offline world request failed: " + exception, this);
            }
        }

        /// <summary>
        /// Throws if an earlier attempt still holds an identity session or preparation. Otherwise
        /// it copies the location into the selection fields, using the full path, and resets the
        /// ready and restored flags and the save generation to zero.
        /// </summary>
        void PrepareFreshInteractiveAttempt(IxdeZaOfflineWorldLocation location)
        {
            if (_identitySession != null || _identityNewPreparation != null
                || _identityLoadPreparation != null)
            {
                throw new InvalidOperationException(
                    "A previous offline world attempt still owns lifecycle state.");
            }

            _saveBasePath = Path.GetFullPath(location.BasePath);
            _lastInteractiveWorldSlot = location.WorldSlot;
            _selectedPack = location.Pack;
            _selectedGameplayMode = location.Mode;
            _selectedWorldInfinite = location.Infinite;
            _identityWorldId = location.WorldId;
            IsReady = false;
            HasRestoredSave = false;
            SaveGeneration = 0UL;
        }

        /// <summary>
        /// Picks a citadel variant index from the generation seed, which may be null, and clears
        /// the structure registry. It logs the index, the variant ID and the seed, or "none" when
        /// there is no seed.
        /// </summary>
        void SelectCitadelVariant()
        {
            int selected = global::IxdeZa.Packs.Isekai.Runtime.IsekaiCitadelBlueprints.Select(_identityGenerationSeed);
            _structureRegistry = null;
            Debug.Log("IXDEZA_CITADEL_VARIANT index=" + selected + " id="
                + global::IxdeZa.Packs.Isekai.Runtime.IsekaiCitadelBlueprints.Variants[selected].Id
                + " seed=" + (_identityGenerationSeed.HasValue ? _identityGenerationSeed.Value.ToString() : "none"));
        }
    }
}
