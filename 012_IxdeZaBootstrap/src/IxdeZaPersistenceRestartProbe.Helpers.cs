using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The probe's own plumbing: command-line options, the report file, menu lookups, inventory
    /// reads and the saved fixture addresses.
    /// </summary>
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>
        /// The value after the first argument that starts with the prefix; empty when there is
        /// none, so an empty value counts as an absent option.
        /// </summary>
        private static string GetArgument(string prefix)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int index = 0; index < arguments.Length; index++)
            {
                if (arguments[index].StartsWith(prefix, StringComparison.Ordinal))
                {
                    return arguments[index].Substring(prefix.Length);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The report of the previous phase, or a fresh one when no report file exists yet (the
        /// prepare phase).
        /// </summary>
        private static ProbeReport LoadReport(string reportPath)
        {
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
            {
                return new ProbeReport();
            }
            return JsonUtility.FromJson<ProbeReport>(File.ReadAllText(reportPath)) ?? new ProbeReport();
        }

        /// <summary>
        /// Ends the run: writes the report with its verdict to the absolute report path and quits
        /// with exit code 0 only when the phase passed and the report was written.
        /// </summary>
        private static void Complete(string reportPath, ProbeReport report, bool success, string failure)
        {
            report.success = success;
            report.failure = failure ?? string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(reportPath) || !Path.IsPathRooted(reportPath))
                {
                    throw new InvalidOperationException("Persistence probe report path must be absolute.");
                }
                string directory = Path.GetDirectoryName(reportPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception)
            {
                success = false;
                Debug.LogError(exception);
            }
            Debug.Log("IXDEZA_PERSISTENCE_RESULT phase=" + report.phase + " success=" + success +
                (string.IsNullOrEmpty(report.failure) ? string.Empty : " failure=" + report.failure));
            IxdeZaApplicationExit.Request(success ? 0 : 1);
        }

        /// <summary>One line saying where startup stands, for the log and for a failed report.</summary>
        private static string DescribeStartupWait(IxdeZaOfflineCompositionRoot root)
        {
            if (root == null)
            {
                return "Composition root was not found.";
            }
            return "ready=" + root.IsReady +
                " enabled=" + root.enabled +
                " shell=" + (root.InteractiveLaunchShell != null) +
                " restored=" + root.HasRestoredSave +
                " generation=" + root.SaveGeneration +
                " status=" + root.StatusMessage;
        }

        private static Button FindRequiredButton(Transform parent, string name)
        {
            return FindRequiredComponent<Button>(parent, name);
        }

        /// <summary>The named component under the parent, inactive objects included; throws when absent.</summary>
        private static T FindRequiredComponent<T>(Transform parent, string name) where T : Component
        {
            T found = parent.GetComponentsInChildren<T>(true)
                .FirstOrDefault(component => component.name == name);
            if (found == null)
            {
                throw new InvalidOperationException("Menu control is missing: " + name + ".");
            }
            return found;
        }

        /// <summary>The slot of the one world the prepare phase created in the isolated catalog.</summary>
        private static string ResolvePreparedWorldSlot(string catalogPath)
        {
            var entries = new IxdeZaOfflineWorldCatalog(catalogPath).ReadEntries();
            if (entries.Count != 1)
            {
                throw new InvalidOperationException("Prepare phase expected exactly one world in the isolated catalog.");
            }
            return entries[0].WorldSlot;
        }

        /// <summary>The stable world ID that the catalog's save of the slot names.</summary>
        private static string ReadWorldId(string catalogPath, string worldSlot)
        {
            return new IxdeZaOfflineWorldCatalog(catalogPath).ResolveLoad(worldSlot).WorldId.ToString();
        }

        /// <summary>The position of the slot's entry in the catalog's listing, as the menu numbers its buttons.</summary>
        private static int ResolveCatalogEntryIndex(string catalogPath, string worldSlot)
        {
            var entries = new IxdeZaOfflineWorldCatalog(catalogPath).ReadEntries();
            for (int index = 0; index < entries.Count; index++)
            {
                if (string.Equals(entries[index].WorldSlot, worldSlot, StringComparison.Ordinal))
                {
                    return index;
                }
            }
            throw new InvalidOperationException("The prepared world is missing from the isolated catalog: " + worldSlot + ".");
        }

        private static void VerifyGameplayHud()
        {
            IxdeZaGameplayHud hud = FindAnyObjectByType<IxdeZaGameplayHud>();
            if (hud == null || !hud.isActiveAndEnabled)
            {
                throw new InvalidOperationException("The gameplay HUD is not shown after the menu launch.");
            }
        }

        /// <summary>How many of the item the player's inventory holds, over all slots.</summary>
        private static int Quantity(IxdeZaOfflineCompositionRoot root, ContentKey item)
        {
            if (!root.Content.TryResolve(item, out ContentHandle handle))
            {
                return 0;
            }
            return root.Inventory.Slots.Where(stack => !stack.IsEmpty && stack.Item == handle).Sum(stack => stack.Quantity);
        }

        /// <summary>The first slot that holds the item, or -1.</summary>
        private static int FindInventorySlot(IxdeZaOfflineCompositionRoot root, ContentKey item)
        {
            if (!root.Content.TryResolve(item, out ContentHandle handle))
            {
                return -1;
            }
            for (int index = 0; index < root.Inventory.SlotCount; index++)
            {
                ItemStack stack = root.Inventory.GetSlot(index);
                if (!stack.IsEmpty && stack.Item == handle)
                {
                    return index;
                }
            }
            return -1;
        }

        private static int FindEmptyHotbarSlot(IxdeZaOfflineCompositionRoot root)
        {
            for (int index = 0; index < root.Inventory.HotbarSlotCount; index++)
            {
                if (root.Inventory.GetSlot(index).IsEmpty)
                {
                    return index;
                }
            }
            throw new InvalidOperationException("No empty hotbar slot is left for the bag transfer.");
        }

        /// <summary>
        /// Drags the whole stack from one slot to another through the HUD's inventory panel, as a
        /// player would, and checks that it arrived whole.
        /// </summary>
        private static void MoveProductThroughInventoryUi(IxdeZaOfflineCompositionRoot root, int source, int destination)
        {
            IxdeZaGameplayHud hud = FindAnyObjectByType<IxdeZaGameplayHud>();
            if (hud == null)
            {
                throw new InvalidOperationException("HUD is absent for the bag transfer.");
            }
            bool opened = hud.ActivePanel != IxdeZaGameplayPanel.Inventory;
            if (opened)
            {
                hud.TogglePanel(IxdeZaGameplayPanel.Inventory);
            }
            try
            {
                IxdeZaInventoryPanel panel = hud.GetComponentInChildren<IxdeZaInventoryPanel>(true);
                if (panel == null)
                {
                    throw new InvalidOperationException("Inventory panel is absent for the bag transfer.");
                }
                ItemStack moving = root.Inventory.GetSlot(source);
                panel.BeginTransfer(source);
                panel.CompleteTransfer(destination);
                ItemStack arrived = root.Inventory.GetSlot(destination);
                if (moving.IsEmpty || arrived.Item != moving.Item || arrived.Quantity != moving.Quantity ||
                    !root.Inventory.GetSlot(source).IsEmpty)
                {
                    throw new InvalidOperationException("The inventory UI did not move the stack: " + panel.TransferFeedback);
                }
            }
            finally
            {
                if (opened && hud.ActivePanel == IxdeZaGameplayPanel.Inventory)
                {
                    hud.TogglePanel(IxdeZaGameplayPanel.Inventory);
                }
            }
        }

        /// <summary>The centre of the address's 16-voxel chunk.</summary>
        private static Vector3d ChunkCenter(VoxelAddress address)
        {
            return new Vector3d(address.Chunk.X * 16 + 8, address.Chunk.Y * 16 + 8, address.Chunk.Z * 16 + 8);
        }

        /// <summary>The address's chunk if it is loaded, else null; nothing is created.</summary>
        private static VoxelChunk GetChunk(VoxelPlayEnvironment environment, VoxelAddress address)
        {
            return environment.GetChunk(ChunkCenter(address), false);
        }

        /// <summary>The address's chunk, created and generated when it is not loaded yet.</summary>
        private static VoxelChunk GetOrLoadChunk(VoxelPlayEnvironment environment, VoxelAddress address)
        {
            VoxelChunk chunk = environment.GetChunk(ChunkCenter(address), true);
            if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
                address.LocalIndex < 0 || address.LocalIndex >= chunk.voxels.Length)
            {
                throw new InvalidOperationException("Persistence fixture chunk could not be loaded at " + address + ".");
            }
            return chunk;
        }

        /// <summary>
        /// Stands the actor one unit up and two along +x from the target (within reach, outside
        /// the cell) when asked, and pushes the move into physics before the mutation runs.
        /// </summary>
        private static void PrepareMutationFixture(IxdeZaOfflineCompositionRoot root, VoxelAddress address, bool standBeside)
        {
            if (root.Controller == null)
            {
                throw new InvalidOperationException("Persistence fixture requires an actor controller.");
            }
            if (!standBeside)
            {
                return;
            }
            VoxelChunk chunk = GetOrLoadChunk(root.Environment, address);
            root.Controller.MoveTo((Vector3)root.Environment.GetVoxelPosition(chunk, address.LocalIndex) +
                Vector3.up + Vector3.right * 2f);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Mines the voxel with paced hits (at most 30, 0.45 s apart) until it is gone, then picks
        /// up its drop when it left one.
        /// </summary>
        private static IEnumerator BreakAndPickup(IxdeZaOfflineCompositionRoot root, VoxelAddress address)
        {
            EntityId drop = EntityId.Invalid;
            for (int hits = 0; hits < 30 && GetOrLoadChunk(root.Environment, address).voxels[address.LocalIndex].hasContent; hits++)
            {
                yield return new WaitForSecondsRealtime(0.45f);
                PrepareMutationFixture(root, address, true);
                if (!root.TryBreak(GetOrLoadChunk(root.Environment, address), address.LocalIndex, out drop))
                {
                    throw new InvalidOperationException(root.StatusMessage);
                }
            }
            if (GetOrLoadChunk(root.Environment, address).voxels[address.LocalIndex].hasContent)
            {
                throw new InvalidOperationException("The fixture voxel did not break within 30 paced hits.");
            }
            if (drop.IsValid && !root.TryPickup(drop))
            {
                throw new InvalidOperationException(root.StatusMessage);
            }
        }

        /// <summary>The built-in voxel whose item twin is the item; throws when none or several are.</summary>
        private static VoxelDefinition FindBuiltInVoxelByItem(ContentKey item)
        {
            return IxdeZaProbeNaturalResourceSearch.BuiltInVoxelOf(item);
        }

        private static VoxelAddress GetAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.chunkX, report.chunkY, report.chunkZ), report.localIndex);
        }

        private static VoxelAddress GetSecondGoldAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.secondGoldChunkX, report.secondGoldChunkY, report.secondGoldChunkZ), report.secondGoldLocalIndex);
        }

        private static VoxelAddress GetCoalAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.coalChunkX, report.coalChunkY, report.coalChunkZ), report.coalLocalIndex);
        }

        private static VoxelAddress GetFirstWoodAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.firstWoodChunkX, report.firstWoodChunkY, report.firstWoodChunkZ), report.firstWoodLocalIndex);
        }

        private static VoxelAddress GetSecondWoodAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.secondWoodChunkX, report.secondWoodChunkY, report.secondWoodChunkZ), report.secondWoodLocalIndex);
        }

        private static VoxelAddress GetStoneAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.stoneChunkX, report.stoneChunkY, report.stoneChunkZ), report.stoneLocalIndex);
        }

        private static VoxelAddress GetGemsAddress(ProbeReport report)
        {
            return new VoxelAddress(new ChunkCoord(report.gemsChunkX, report.gemsChunkY, report.gemsChunkZ), report.gemsLocalIndex);
        }

        private static void SetGeneratedStructureAddress(ProbeReport report, VoxelAddress address)
        {
            report.generatedStructureChunkX = address.Chunk.X;
            report.generatedStructureChunkY = address.Chunk.Y;
            report.generatedStructureChunkZ = address.Chunk.Z;
            report.generatedStructureLocalIndex = address.LocalIndex;
        }

        /// <summary>Records the current revisions of the Basic harvest cells for the next restart.</summary>
        private static void UpdateBasicChunkRevisions(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            report.firstWoodChunkRevision = root.GetChunkRevision(GetFirstWoodAddress(report));
            report.secondWoodChunkRevision = root.GetChunkRevision(GetSecondWoodAddress(report));
            report.stoneChunkRevision = root.GetChunkRevision(GetStoneAddress(report));
            report.gemsChunkRevision = root.GetChunkRevision(GetGemsAddress(report));
        }

        /// <summary>
        /// After the first restart: the harvested wood, stone and gem cells are empty, the three
        /// recovered wood items are held, and the pickaxe and gems survived.
        /// </summary>
        private static void VerifyBasicHarvestedState(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            VoxelAddress firstWood,
            VoxelAddress secondWood,
            VoxelAddress stone,
            VoxelAddress gems)
        {
            foreach (VoxelAddress harvested in new[] { firstWood, secondWood, stone, gems })
            {
                if (GetOrLoadChunk(root.Environment, harvested).voxels[harvested.LocalIndex].hasContent)
                {
                    throw new InvalidOperationException("A harvested Basic resource voxel was not restored as empty: " + harvested + ".");
                }
            }
            if (Quantity(root, ContentKey.Parse(report.woodItemContentKey)) != 3)
            {
                throw new InvalidOperationException("The harvested Basic wood items did not survive the cold restart.");
            }
            VerifyPersistedPickaxeAndGems(root, report);
        }

        /// <summary>
        /// The crafted pickaxe is held once and stays the saved hotbar selection, and the mined
        /// gems are still held.
        /// </summary>
        private static void VerifyPersistedPickaxeAndGems(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            int pickaxeSlot = FindInventorySlot(root, BuiltInCraftingContent.PickaxeItemKey);
            if (Quantity(root, BuiltInCraftingContent.PickaxeItemKey) != 1 ||
                root.Inventory.SelectedHotbarSlot != report.selectedHotbarSlot ||
                pickaxeSlot != root.Inventory.SelectedHotbarSlot)
            {
                throw new InvalidOperationException("The crafted Basic Pickaxe or its hotbar selection did not survive the cold restart.");
            }
            if (string.IsNullOrEmpty(report.gemsItemContentKey) ||
                Quantity(root, ContentKey.Parse(report.gemsItemContentKey)) <= 0)
            {
                throw new InvalidOperationException("The mined gems did not survive the cold restart.");
            }
        }

        /// <summary>
        /// The Moonfall guild foundation cell broken at prepare is still empty, at the revision
        /// that break left.
        /// </summary>
        private static void VerifyIsekaiGeneratedStructureEdit(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            if (!report.generatedStructureEdited)
            {
                throw new InvalidOperationException("The prepared Isekai generated-structure edit is missing from the report.");
            }
            VoxelAddress address = new VoxelAddress(
                new ChunkCoord(report.generatedStructureChunkX, report.generatedStructureChunkY, report.generatedStructureChunkZ),
                report.generatedStructureLocalIndex);
            if (GetOrLoadChunk(root.Environment, address).voxels[address.LocalIndex].hasContent ||
                root.GetChunkRevision(address) != report.generatedStructureChunkRevision)
            {
                throw new InvalidOperationException("The generated Moonfall guild edit did not survive the cold restart.");
            }
            report.generatedStructureEditRestoreChecks++;
        }

        /// <summary>The world's one Isekai landmark generator; throws when the world has none.</summary>
        private static IsekaiLandmarkGenerator GetIsekaiLandmark(IxdeZaOfflineCompositionRoot root)
        {
            WorldDefinition world = root.Environment != null ? root.Environment.world : null;
            IsekaiLandmarkGenerator landmark = world != null && world.detailGenerators != null
                ? world.detailGenerators.OfType<IsekaiLandmarkGenerator>().FirstOrDefault()
                : null;
            if (landmark == null)
            {
                throw new InvalidOperationException("The Isekai landmark generator is absent from the active world.");
            }
            return landmark;
        }

        /// <summary>
        /// The first Shrine Stone cell of the Moonfall guild foundation: the columns within four
        /// cells of the guild entrance, row by row, each scanned down from eight above the terrain
        /// surface to eight below it.
        /// </summary>
        private static VoxelAddress ResolveIsekaiGeneratedStructureEditAddress(IxdeZaOfflineCompositionRoot root)
        {
            IsekaiLandmarkGenerator landmark = GetIsekaiLandmark(root);
            if (landmark.shrineStone == null)
            {
                throw new InvalidOperationException("The Isekai landmark has no Shrine Stone voxel.");
            }
            Vector3 entrance = landmark.GuildEntrancePosition;
            int entranceX = Mathf.FloorToInt(entrance.x);
            int entranceZ = Mathf.FloorToInt(entrance.z);
            for (int z = entranceZ - 4; z <= entranceZ + 4; z++)
            {
                for (int x = entranceX - 4; x <= entranceX + 4; x++)
                {
                    int surface = Mathf.FloorToInt(root.Environment.GetTerrainHeight(x + 0.5, z + 0.5, false));
                    for (int y = surface + 8; y >= surface - 8; y--)
                    {
                        if (root.Environment.GetVoxelIndex(new Vector3d(x + 0.5, y + 0.5, z + 0.5), out VoxelChunk chunk, out int index, true) &&
                            chunk.voxels[index].hasContent &&
                            chunk.voxels[index].typeIndex == landmark.shrineStone.index &&
                            root.TryGetAddress(chunk, index, out VoxelAddress address))
                        {
                            return address;
                        }
                    }
                }
            }
            throw new InvalidOperationException("The Moonfall guild foundation has no Shrine Stone cell near its entrance.");
        }

        /// <summary>Voxel writes still queued for chunks that are not ready, as the voxel engine counts them.</summary>
        private static int GetPendingDeferredVoxelWriteCount(VoxelPlayEnvironment environment)
        {
            PropertyInfo property = typeof(VoxelPlayEnvironment).GetProperty(
                "DeferredVoxelWritePendingCount",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (property == null)
            {
                throw new MissingMemberException(typeof(VoxelPlayEnvironment).FullName, "DeferredVoxelWritePendingCount");
            }
            return (int)property.GetValue(environment);
        }
    }
}
