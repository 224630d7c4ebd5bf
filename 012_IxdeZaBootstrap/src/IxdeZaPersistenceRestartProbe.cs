/*
 * Runs the in-game checks for one launch phase of a persistence restart probe and records the
 * results in a ProbeReport, so that a later cold launch can compare against what an earlier one
 * saved. RunCreativeCatalogPhase pages through the creative item catalog UI and matches it against
 * the content registry. It then grants and removes every item, fills the bag to capacity or tests
 * rejected grants, and ends with a save whose generation, revision, hotbar slot and inventory
 * identity the next phase checks. The other helpers check owner-pose restore at startup, check
 * that a durable voxel mutation advances the save generation once at a moved pose, read canonical
 * health, build a flight diagnostic string, verify creative pick mappings, and snapshot chunk
 * streaming around the actor. Every failed check throws through RequireCatalog, ending the phase
 * with a message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Validation-ship-only cold restart witness for one explicit launch phase.
    /// </summary>
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        private const string PhaseArgumentPrefix = "--ixdeza-persistence-probe=";
        private const string ReportArgumentPrefix = "--ixdeza-persistence-report=";
        private const string MenuArgumentPrefix = "--ixdeza-persistence-menu=";
        private const string CatalogArgumentPrefix = "--ixdeza-persistence-catalog=";
        private const string PackArgumentPrefix = "--ixdeza-persistence-pack=";
        private const string ProjectileArgumentPrefix = "--ixdeza-persistence-projectile=";
        private const string DoorArgumentPrefix = "--ixdeza-persistence-door=";
        private const string MenuWorldName = "GPBASE Restart";
        private const float TimeoutSeconds = 240f;
        private static double _fixtureMutationTime;
        /// <summary>
        /// Every check in this class throws through here, including the owner-pose, pick and
        /// streaming ones, so all failure messages carry the same "Creative catalog: " prefix.
        /// </summary>
        private static void RequireCatalog(bool condition, string message)
        {
            if (!condition) { throw new InvalidOperationException("Creative catalog: " + message); }
        }

        /// <summary>
        /// Builds the expected visible key list from the registry and compares it index by index
        /// with rows, so rows must already be in ordinal key order. Hidden items are counted but
        /// not listed, and the row count plus the hidden count must equal the item catalog count.
        /// For example, with 10 item declarations of which 2 are hidden, rows must hold exactly the
        /// 8 visible keys and ItemCatalog.Count must be 10.
        /// </summary>
        private static void RequireCatalogMatchesVisibleRegistry(
            IxdeZaOfflineCompositionRoot root,
            List<CatalogProbeRow> rows,
            string mismatchMessage)
        {
            List<string> visibleKeys = new List<string>(root.Content.Count);
            int hiddenCount = 0;
            // Handles are visited from 1 through Count inclusive, so handle 0 is never built.
            for (uint index = 1; index <= root.Content.Count; ++index)
            {
                ContentHandle handle = new ContentHandle(index);
                ContentDeclaration declaration = root.Content.GetDeclaration(handle);
                if (declaration.Kind != ContentKind.Item)
                {
                    continue;
                }
                ItemCatalogEntry entry;
                // An item declaration with no catalog entry fails immediately with the mismatch
                // message instead of being skipped.
                RequireCatalog(
                    root.ItemCatalog.TryGet(handle, out entry),
                    mismatchMessage);
                if (BuiltInAuthoringItemCatalog.IsHidden(declaration.Key))
                {
                    ++hiddenCount;
                }
                else
                {
                    visibleKeys.Add(declaration.Key.Value);
                }
            }
            // Ordinal sorting keeps the comparison culture-independent, so it passes only if the
            // panel lists items in the same ordinal order.
            visibleKeys.Sort(StringComparer.Ordinal);
            // A count mismatch sets equal to false before the loop runs, so the loop body is
            // skipped.
            bool equal = rows.Count == visibleKeys.Count &&
                rows.Count + hiddenCount == root.ItemCatalog.Count;
            for (int i = 0; equal && i < rows.Count; ++i)
            {
                if (!string.Equals(rows[i].key, visibleKeys[i], StringComparison.Ordinal))
                {
                    equal = false;
                }
            }
            RequireCatalog(equal, mismatchMessage);
        }

        /// <summary>
        /// Search can return several matches, so the exact key is looked up on the current page
        /// only. A match that lands on a later page fails as "not searchable". The filter is reset
        /// to All first so that a placeability filter left on from earlier cannot hide the key.
        /// </summary>
        private static void SelectCatalogKey(IxdeZaItemCatalogPanel panel, string key)
        {
            panel.SetFilter(IxdeZaItemCatalogFilter.All);
            panel.Search(key);
            int localIndex = panel.CurrentPage.Items
                .ToList()
                .FindIndex(item => item.ItemKey.Value == key);
            RequireCatalog(localIndex >= 0, "Exact stable key is not searchable: " + key);
            panel.SelectItem(localIndex);
            RequireCatalog(
                panel.SelectedItemKey.Value == key,
                "Search selected a different item: " + key);
        }

        /// <summary>
        /// Picks SlotCount distinct rows: up to half non-placeable, up to half placeable, then any
        /// rows to fill the remainder. GroupBy keeps the first occurrence of each key in that
        /// order. With SlotCount 36, 10 non-placeable rows and 100 placeable rows, this gives 10 +
        /// 18 + 8 more placeable rows, for 36. With an odd count such as 9, the halves give 4 + 4,
        /// and the trailing rows supply the ninth.
        /// </summary>
        private static void FillCatalogCapacity(
            IxdeZaOfflineCompositionRoot root,
            IxdeZaItemCatalogPanel panel,
            IReadOnlyList<CatalogProbeRow> rows)
        {
            CatalogProbeRow[] representative = rows
                .Where(row => !row.placeable)
                .Take(root.Inventory.SlotCount / 2)
                .Concat(rows.Where(row => row.placeable).Take(root.Inventory.SlotCount / 2))
                .Concat(rows)
                .GroupBy(row => row.key)
                .Select(group => group.First())
                .Take(root.Inventory.SlotCount)
                .ToArray();
            RequireCatalog(
                representative.Length == root.Inventory.SlotCount,
                "Catalog cannot fill the capacity fixture.");
            foreach (CatalogProbeRow row in representative)
            {
                SelectCatalogKey(panel, row.key);
                panel.GrantSelectedStack();
                // Each key is distinct after deduplication, so one stack grant must leave exactly
                // the maximum stack of that item in the bag.
                RequireCatalog(
                    Quantity(root, ContentKey.Parse(row.key)) == row.maximumStack,
                    "Full-stack grant did not publish: " + row.key + " " + root.StatusMessage);
            }
            ItemCatalogEntry capacityEntry;
            // Every slot must end up holding a full stack. The restore-empty branch below relies
            // on this full bag, for example by reading slot 0 as a present item.
            for (int index = 0; index < root.Inventory.SlotCount; ++index)
            {
                ItemStack stack = root.Inventory.GetSlot(index);
                RequireCatalog(
                    !stack.IsEmpty &&
                    root.ItemCatalog.TryGet(stack.Item, out capacityEntry) &&
                    stack.Quantity == capacityEntry.MaximumStack,
                    "Capacity fixture contains an empty/partial stack.");
            }
        }

        private static IEnumerator RunCreativeCatalogPhase(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            string phase)
        {
            RequireCatalog(
                root.GameplayMode == WorldGameplayMode.Creative,
                "Wrong gameplay mode.");
            // The controller is disabled before the catalog work and is not re-enabled by this
            // method.
            root.Controller.enabled = false;
            IxdeZaGameplayHud hud = FindAnyObjectByType<IxdeZaGameplayHud>();
            RequireCatalog(hud != null, "HUD is absent.");
            hud.TogglePanel(IxdeZaGameplayPanel.Inventory);
            // Waits one frame after opening the inventory panel so the toggle takes effect before
            // the catalog panel is looked up.
            yield return null;
            IxdeZaItemCatalogPanel panel =
                hud.GetComponentInChildren<IxdeZaItemCatalogPanel>();
            RequireCatalog(
                panel != null && panel.CreativeActionsEnabled,
                "Catalog grant controls are unavailable.");
            // An empty search with the All filter makes TotalCount the full unfiltered item count
            // that the paging loop must reproduce.
            panel.Search(string.Empty);
            panel.SetFilter(IxdeZaItemCatalogFilter.All);
            List<CatalogProbeRow> rows = new List<CatalogProbeRow>();
            int total = panel.CurrentPage.TotalCount;
            // Ceiling division by the page size of 18. For example, a total of 40 gives (40 + 17)
            // / 18 = 3 pages of 18, 18 and 4 items. A total of 0 gives no pages and an empty row
            // list.
            int pages = (total + 18 - 1) / 18;
            for (int page = 0; page < pages; ++page)
            {
                // Asserting the page index on every pass proves that each ChangePage(1) advanced
                // exactly one page and that paging did not change the match count.
                RequireCatalog(
                    panel.CurrentPage.PageIndex == page &&
                        panel.CurrentPage.MatchingCount == total,
                    "Unfiltered paging changed count/index.");
                // The icon array is read again on every page, and icon slots are indexed by the
                // row's position on the page. iconPresent is recorded but not asserted here.
                RawImage[] icons = GetPrivateField<RawImage[]>(panel, "_icons");
                for (int row = 0; row < panel.CurrentPage.Items.Count; ++row)
                {
                    IxdeZaItemCatalogItemView view = panel.CurrentPage.Items[row];
                    rows.Add(
                        new CatalogProbeRow
                        {
                            key = view.ItemKey.Value,
                            name = view.DisplayText,
                            maximumStack = view.MaximumStack,
                            placeable = view.IsPlaceable,
                            iconPresent = icons[row] != null &&
                                icons[row].texture != null
                        });
                }
                panel.ChangePage(1);
                yield return null;
            }
            RequireCatalog(rows.Count == total, "Paged UI does not equal every frozen registry item.");
            RequireCatalogMatchesVisibleRegistry(
                root,
                rows,
                "Paged UI does not equal every frozen registry item.");
            // The item count under each placeability filter must equal the number of rows with the
            // matching flag, so the two filters split the full list. The filter is left on
            // NonBlocks afterwards, which SelectCatalogKey resets.
            foreach (IxdeZaItemCatalogFilter filter in new[]
            {
                IxdeZaItemCatalogFilter.PlaceableBlocks,
                IxdeZaItemCatalogFilter.NonBlocks
            })
            {
                panel.SetFilter(filter);
                RequireCatalog(
                    panel.CurrentPage.MatchingCount ==
                        rows.Count(row => row.placeable ==
                            (filter == IxdeZaItemCatalogFilter.PlaceableBlocks)),
                    "Placeability filter count differs.");
            }

            // Prepare must run on a fresh world. It stores identity values and the row list as the
            // baseline for later phases, and empties any starting inventory so the traversal below
            // begins with an empty bag.
            if (phase == "prepare")
            {
                RequireCatalog(!root.HasRestoredSave, "Prepare must use a new world.");
                report.actorId = root.ActorEntityId.Value;
                report.packId = root.ActivePackId.Value;
                report.packSetHash = root.ActivePackSetHash.ToString();
                report.fixture = true;
                report.catalogItems = rows;
                if (root.Inventory.Slots.Any(stack => !stack.IsEmpty))
                {
                    RequireCatalog(
                        root.ClearCreativeInventory() ==
                            IxdeZaPlayerUiSubmissionStatus.Accepted,
                        "Initial inventory clear failed.");
                }
            }
            else
            {
                // Later phases compare rows in order by key, maximum stack and placeability only;
                // names and icons may differ. Zip would stop at the shorter list, so the count
                // check comes first.
                RequireCatalog(
                    report.catalogItems.Count == rows.Count &&
                        report.catalogItems.Zip(
                            rows,
                            (old, current) => old.key == current.key &&
                                old.maximumStack == current.maximumStack &&
                                old.placeable == current.placeable).All(equal => equal),
                    "Catalog changed across restart.");
                // The restored save must match exactly what the previous phase recorded after its
                // final save below. restore-recovered also passes through this check before its
                // own branch.
                RequireCatalog(
                    root.HasRestoredSave &&
                        root.SaveGeneration == report.generation &&
                        root.Inventory.Revision == report.inventoryRevision &&
                        root.Inventory.SelectedHotbarSlot == report.selectedHotbarSlot &&
                        CreativeInventoryIdentity(root) == report.creativeInventory,
                    "Cold inventory/generation mismatch.");
                report.catalogRestoreChecks++;
            }

            // prepare grants one of each item and restore-placed grants a full stack of each.
            // restore-placed demands an empty bag, while prepare and restore-placed both end with
            // a full one, so a clearing phase such as restore-empty has to run between them.
            if (phase == "prepare" || phase == "restore-placed")
            {
                RequireCatalog(
                    !root.Inventory.Slots.Any(stack => !stack.IsEmpty),
                    "Item traversal needs an empty bag.");
                foreach (CatalogProbeRow row in rows)
                {
                    SelectCatalogKey(panel, row.key);
                    // checked makes a maximum stack above 65535 throw OverflowException instead of
                    // wrapping.
                    ushort expected = phase == "prepare"
                        ? (ushort)1
                        : checked((ushort)row.maximumStack);
                    uint beforeRevision = root.Inventory.Revision;
                    ulong beforeGeneration = root.SaveGeneration;
                    if (phase == "prepare")
                    {
                        panel.GrantSelectedOne();
                    }
                    else
                    {
                        panel.GrantSelectedStack();
                    }
                    ContentKey itemKey = ContentKey.Parse(row.key);
                    // A grant counts only if the quantity is exact and both the inventory revision
                    // and the save generation rose, which shows the grant was published and saved.
                    RequireCatalog(
                        Quantity(root, itemKey) == expected &&
                            root.Inventory.Revision > beforeRevision &&
                            root.SaveGeneration > beforeGeneration,
                        "UI grant did not durably publish: " + row.key + " " +
                            root.StatusMessage);
                    int slot = FindInventorySlot(root, itemKey);
                    // Removing the granted quantity must empty the bag again, so the next item
                    // starts from a clean state and its quantity check is not affected by earlier
                    // grants.
                    RequireCatalog(
                        root.RemoveCreativeItems(slot, expected) ==
                            IxdeZaPlayerUiSubmissionStatus.Accepted &&
                            !root.Inventory.Slots.Any(stack => !stack.IsEmpty),
                        "Removal failed: " + row.key + " " + root.StatusMessage);
                    if (phase == "prepare")
                    {
                        ++report.catalogSingleChecks;
                    }
                    else
                    {
                        ++report.catalogStackChecks;
                    }
                    // Yields once per item so the traversal is spread across frames.
                    yield return null;
                }
                // Leaves the bag full of full stacks for the next restart.
                FillCatalogCapacity(root, panel, rows);
            }
            else if (phase == "restore-empty")
            {
                // Snapshots identity, revision and generation so that the three rejected grants
                // below can be shown to change nothing.
                string beforeIdentity = CreativeInventoryIdentity(root);
                uint beforeRevision = root.Inventory.Revision;
                ulong beforeGeneration = root.SaveGeneration;
                ContentKey present =
                    root.Content.GetDeclaration(root.Inventory.GetSlot(0).Item).Key;
                RequireCatalog(
                    root.GrantCreativeItem(present, 1) ==
                        IxdeZaPlayerUiSubmissionStatus.Rejected,
                    "Full bag accepted a grant.");
                ++report.catalogCapacityRejects;
                foreach (ContentKey invalid in new[]
                {
                    present,
                    ContentKey.Parse("probe:inactive/catalog-item")
                })
                {
                    // The present item is tried with quantity 0 and the inactive key with quantity
                    // 1, so each rejection has one cause: a zero quantity or an unknown key.
                    ushort quantity = invalid == present ? (ushort)0 : (ushort)1;
                    RequireCatalog(
                        root.GrantCreativeItem(invalid, quantity) ==
                            IxdeZaPlayerUiSubmissionStatus.Rejected,
                        "Invalid quantity/key accepted.");
                    ++report.catalogInvalidRejects;
                }
                RequireCatalog(
                    root.Inventory.Revision == beforeRevision &&
                        root.SaveGeneration == beforeGeneration &&
                        CreativeInventoryIdentity(root) == beforeIdentity,
                    "Rejected grant changed durable stock/revision.");
                // Clearing takes two calls. The first only arms the confirmation and must leave
                // the inventory unchanged; the second must empty the bag. The branch then falls
                // through to the final save.
                panel.RequestClearInventory();
                RequireCatalog(
                    panel.ClearConfirmationArmed &&
                        CreativeInventoryIdentity(root) == beforeIdentity,
                    "First clear click mutated inventory.");
                panel.RequestClearInventory();
                RequireCatalog(
                    !root.Inventory.Slots.Any(stack => !stack.IsEmpty),
                    "Confirmed UI clear failed.");
            }
            else if (phase == "restore-recovered")
            {
                // The totals must show one single check and one stack check for every item, one
                // capacity rejection and two invalid rejections, which means each earlier phase
                // ran exactly once. Completion is set and the final save is skipped.
                RequireCatalog(
                    report.catalogSingleChecks == total &&
                        report.catalogStackChecks == total &&
                        report.catalogCapacityRejects == 1 &&
                        report.catalogInvalidRejects == 2,
                    "Not every item/action/rejection was checked.");
                report.complete = true;
                yield break;
            }
            else
            {
                throw new InvalidOperationException(
                    "Unsupported catalog phase: " + phase);
            }

            // The values recorded after this save are the ones the next phase's cold check
            // compares against.
            RequireCatalog(root.SaveNow(), "Final save failed: " + root.StatusMessage);
            report.generation = root.SaveGeneration;
            report.inventoryRevision = root.Inventory.Revision;
            report.selectedHotbarSlot = root.Inventory.SelectedHotbarSlot;
            report.creativeInventory = CreativeInventoryIdentity(root);
        }

        /// <summary>
        /// Requires that flight did not survive startup and that the spawn-aware controller has
        /// finished restoring the owner position and is enabled. Every phase appends a row, but
        /// only restored phases compare poses. Vector3.Equals is an exact component comparison,
        /// unlike Vector3 ==, and the "R" format prints round-trip values so the failure message
        /// shows any tiny difference.
        /// </summary>
        private static OwnerPoseProbeRow ObserveOwnerPoseStartup(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            string phase)
        {
            RequireCatalog(!root.Controller.isFlying, "Transient flight survived startup/reopen.");
            VoxelPlay4SpawnAwareFirstPersonController spawnAware =
                root.Controller as VoxelPlay4SpawnAwareFirstPersonController;
            RequireCatalog(
                spawnAware != null &&
                    !spawnAware.IsOwnerPositionRestorePending &&
                    root.Controller.enabled,
                "Owner pose startup did not release the admitted motor.");
            OwnerPoseProbeRow row = new OwnerPoseProbeRow
            {
                phase = phase,
                restored = phase != "prepare"
            };
            if (row.restored)
            {
                Vector3 saved = new Vector3(
                    report.savedOwnerX,
                    report.savedOwnerY,
                    report.savedOwnerZ);
                Vector3 published = spawnAware.LastPublishedOwnerPosition;
                // A restored comparison is only valid once at least one owner pose save has been
                // recorded in the report.
                RequireCatalog(
                    report.ownerPoseSaves > 0 && published.Equals(saved),
                    string.Concat(
                        "Cold owner pose differs before fixture relocation: expected=",
                        saved.ToString("R"),
                        " published=",
                        published.ToString("R")));
                row.publishedX = published.x;
                row.publishedY = published.y;
                row.publishedZ = published.z;
                ++report.ownerPoseRestoreChecks;
            }
            report.ownerPoseRows.Add(row);
            return row;
        }

        /// <summary>
        /// Saves first as a fence and requires that the save did not move the pose. It then
        /// prepares the fixture and moves right by an offset that grows with creativeRestoreChecks:
        /// 0.25 extra for "place", 0.5 for any other kind. For example, with 2 checks and kind
        /// "break" the offset is 1 + 0.5 = 1.5. beforeGeneration is read after the fence save, so
        /// the mutation that follows should add exactly one generation.
        /// </summary>
        private static DurableOwnerPoseMutationRow PrepareDurableOwnerPoseMutation(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            VoxelAddress address,
            string kind)
        {
            Vector3 fenced = root.Controller.transform.position;
            RequireCatalog(root.SaveNow(), "Pre-mutation inventory fence failed: " +
                root.StatusMessage);
            RequireCatalog(
                root.Controller.transform.position.Equals(fenced),
                "Pose moved during inventory fence.");
            PrepareMutationFixture(root, address, true);
            float offset = report.creativeRestoreChecks * 0.5f +
                (kind == "place" ? 0.25f : 0.5f);
            root.Controller.MoveTo(
                root.Controller.transform.position + Vector3.right * offset);
            Vector3 mutationPose = root.Controller.transform.position;
            RequireCatalog(
                !mutationPose.Equals(fenced),
                "Durable fixture did not move beyond its ordinary saved pose.");
            return new DurableOwnerPoseMutationRow
            {
                phase = report.phase,
                kind = kind,
                beforeGeneration = root.SaveGeneration,
                fencedX = fenced.x,
                fencedY = fenced.y,
                fencedZ = fenced.z,
                x = mutationPose.x,
                y = mutationPose.y,
                z = mutationPose.z
            };
        }

        private static void ObserveDurableOwnerPoseMutation(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            DurableOwnerPoseMutationRow row)
        {
            // Exactly one generation must follow beforeGeneration, and the controller must still
            // be at the moved pose, not the fenced one. Only rows that pass are added to the
            // report.
            RequireCatalog(
                root.SaveGeneration == row.beforeGeneration + 1UL &&
                    root.Controller.transform.position.Equals(
                        new Vector3(row.x, row.y, row.z)),
                "Durable voxel mutation did not capture exactly one generation " +
                "at its distinct pose.");
            row.afterGeneration = root.SaveGeneration;
            report.durableOwnerPoseMutations.Add(row);
        }

        private static int MotorHealthValue(IxdeZaOfflineCompositionRoot root)
        {
            ActiveWorldPackSet activePack =
                GetPrivateField<ActiveWorldPackSet>(
                    root,
                    "_activePack");
            AbilityActorRuntimeSnapshot actor;
            // The first TryGetResource call only proves that the health resource exists; its value
            // is discarded. The second call reads the value once a failure could no longer throw.
            RequireCatalog(
                GetPrivateField<AbilityAuthority>(root, "_abilityAuthority")
                    .TryGetActor(root.ActorEntityId, out actor) &&
                    actor.TryGetResource(activePack.CombatProfile.Health, out _),
                "Canonical health not available.");
            actor.TryGetResource(
                activePack.CombatProfile.Health,
                out int value);
            return value;
        }

        /// <summary>
        /// Builds a one-line state dump for flight failure messages. Slash pairs read as
        /// enabled/focused for input, captured/suppressed for UI and held/pressed-this-frame for
        /// the F key. keyboardCurrent shows whether the passed keyboard is the current device. The
        /// pending flag is read through reflection from a non-public property.
        /// </summary>
        private static string MotorFlightDiagnostic(
            IxdeZaOfflineCompositionRoot root,
            VoxelPlay4PlayerInput input,
            Keyboard keyboard)
        {
            IxdeZaGameplayHud hud = GetPrivateField<IxdeZaGameplayHud>(
                root,
                "_playerUi");
            object pendingPublication = typeof(IxdeZaOfflineCompositionRoot)
                .GetProperty(
                    "HasPendingCreativePublication",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(root);
            return "frame=" + Time.frameCount +
                " ready=" + root.IsReady +
                " root=" + root.enabled +
                " supports=" + root.SupportsCreativeFlight +
                " flying=" + root.Controller.isFlying +
                " controller=" + root.Controller.enabled +
                " input=" + input.enabled + "/" + input.focused +
                " ui=" + input.UiCaptured + "/" +
                hud.GameplayInputSuppressed +
                " pending=" + pendingPublication +
                " keyboardCurrent=" +
                ReferenceEquals(Keyboard.current, keyboard) +
                " F=" + keyboard.fKey.isPressed + "/" +
                keyboard.fKey.wasPressedThisFrame +
                " deviceEnabled=" + keyboard.enabled +
                " updateMode=" + InputSystem.settings.updateMode +
                " appFocus=" + Application.isFocused +
                " status=" + root.StatusMessage;
        }

        private static void VerifyNativePickMappings(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            FrozenVoxelShapePlacementCatalog shapeCatalog =
                GetPrivateField<FrozenVoxelShapePlacementCatalog>(
                    root,
                    "_shapePlacementCatalog");
            FrozenVoxelStateTransitionCatalog doorTransitions =
                GetPrivateField<FrozenVoxelStateTransitionCatalog>(
                    root,
                    "_doorTransitions");
            for (uint index = 1; index <= root.Content.Count; ++index)
            {
                ContentHandle representative = new ContentHandle(index);
                VoxelShapeDropDefinition drop;
                if (shapeCatalog.TryGetDrop(representative, out drop))
                {
                    ContentKey pickKey;
                    // A handle with a shape drop must pick to a key that resolves to the same
                    // handle as the drop's item.
                    RequireCatalog(
                        root.TryResolveCreativePickItem(representative, out pickKey) &&
                            root.Content.Resolve(pickKey) == drop.Item,
                        "Shape pick did not resolve the canonical item: " +
                        root.Content.GetDeclaration(representative).Key.Value);
                    ++report.pickVariantChecks;
                }
                ContentHandle doorItem;
                // A door state and the state it turns into by Open must both pick to
                // the same item.
                if (doorTransitions.TryResolve(
                    representative,
                    VoxelInteractionAction.Open,
                    out doorItem))
                {
                    ContentKey fromDoor;
                    ContentKey fromItem;
                    RequireCatalog(
                        root.TryResolveCreativePickItem(representative, out fromDoor) &&
                            root.TryResolveCreativePickItem(doorItem, out fromItem) &&
                            fromDoor == fromItem,
                        "Door pick mapping differs.");
                    ++report.pickDoorChecks;
                }
            }
            // Coverage needs more than 40 shape variants and at least one door. The counters live
            // on the report, so earlier counts add to these.
            RequireCatalog(
                report.pickVariantChecks > 40 && report.pickDoorChecks > 0,
                "Native pick catalog coverage incomplete.");
        }

        /// <summary>
        /// Takes a snapshot of streaming state at the actor for checkpoint reports. Columns are
        /// 16-unit cells found with FloorToInt, so negative coordinates round down: x = -1 gives
        /// column -1 and x = 33 gives column 2.
        /// </summary>
        private static NaturalStreamingCheckpoint ObserveStreamingCheckpoint(
            IxdeZaOfflineCompositionRoot root)
        {
            VoxelPlayEnvironment environment = root.Environment;
            Vector3 actor = root.Controller.transform.position;
            Vector3 camera = environment.cameraMain.transform.position;
            int columnX = Mathf.FloorToInt(actor.x / 16f);
            int columnZ = Mathf.FloorToInt(actor.z / 16f);
            float terrainHeight = environment.GetTerrainHeight(
                actor.x,
                actor.z,
                false);
            // The center of the 16-unit cell holding the terrain surface. For terrain height 70
            // and column 2, this gives y = floor(70 / 16) * 16 + 8 = 72 and x = 2 * 16 + 8 = 40.
            Vector3 terrainCenter = new Vector3(
                columnX * 16 + 8,
                Mathf.Floor(terrainHeight / 16f) * 16f + 8f,
                columnZ * 16 + 8);
            environment.GetVoxelIndex(actor, out VoxelChunk bodyChunk, out _, false);
            float forcedProgress = 0f;
            bool forcedReady = environment.IsForcedChunksReady(
                ref forcedProgress);
            return new NaturalStreamingCheckpoint
            {
                position = actor,
                cameraPosition = camera,
                terrainHeight = terrainHeight,
                forcedReady = forcedReady,
                forcedProgress = forcedProgress,
                visibleDistance = environment.visibleChunksDistance,
                verticalDistance = environment.visibleChunksVerticalDistance,
                forceDistance = environment.forceChunkDistance,
                onlyRenderInFrustum = environment.onlyRenderInFrustum,
                terrainInFrustum = GeometryUtility.TestPlanesAABB(
                    GeometryUtility.CalculateFrustumPlanes(environment.cameraMain),
                    new Bounds(terrainCenter, Vector3.one * 16f)),
                terrainInForcedVerticalRange =
                    Mathf.Abs(Mathf.FloorToInt(camera.y / 16f) -
                        Mathf.FloorToInt(terrainHeight / 16f)) <=
                    environment.forceChunkDistance,
                terrainColumnReady = environment.GetChunks(
                    ChunkModifiedFilter.Any).Any(chunk =>
                    chunk != null && chunk.isPopulated &&
                    Mathf.FloorToInt((float)chunk.position.x / 16f) == columnX &&
                    Mathf.FloorToInt((float)chunk.position.z / 16f) == columnZ),
                bodyChunkExists = bodyChunk != null,
                bodyChunkPopulated = bodyChunk != null && bodyChunk.isPopulated
            };
        }
    }
}
