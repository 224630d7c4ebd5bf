/*
 * Drives the player's dealings with wildlife and with workstations inside the offline world.
 * Feeding and striking cast a voxel ray to find the nearest wall, pass that distance to the
 * wildlife system, and turn the outcome into inventory changes, status text, callouts and effects.
 * Drops from slain beasts, eggs and held drops all go through DropItemsAtCore under the
 * template-root scene-mutation gate; items that cannot get an entity id wait in _heldDrops until
 * FlushHeldDrops runs. Workstation stores are kept per dimension and advanced in 20 Hz ticks from
 * accumulated wall time, from an offline catch-up on restore, and by a two-step sweep that
 * releases stations whose voxel is gone.
 */
namespace IxdeZa.Bootstrap
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using VoxelPlay;
    using IxdeZa.Core.Content;
    using IxdeZa.Core.Entities;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Core.Network;
    using IxdeZa.Core.Persistence;
    using IxdeZa.Core.Presentation;
    using IxdeZa.Core.Simulation;
    using IxdeZa.Core.World;
    using IxdeZa.Packs.BuiltIn;
    using IxdeZa.Packs.Isekai.Runtime;
    using IxdeZaUi = IxdeZa.UI.IxdeZaGameplayHud;
    using IxdeZaVfx = IxdeZa.Vfx.VfxSystem;

    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>Feed the held grain to the animal along the ray; only hen feed is taken.</summary>
        public bool TryFeedWildlife(UnityEngine.Ray ray)
        {
            // Returns false, with nothing consumed, when wildlife, readiness or either inventory
            // is missing, the selected hotbar slot is empty, or the held item's key is not in
            // HenFeed.
            if (_wildlife == null || !IsReady || _inventory == null || _inventories == null)
            {
                return false;
            }
            var selected = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (selected.IsEmpty)
            {
                return false;
            }
            var selectedKey = _content.GetDeclaration(selected.Item).Key;
            if (Array.IndexOf(HenFeed, selectedKey) < 0)
            {
                return false;
            }
            // The voxel ray stops at the first solid voxel within reach, and its distance goes to
            // the wildlife query as the wall limit. With no hit, wallDistance stays at reach + 1
            // (4.8), which lies beyond reach.
            const float reach = 3.8f;
            var wallDistance = reach + 1f;
            if (environment != null && environment.RayCast(
                    new Vector3d(ray.origin.x, ray.origin.y, ray.origin.z), ray.direction,
                    out var hit, reach, 3, ColliderTypes.OnlyVoxels, -1, false, false, IgnoreWaterOption.NoIgnore))
            {
                wallDistance = (float)hit.distance;
            }

            // fed is the animal that took the feed, or null when none was hit. The three branches
            // below depend on full: a non-laying bird that is full uses up one item, a result that
            // is not full consumes nothing and reports the remaining Laying seconds rounded up,
            // and a full laying bird uses up one item and reports the wait.
            var fed = _wildlife.TryFeed(ray, reach, wallDistance, out var full);
            if (fed == null)
            {
                return false;
            }
            if (full && !fed.Species.Lays)
            {
                // A bird that never lays still eats the feed.
                if (_selectedGameplayMode != WorldGameplayMode.Creative
                    && _inventories.TryRemoveFromSlot(_actor, _inventory.Revision, _inventory.SelectedHotbarSlot,
                        selected.Item, 1, out var dropped, out _))
                {
                    ApplyInventory(dropped);
                }
                _statusMessage = fed.Species.Name + " mổ hết thóc. Chỉ gà mái mới đẻ trứng.";
                return true;
            }
            if (!full)
            {
                _statusMessage = fed.Species.Name + " đã no, đang chờ đẻ trứng (còn khoảng "
                    + Mathf.CeilToInt(fed.Laying) + " giây).";
                return true;
            }
            // Same removal rule as above: skipped in Creative, and the inventory is applied only
            // when the revision-checked removal of one item succeeds.
            if (_selectedGameplayMode != WorldGameplayMode.Creative
                && _inventories.TryRemoveFromSlot(_actor, _inventory.Revision, _inventory.SelectedHotbarSlot,
                    selected.Item, 1, out var fedInventory, out _))
            {
                ApplyInventory(fedInventory);
            }
            _statusMessage = "Cho " + fed.Species.Name + " ăn. Khoảng "
                + Mathf.RoundToInt(40f) + " giây nữa gà sẽ đẻ một quả trứng gần chỗ nó đứng.";
            return true;
        }

        /// <summary>A beast is about to charge the player: the warning depends on its body.</summary>
        private void WarnOfCharge(IsekaiWildlife.Species species, Vector3 at)
        {
            // A null species leaves the status untouched and logs nothing.
            if (species == null)
            {
                return;
            }
            // WildBoar and Wolf bodies get their own warnings; every other body shares the default
            // message.
            switch (species.Body)
            {
                case IsekaiWildlife.Body.WildBoar:
                    _statusMessage = species.Name + " cào đất, khịt mũi: nó sắp lao tới húc bạn!";
                    break;
                case IsekaiWildlife.Body.Wolf:
                    _statusMessage = species.Name + " tru lên: cả bầy sắp lao vào!";
                    break;
                default:
                    _statusMessage = species.Name + " đã thấy bạn và sắp lao tới!";
                    break;
            }
            Debug.Log("IXDEZA_WILD_WARN " + species.Name + " at=" + at);
        }

        /// <summary>A fed hen has laid: the egg drops at its feet as an ordinary world item.</summary>
        private void DropHenEgg(IsekaiWildlife.Species species, Vector3 at)
        {
            // The egg goes through DropItemsAt, so it is not dropped when drops or content are
            // missing or the scene-mutation gate is held. The status message is set either way.
            DropItemsAt(new List<(ContentKey Item, int Count)>
            {
                (IsekaiProvisionContent.HenEgg, 1)
            }, at);
            _statusMessage = species.Name + " vừa đẻ một quả trứng.";
        }

        public bool TryStrikeWildlife(UnityEngine.Ray ray)
        {
            // _wildlifeStrikeReadyAt puts at least 0.12 s between landed blows, because it is set
            // after each hit further down. A stunned player cannot strike.
            if (_wildlife == null || !IsReady || Time.time < _wildlifeStrikeReadyAt || IsPlayerStunned)
            {
                return false;
            }
            // The same reach and wall test as feeding, so a beast behind a voxel wall is not
            // offered as a target.
            const float reach = 3.8f;
            var wallDistance = reach + 1f;
            if (environment != null && environment.RayCast(
                    new Vector3d(ray.origin.x, ray.origin.y, ray.origin.z), ray.direction,
                    out var hit, reach, 3, ColliderTypes.OnlyVoxels, -1, false, false, IgnoreWaterOption.NoIgnore))
            {
                wallDistance = (float)hit.distance;
            }
            var struck = _wildlife.Aim(ray, reach, wallDistance);
            if (struck == null)
            {
                return false;
            }
            // The blow is built in order: the held item gives base points and swing length; charge
            // comes from the time since the last swing; a heavy blow needs enough charge or a
            // fall; a critical one needs the target to be staggered already. Damage, knockback and
            // stagger then follow from these values.
            HeldBlow(out var held, out var swingSeconds);
            var charge = SwingCharge;
            var falling = controller != null && MeleeSwingRule.IsFalling(
                controller.isGrounded, controller.characterController != null ? controller.characterController.velocity.y : 0f,
                controller.isInWater, controller.isFlying);
            var heavy = MeleeSwingRule.IsHeavy(charge, falling);
            var critical = MeleeSwingRule.IsCritical(struck.Poise.Staggered);
            var points = MeleeSwingRule.Damage(held, charge, heavy, critical);
            var knock = MeleeSwingRule.Knockback(charge, heavy, controller != null && controller.isRunning);
            var stagger = MeleeSwingRule.Stagger(points, heavy);
            var strikeReport = _wildlife.Land(struck, ray.direction, points, knock, stagger, out var broke);
            // Resetting _lastSwingAt and _swingSeconds restarts the charge measured by
            // SwingCharge, timed against the swing length of the item just used.
            _lastSwingAt = Time.time;
            _swingSeconds = swingSeconds;
            _wildlifeStrikeReadyAt = Time.time + 0.12f;
            _statusMessage = (critical ? "Đòn chí mạng! " : heavy ? "Trọng kích! " : string.Empty) + strikeReport;
            // The callout names the blow's kind.
            if (critical) _playerUi?.ShowCombatCallout("Chí mạng!", new Color32(255, 90, 70, 255));
            else if (broke) _playerUi?.ShowCombatCallout("Phá thế!", new Color32(255, 214, 90, 255));
            else if (heavy) _playerUi?.ShowCombatCallout("Trọng kích!", new Color32(255, 160, 70, 255));
            Debug.Log("IXDEZA_MELEE_BLOW target=" + struck.Species.Model + " points=" + points + " heavy=" + heavy
                + " critical=" + critical + " poise=" + struck.Poise.Fill.ToString("0.0") + "/"
                + struck.Poise.Capacity.ToString("0.0") + " broke=" + broke);
            if (struck.Root != null)
            {
                // The strong version of the hit effect plays when the blow kills, is critical or
                // heavy, or breaks poise. A critical blow also adds a spark higher up, at 0.8 m
                // instead of 0.5 m.
                PlayBlowDealt(struck.Root.position + Vector3.up * 0.5f, struck.Dead || critical || heavy || broke);
                if (critical)
                {
                    PlayCriticalSpark(struck.Root.position + Vector3.up * 0.8f);
                }
            }
            return true;
        }

        /// <summary>The poise share of the last struck beast, or -1 when there is none to show.</summary>
        public float StruckPoise(out bool staggered)
        {
            // Returns -1 when there is nothing to show: no last target, a dead one, or one without
            // a root transform.
            staggered = false;
            var struck = _wildlife?.LastStruck;
            if (struck == null || struck.Dead || struck.Root == null)
            {
                return -1f;
            }
            staggered = struck.Poise.Staggered;
            // A target that is not staggered keeps its bar for 4 s after being struck, and only
            // while its poise fill is above zero. A staggered one always shows StaggerShare.
            if (!staggered && (Time.time - struck.StruckAt > 4f || struck.Poise.Fill <= 0f))
            {
                return -1f;
            }
            return staggered ? struck.Poise.StaggerShare : struck.Poise.Share;
        }

        public float SwingCharge
        {
            // Charge depends only on the seconds since _lastSwingAt relative to the last swing
            // length, so it climbs back after each blow.
            get { return MeleeSwingRule.Charge(Time.time - _lastSwingAt, _swingSeconds); }
        }

        /// <summary>The damage and swing length of what the player holds in the selected slot.</summary>
        private void HeldBlow(out int points, out float swingSeconds)
        {
            // Bare hands are the default: 3 points and BareHandSwingSeconds. These stay in place
            // when inventory or content is missing or the slot is empty.
            points = 3;
            swingSeconds = BareHandSwingSeconds;
            if (_inventory == null || _content == null)
            {
                return;
            }
            var held = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (held.IsEmpty)
            {
                return;
            }
            var key = _content.GetDeclaration(held.Item).Key;
            if (BuiltInNativeItemDefinitions.TryGetMeleeItem(key, out var melee))
            {
                // Melee items deal at least 3 points and swing more slowly as damage rises. Damage
                // 6 gives 6 points and 0.5 + 0.3 = 0.8 s, and damage 2 is raised to 3 points with
                // 0.6 s.
                points = Mathf.Max(3, melee.Damage);
                swingSeconds = 0.5f + 0.05f * melee.Damage;
                return;
            }
            // An item that is not a melee weapon but can harvest voxels hits for a flat 4 points
            // with a 0.7 s swing.
            if (BuiltInNativeItemDefinitions.CanHarvestVoxel(key))
            {
                points = 4;
                swingSeconds = 0.7f;
            }
        }

        /// <summary>The spark played where a critical blow lands.</summary>
        private void PlayCriticalSpark(Vector3 at)
        {
            Debug.Log("IXDEZA_CRITICAL_BLOW at=" + at);
            // The critical blow is always logged, but no effect plays in batch mode or when VFX
            // are disabled.
            if (Application.isBatchMode || !IxdeZaVfx.Enabled)
            {
                return;
            }
            IxdeZaVfx.Shared.Play("lightning_spark", at, Quaternion.identity, 1f);
        }

        /// <summary>A slain beast's leavings lie where it fell: the drop table's rows when it
        /// has any, otherwise the species' own count ranges.</summary>
        private void DropWildlifeLeavings(IsekaiWildlife.Species species, Vector3 at)
        {
            // The kill is noted for the guild before any check, so it counts even when no leavings
            // can be dropped.
            NoteGuildKill(species, at);
            if (_drops == null || _content == null || species == null)
            {
                return;
            }
            // When the scene-mutation gate is already held, the drop is skipped and logged as a
            // warning. It is not queued in _heldDrops.
            if (!TryEnterTemplateRootSceneMutation()) { Debug.LogWarning("IXDEZA_WILDLIFE_DROP_SKIPPED " + species.Name + " reason=scene-mutation-held"); return; }
            try
            {
                var leavings = new List<(ContentKey Item, int Count)>();
                // An explicit DropTable is always used. Without one, the species key is used as
                // the table only when built-in rows exist for it; otherwise the species' own Drops
                // ranges apply.
                var table = species.DropTable.IsValid ? species.DropTable : species.Key;
                if (species.DropTable.IsValid || BuiltInCreatureDrops.HasRows(table))
                {
                    leavings.AddRange(BuiltInCreatureDrops.ResolveDrops(table, _wildlifeDrops));
                }
                else
                {
                    foreach (var drop in species.Drops)
                    {
                        // A range where Min is not below Max gives exactly Min. Otherwise the
                        // upper bound passed to Next is Max + 1, so Min 1, Max 3 calls Next(1, 4).
                        // Counts of zero or less are left out.
                        var count = drop.Min >= drop.Max ? drop.Min : _wildlifeDrops.Next(drop.Min, drop.Max + 1);
                        if (count > 0) leavings.Add((drop.Item, count));
                    }
                }
                DropItemsAtCore(leavings, at);
                Debug.Log("IXDEZA_WILDLIFE_DROP " + species.Name + " items=" + leavings.Count + " at=" + at);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        private void DropItemsAt(List<(ContentKey Item, int Count)> leavings, Vector3 at)
        {
            // Unlike the wildlife path, a busy scene-mutation gate drops nothing here and logs no
            // warning.
            if (_drops == null || _content == null) return;
            if (!TryEnterTemplateRootSceneMutation()) return;
            try
            {
                DropItemsAtCore(leavings, at);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        /// <summary>
        /// Callers must already hold the template-root scene mutation. Both DropItemsAt and
        /// DropWildlifeLeavings enter it before calling.
        /// </summary>
        private void DropItemsAtCore(List<(ContentKey Item, int Count)> leavings, Vector3 at)
        {
            // Drops stay at the default VoxelAddress when the point does not map to a loaded chunk
            // voxel.
            var spot = default(VoxelAddress);
            if (environment != null && environment.GetVoxelIndex(at, out var chunk, out var index, true) && chunk != null)
            {
                TryGetAddress(chunk, index, out spot);
            }
            for (var i = 0; i < leavings.Count; i++)
            {
                // Items whose key does not resolve in the current content are skipped without a
                // trace.
                if (!_content.TryResolve(leavings[i].Item, out var handle))
                {
                    continue;
                }
                // Items are spread 0.3 m apart along x, centred on the point. With three items the
                // offsets are -0.3, 0 and +0.3.
                var origin = at + new Vector3((i - (leavings.Count - 1) * 0.5f) * 0.3f, 0f, 0f);
                if (!TryAllocateDropEntity(out var entity))
                {
                    // With no entity id available, the item, count and spread position are kept so
                    // FlushHeldDrops can lay them down later.
                    _heldDrops.Add((leavings[i].Item, leavings[i].Count, origin));
                    continue;
                }
                // The stack count is narrowed to ushort.
                _drops.Spawn(entity, new ItemStack(handle, (ushort)leavings[i].Count), spot);
                SpawnDropView(entity, origin);
            }
        }

        private bool TryAllocateDropEntity(out EntityId entity)
        {
            // While the allocator is buffering, ids come from its buffer, and the
            // pending-publication check below is not applied.
            if (_entityIds is IBufferedEntityIdAllocator buffered && buffered.IsBuffering)
            {
                return buffered.TryAllocateBuffered(out entity);
            }
            entity = default;
            // No id is handed out while a creative publication is pending. A lifecycle exception
            // from Allocate is also reported as a failed allocation, not thrown.
            if (HasPendingCreativePublication)
            {
                return false;
            }
            try { entity = _entityIds.Allocate(); }
            catch (OfflineWorldLifecycleException) { return false; }
            return true;
        }

        /// <summary>Lay the held drops down once entity ids can be allocated again.</summary>
        private void FlushHeldDrops()
        {
            // Held drops wait while a creative publication is pending, the same condition under
            // which TryAllocateDropEntity refuses ids.
            if (_heldDrops.Count == 0 || _drops == null || _content == null
                || HasPendingCreativePublication)
            {
                return;
            }
            if (!TryEnterTemplateRootSceneMutation()) return;
            // The held list is copied and cleared before re-dropping, because DropItemsAtCore can
            // append to _heldDrops again when an id still cannot be allocated. Iterating
            // _heldDrops directly would then modify it mid-loop.
            var ready = new List<(ContentKey Item, int Count, Vector3 Spot)>(_heldDrops);
            _heldDrops.Clear();
            try
            {
                foreach (var (item, count, spot) in ready)
                {
                    DropItemsAtCore(new List<(ContentKey, int)> { (item, count) }, spot);
                }
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
            // The log line appears only when every held drop found an id. Any that failed again
            // were re-added to _heldDrops by DropItemsAtCore.
            if (_heldDrops.Count == 0)
            {
                Debug.Log("IXDEZA_WILDLIFE_DROP held drops laid down: " + ready.Count);
            }
        }

        /// <summary>Survey of a column: cast down from above both the generator's ground
        /// height and the player; null when no level ground is found or it stands too far
        /// above the generator's estimate.</summary>
        private Nullable<IxdeZaWildlife.Column> WildColumn(float x, float z)
        {
            // Returns null before the voxel environment is initialized or when there is no player
            // controller.
            if (environment == null || environment.initialized != true || controller == null)
            {
                return null;
            }

            var generatorGround = GeneratorGroundHeight(x, z);
            var controllerHeight = controller.transform.position.y;
            // The ray starts 12 m above the higher of the generator height and the player height.
            // A NaN generator height falls back to the player height, and the ray then searches 60
            // m down.
            var from = Mathf.Max(float.IsNaN(generatorGround) ? controllerHeight : generatorGround, controllerHeight) + 12f;
            // A miss, or a hit surface whose normal has y ≤ 0.5, counts as no level ground.
            if (!environment.RayCast(new Vector3d(x, from, z), Vector3.down, out var hit, 60f,
                    3, ColliderTypes.OnlyVoxels, -1, false, false, IgnoreWaterOption.NoIgnore)
                || hit.normal.y <= 0.5f)
            {
                return null;
            }

            var top = (float)hit.point.y;
            // Ground more than StationWorkLeash above the generator estimate is rejected. This
            // check is skipped when the generator gave NaN.
            if (float.IsNaN(generatorGround) == false && top > generatorGround + StationWorkLeash)
            {
                return null;
            }

            var hasWater = false;
            var waterTop = top;
            // Up to 8 voxels above the ground top are sampled at voxel mid-heights, stopping at
            // the first dry one. With top 10.0, wet voxels at 10.5 and 11.5 give waterTop 12.
            for (var step = 0; step < 8; step++)
            {
                if (!environment.GetVoxel(new Vector3d(x, top + 0.5f + step, z), false, false).hasWater)
                {
                    break;
                }
                hasWater = true;
                waterTop = Mathf.Floor(top + 0.5f + step) + 1f;
            }

            var terrain = environment.GetTerrainInfo(x, z);
            // A terrain with no biome reports an empty biome name.
            return new IxdeZaWildlife.Column(terrain.biome != null ? terrain.biome.name : string.Empty,
                hasWater, top, waterTop);
        }

        /// <summary>The ground under a point: the nearest level top within a short fall, or null.</summary>
        private Nullable<float> WildGround(Vector3 near)
        {
            if (environment == null || environment.initialized != true)
            {
                return null;
            }
            // The ray starts StationWorkLeash above the point and searches 8 m down. It only
            // accepts a level surface, one whose normal has y > 0.5.
            if (environment.RayCast(new Vector3d(near.x, near.y + StationWorkLeash, near.z),
                    Vector3.down, out var hit, 8f, 3, ColliderTypes.OnlyVoxels, -1, false, false,
                    IgnoreWaterOption.NoIgnore) && hit.normal.y > 0.5f)
            {
                return (float)hit.point.y;
            }
            return null;
        }

        /// <summary>Whether a point lies within the quiet radius around the home village's centre.</summary>
        private bool IsWildlifeQuiet(Vector3 at)
        {
            // Without a home village nothing counts as quiet. The test uses horizontal distance
            // only, so height is ignored.
            if (!TryGetHomeVillageCenter(out var center))
            {
                return false;
            }
            return new Vector2(at.x - center.x, at.z - center.z).magnitude < 70f;
        }

        // ==== Workstations: holding to place, placed to work ====

        /// <summary>The stations kept across every dimension's store.</summary>
        public int HoldingWorkstationCount
        {
            get
            {
                var count = 0;
                // Sums station counts across every dimension's store, not just the active one.
                foreach (var store in _workstations.Values)
                {
                    count += store.Count;
                }
                return count;
            }
        }

        private HashSet<ContentHandle> HoldingStations
        {
            get
            {
                // The set is cached per active pack, compared by reference, and rebuilt when the
                // pack object changes.
                if (_holdingStations != null && ReferenceEquals(_holdingStationsPack, _activePack))
                {
                    return _holdingStations;
                }
                _holdingStations = new HashSet<ContentHandle>();
                _holdingStationsPack = _activePack;
                // Cached recipe costs are cleared together with the set, so WorkstationCosts
                // rebuilds them under the new pack.
                _workstationCosts.Clear();
                // Only the Isekai pack has holding stations. For any other pack the set stays
                // empty, and station keys that do not resolve are left out.
                if (_content != null && _selectedPack == IxdeZaBuiltInPack.Isekai)
                {
                    foreach (var station in IsekaiWorkstationContent.HoldingStations)
                    {
                        if (_content.TryResolve(station, out var handle))
                        {
                            _holdingStations.Add(handle);
                        }
                    }
                }
                return _holdingStations;
            }
        }

        /// <summary>Whether the key names one of the active pack's holding stations.</summary>
        public bool IsHoldingStation(ContentKey stationKey)
        {
            return _content != null && stationKey.IsValid && _content.TryResolve(stationKey, out var station)
                && HoldingStations.Contains(station);
        }

        /// <summary>
        /// Returns null when the active dimension is invalid, unresolved, or declared as anything
        /// other than a Dimension. With create set, a missing store is added, up to at most 16
        /// stores.
        /// </summary>
        private WorkstationStore ActiveWorkstations(bool create)
        {
            var dimension = ActiveDimension;
            if (!dimension.IsValid || _content == null || !_content.TryResolve(dimension, out var handle)
                || _content.GetDeclaration(handle).Kind != ContentKind.Dimension)
            {
                return null;
            }
            if (_workstations.TryGetValue(dimension, out var existing))
            {
                return existing;
            }
            if (!create || _workstations.Count >= 16)
            {
                return null;
            }
            existing = new WorkstationStore();
            _workstations.Add(dimension, existing);
            return existing;
        }

        /// <summary>
        /// Room is judged by the total across all dimensions, not per dimension.
        /// </summary>
        private bool HasRoomForWorkstation { get { return HoldingWorkstationCount < StructureTidyLargestFloatingGroup; } }

        private void AdoptWorkstations(Dictionary<ContentKey, WorkstationStore> restored, long capturedUnixSeconds)
        {
            // Adopting resets all workstation service state. The first sweep is pushed 12 s out,
            // and the service clock starts over on the next frame.
            _workstations.Clear();
            ClearBenchVisuals();
            _workstationMissing.Clear();
            _workstationSweepAt = Time.realtimeSinceStartup + 12f;
            _hasUsedStation = false;
            _workstationTickDebt = 0d;
            _workstationServicedAt = -1d;
            // A restored checkpoint marks the checkpoint as kept, so later captures are still
            // produced even once every station is gone.
            _workstationCheckpointKept = restored != null;
            if (restored == null)
            {
                return;
            }
            foreach (var entry in restored)
            {
                _workstations.Add(entry.Key, entry.Value);
            }
            // Without a positive capture time, or when the clock reads at or before it, no offline
            // catch-up runs.
            if (capturedUnixSeconds <= 0L)
            {
                return;
            }
            var elapsed = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - capturedUnixSeconds;
            if (elapsed <= 0L)
            {
                return;
            }
            // Offline time is capped at WorkstationCatchUpLimitSeconds before it is turned into
            // ticks, so a long absence produces a bounded number of batches.
            elapsed = Math.Min(elapsed, WorkstationCatchUpLimitSeconds);
            var batches = AdvanceWorkstations((ulong)(elapsed * WorkstationTicksPerSecond));
            Debug.Log("IXDEZA_WORKSTATION caught up seconds=" + elapsed + " batches=" + batches
                + " stations=" + HoldingWorkstationCount);
        }

        /// <summary>Capture the non-empty workstation stores for saving; null when none
        /// was ever kept and none is held now.</summary>
        private WorkstationCheckpoint CaptureWorkstationCheckpoint()
        {
            // Once a checkpoint has been captured or restored, later captures still return one,
            // built from the non-empty stores, even when none remain.
            if (!_workstationCheckpointKept && HoldingWorkstationCount == 0)
            {
                return null;
            }
            var nonEmpty = new List<KeyValuePair<ContentKey, WorkstationStore>>(_workstations.Count);
            foreach (var entry in _workstations)
            {
                if (entry.Value.Count > 0)
                {
                    nonEmpty.Add(entry);
                }
            }
            var checkpoint = WorkstationPersistence.Capture(nonEmpty, _content, _itemCatalog,
                new VoxelGridLayout(16), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _workstationCheckpointKept = true;
            return checkpoint;
        }

        /// <summary>A recipe's ingredients as item stacks, cached per recipe.</summary>
        private ItemStack[] WorkstationCosts(ResolvedCraftingRecipeDefinition recipe)
        {
            // Costs are cached by recipe in _workstationCosts, which HoldingStations clears
            // whenever the pack changes.
            if (_workstationCosts.TryGetValue(recipe.Recipe, out var costs))
            {
                return costs;
            }
            costs = new ItemStack[recipe.Ingredients.Count];
            for (var i = 0; i < costs.Length; i++)
            {
                costs[i] = new ItemStack(recipe.Ingredients[i].Item, recipe.Ingredients[i].Quantity);
            }
            _workstationCosts.Add(recipe.Recipe, costs);
            return costs;
        }

        /// <summary>Advance every working pedestal by whole 20 Hz ticks; returns the batches
        /// produced. Catch-up passes pre-multiplied tick counts.</summary>
        private int AdvanceWorkstations(ulong ticks)
        {
            // Zero ticks, or a missing pack or item catalog, advances nothing and returns 0.
            if (ticks == 0UL || _activePack == null || _itemCatalog == null)
            {
                return 0;
            }
            var produced = 0;
            // The used station counts only in the active dimension's store.
            var activeStore = _hasUsedStation && _usedStationDimension == ActiveDimension
                ? ActiveWorkstations(false)
                : null;
            foreach (var pair in _workstations)
            {
                if (pair.Value.Count == 0)
                {
                    continue;
                }
                var workers = pair.Value.CaptureAll();
                for (var i = 0; i < workers.Count; i++)
                {
                    var worker = workers[i];
                    if (!worker.IsWorking)
                    {
                        continue;
                    }
                    // Workers on a station outside the holding set are stopped, except the used
                    // station at its recorded address in the active store.
                    if (!HoldingStations.Contains(worker.Station)
                        && !(_hasUsedStation && ReferenceEquals(pair.Value, activeStore)
                            && worker.Origin.Equals(_usedStationAddress)))
                    {
                        pair.Value.TryStop(worker.Origin, worker.Revision, out _, out _);
                        continue;
                    }
                    // A worker whose recipe or result item is no longer known is stopped, not
                    // advanced.
                    if (!_activePack.TryGetCraftingRecipe(worker.Recipe, out var recipe)
                        || !_itemCatalog.TryGet(recipe.ResultItem, out var result))
                    {
                        pair.Value.TryStop(worker.Origin, worker.Revision, out _, out _);
                        continue;
                    }
                    // Each working pedestal is advanced by the full tick count with the recipe's
                    // costs, its result stack, the result's maximum stack and the station's reward
                    // slot. The batches it reports are summed.
                    produced += pair.Value.Advance(worker.Origin, ticks, WorkstationCosts(recipe),
                        new ItemStack(recipe.ResultItem, recipe.ResultQuantity), result.MaximumStack, RewardSlotOf(worker.Station));
                }
            }
            return produced;
        }

        /// <summary>Per-frame work service: wall time since the last pass becomes 20 Hz tick
        /// debt, paid once at least five ticks have built up. The bench table is serviced
        /// every frame and the removal sweep every two seconds.</summary>
        private void ServiceWorkstations()
        {
            // Forget the used station once the player has left its dimension.
            if (_hasUsedStation && _usedStationDimension != ActiveDimension)
            {
                _hasUsedStation = false;
            }
            // With no stores at all, the tick clock, bench table and sweep are all left untouched.
            if (_workstations.Count == 0)
            {
                return;
            }
            var now = Time.realtimeSinceStartupAsDouble;
            // The first serviced frame only records the time, so no tick debt builds up from
            // before service began.
            if (_workstationServicedAt < 0d)
            {
                _workstationServicedAt = now;
                return;
            }
            // Elapsed wall seconds become ticks at 20 per second. At 60 fps each frame adds about
            // 0.33 ticks, so roughly every 15th frame pays 5 whole ticks.
            _workstationTickDebt += (now - _workstationServicedAt) * 20d;
            _workstationServicedAt = now;
            if (_workstationTickDebt >= 5d)
            {
                var whole = (ulong)_workstationTickDebt;
                // Only whole ticks are paid. The fraction stays in the debt for the next frame.
                _workstationTickDebt -= whole;
                var produced = AdvanceWorkstations(whole);
                if (produced > 0)
                {
                    Debug.Log("IXDEZA_WORKSTATION made batches=" + produced);
                }
            }
            ServiceBenchTable();
            if (Time.realtimeSinceStartup - _workstationSweepAt >= 2f)
            {
                _workstationSweepAt = Time.realtimeSinceStartup;
                SweepWorkstations();
            }
        }

        /// <summary>Release workers in the active dimension whose anchor voxel no longer
        /// holds their station: one missing reading may be a chunk turning over, two in a
        /// row release the station.</summary>
        private void SweepWorkstations()
        {
            var store = ActiveWorkstations(false);
            // While the store is missing or empty, the game is not ready, or a travel arrival is
            // held, the missing counts are cleared, so readings never carry across those gaps.
            if (store == null || store.Count == 0 || !IsReady || IsTravelArrivalHeld)
            {
                _workstationMissing.Clear();
                return;
            }
            var workers = store.CaptureAll();
            for (var i = 0; i < workers.Count; i++)
            {
                var worker = workers[i];
                // A voxel that cannot be read counts as present, and so does one holding the
                // worker's station. Either resets the missing count.
                if (!VoxelCallers.TryRead(worker.Origin, out var cell) || cell.IsEmpty == false && cell.Content == worker.Station)
                {
                    _workstationMissing.Remove(worker.Origin);
                    continue;
                }
                _workstationMissing.TryGetValue(worker.Origin, out var missing);
                // The first missing reading is only recorded. A second consecutive one releases
                // the station and forgets its count.
                if (++missing < 2)
                {
                    _workstationMissing[worker.Origin] = missing;
                    continue;
                }
                _workstationMissing.Remove(worker.Origin);
                ReleaseWorkstation(store, worker, null);
            }
        }

    }
}
