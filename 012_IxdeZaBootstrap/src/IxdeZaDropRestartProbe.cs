/*
 * A multi-launch test fixture drives the offline runtime from command-line arguments and checks
 * that a one-item drop survives save and reload and is picked up exactly once. With the retirement
 * flag set, it instead checks a surface attachment whose support is cleared, turning it into that
 * drop. Install adds a persistent host only when a phase argument is given. Start runs the Execute
 * coroutine, turns any exception into the report's failure text, writes the report as JSON and
 * requests exit code 0 or 1. Each later phase reads the previous launch's report, checks that
 * report's phase and save generation, then saves and records the new generation for the next
 * launch.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaDropRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Returns the text after the prefix in the first argument that starts with it, compared
        /// ordinally, or null when no argument matches; for example "--ixdeza-drop-phase=pickup"
        /// yields "pickup".
        /// </summary>
        static string Argument(string prefix) => Environment.GetCommandLineArgs().FirstOrDefault(s => s.StartsWith(prefix, StringComparison.Ordinal))?.Substring(prefix.Length);
        /// <summary>
        /// Reads a non-public instance field by name through reflection; a name with no matching
        /// field makes the call throw instead of returning a default.
        /// </summary>
        static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(target);
        /// <summary>
        /// Runs after the first scene loads; without a phase argument the runtime starts untouched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Install()
        {
            if (Argument("--ixdeza-drop-phase=") == null)
                return;
            GameObject host = new GameObject("Drop restart fixture");
            // The host survives scene loads so the Start coroutine is not cut off.
            DontDestroyOnLoad(host);
            host.AddComponent<IxdeZaDropRestartProbe>();
        }

        /// <summary>
        /// Serialized with JsonUtility, so only these public fields travel between launches. The
        /// entity, attachment, inventoryBefore and generation values are what the next phase checks
        /// against.
        /// </summary>
        [Serializable] public sealed class Report { public bool success; public string phase, failure, pack; public ulong entity, generation; public int inventoryBefore, inventoryAfter, drops; public bool projection, retirement; public ulong attachment; }
        static IEnumerator<object> Execute(Report report, string priorPath)
        {
            // An absolute persistence base and a launch without network options are required
            // before any save is touched.
            if (!Path.IsPathRooted(Argument("--ixdeza-persistence-base=")) || IxdeZaNetworkLaunchOptions.IsRequested)
                throw new InvalidOperationException("Isolated absolute save path and offline launch required.");
            // The "retire" phase is accepted only when the retirement flag is set.
            if (report.phase != "prepare" && report.phase != "pickup" && report.phase != "verify" && !(report.retirement && report.phase == "retire"))
                throw new InvalidOperationException("Unknown probe phase.");
            // Waits up to 240 real-time seconds for a ready root with a controller and no
            // generation work in progress, polling once per frame.
            float deadline = Time.realtimeSinceStartup + 240f;
            IxdeZaOfflineCompositionRoot root = null;
            var generationProperty = typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            while (Time.realtimeSinceStartup < deadline)
            {
                root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (root != null && root.IsReady && root.Controller != null && !(bool)generationProperty.Invoke(root, null))
                    break;
                yield return null;
            }
            // A root that became ready exactly as the deadline passed still counts as a timeout.
            if (root == null || !root.IsReady || Time.realtimeSinceStartup >= deadline)
                throw new InvalidOperationException("Runtime timeout.");
            root.Controller.enabled = false;
            report.pack = root.ActivePackId.ToString();
            var drops = Field<Core.Entities.DroppedItemStore>(root, "_drops");
            // The fixture item is the first built-in surface attachment; itemCount sums that
            // item's quantity over all inventory slots.
            var item = root.Content.Resolve(Packs.BuiltIn.BuiltInSurfaceAttachmentCatalog.Items[0]);
            Func<int> itemCount = () => root.Inventory.Slots.Where(s => s.Item == item).Sum(s => s.Quantity);
            if (report.phase == "prepare")
            {
                // Prepare must start from a fresh world: no drops and no restored save.
                if (drops.Count != 0 || root.HasRestoredSave)
                    throw new InvalidOperationException("Prepare requires a new empty fixture.");
                // One allocated id serves as the drop's id, or as the attachment's id when
                // retirement is on.
                var id = Field<Core.Entities.IEntityIdAllocator>(root, "_entityIds").Allocate();
                report.entity = id.Value;
                report.inventoryBefore = itemCount();
                if (report.retirement)
                {
                    report.attachment = id.Value;
                    var placements = Field<Core.Simulation.SurfaceAttachmentAuthority>(root, "_surfaceAttachmentAuthority");
                    var holder = Field<Core.Kernel.EntityId>(root, "_actor");
                    var inventories = Field<Core.Entities.InventoryStore>(root, "_inventories");
                    Field<Core.Entities.FrozenItemCatalog>(root, "_itemCatalog").TryGet(item, out var entry);
                    inventories.TryGetSnapshot(holder, out var before);
                    // Grants one item and then debits it from the same slot, each call passing the
                    // revision returned by the previous one, so the inventory count ends
                    // unchanged. This matches the RemovedFromHolder debit recorded on the
                    // attachment below.
                    if (!inventories.TryAdd(holder, before.Revision, new Core.Entities.ItemStack(item, 1), entry.MaximumStack, out var granted, out _))
                        throw new InvalidOperationException("Fixture grant failed.");
                    int slot = Enumerable.Range(0, granted.SlotCount).First(i => granted.GetSlot(i).Item == item);
                    if (!inventories.TryRemoveFromSlot(holder, granted.Revision, slot, item, 1, out _, out _))
                        throw new InvalidOperationException("Fixture debit failed.");
                    // The stores were edited directly, so the root's private RefreshInventory is
                    // invoked.
                    typeof(IxdeZaOfflineCompositionRoot).GetMethod("RefreshInventory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(root, null);
                    // The captured checkpoint supplies the configuration hash and chunk edge. It
                    // is replaced by one attachment on the top face of the target voxel, plus a
                    // holder count of 1.
                    var checkpoint = placements.CaptureCheckpoint();
                    var target = new Core.Kernel.VoxelAddress(new Core.Kernel.ChunkCoord(-1, 32, -1), 0);
                    if (!Core.World.SurfaceAttachmentPlacement.TryGetTarget(new Core.World.VoxelGridLayout(checkpoint.ChunkEdge), target, Core.World.VoxelHitFace.Top, out var support))
                        throw new InvalidOperationException("Fixture target failed.");
                    placements.RestoreCheckpoint(new Core.Simulation.SurfaceAttachmentCheckpoint(checkpoint.ConfigurationHash, checkpoint.ChunkEdge,
                        new[] { new Core.Simulation.SurfaceAttachmentObject(id, holder, Packs.BuiltIn.BuiltInSurfaceAttachmentCatalog.Items[0],
                            target, support, Core.World.VoxelHitFace.Top, Core.Simulation.SurfaceAttachmentDebit.RemovedFromHolder) },
                        new[] { new KeyValuePair<Core.Kernel.EntityId, ulong>(holder, 1) }), id.Value);
                }
                else
                    drops.Spawn(id, new Core.Entities.ItemStack(item, 1), new Core.Kernel.VoxelAddress(new Core.Kernel.ChunkCoord(-1, 32, -1), 0));
            }
            else
            {
                var prior = JsonUtility.FromJson<Report>(File.ReadAllText(priorPath));
                // The expected predecessor phase is: retire follows prepare, pickup follows retire
                // when retirement is on and prepare otherwise, and verify follows pickup. The
                // prior generation must equal the generation of the save just loaded.
                if (!prior.success || prior.pack != report.pack || prior.retirement != report.retirement || !root.HasRestoredSave || root.SaveGeneration != prior.generation ||
                    prior.phase != (report.phase == "retire" ? "prepare" : report.phase == "pickup" ? (report.retirement ? "retire" : "prepare") : "pickup"))
                    throw new InvalidOperationException("Prior phase or generation mismatch.");
                report.entity = prior.entity;
                report.inventoryBefore = prior.inventoryBefore;
                report.attachment = prior.attachment;
                if (report.phase == "retire")
                {
                    var placements = Field<Core.Simulation.SurfaceAttachmentAuthority>(root, "_surfaceAttachmentAuthority");
                    // Single throws unless exactly one attachment was restored.
                    var restored = placements.Capture().Single().Id;
                    if (restored.Value != report.attachment || drops.Count != 0)
                        throw new InvalidOperationException("Unloaded support did not retain attachment.");
                    // Fetches the chunk at this position without populating it, clears its
                    // micro-voxels and voxel 0, and marks it populated. The loop then waits up to
                    // 10 seconds for the authority to hold no attachments.
                    var restoredChunk = root.Environment.GetChunkUnpopulated(new Vector3(-8f, 520f, -8f));
                    restoredChunk.ClearMicroVoxels(0);
                    restoredChunk.voxels[0].Clear(0);
                    restoredChunk.isPopulated = true;
                    float retireDeadline = Time.realtimeSinceStartup + 10f;
                    while (placements.Capture().Count != 0 && Time.realtimeSinceStartup < retireDeadline)
                        yield return null;
                    if (placements.Capture().Count != 0 || drops.Count != 1)
                        throw new InvalidOperationException("Automatic support retirement failed.");
                    // The retirement drop must carry a fresh id; report.entity is switched to it
                    // so the pickup phase looks up the drop and not the attachment.
                    report.entity = drops.CaptureAll().Single().Entity.Value;
                    if (report.entity == report.attachment)
                        throw new InvalidOperationException("Retirement reused attachment identity.");
                }
                if (report.phase == "pickup")
                {
                    var dropped = new Core.Kernel.EntityId(report.entity);
                    // The restored drop must be exactly one unit of the fixture item, with the
                    // inventory still at its prepare-time count.
                    if (drops.Count != 1 || !drops.TryGet(dropped, out var drop) || drop.Stack.Item != item || drop.Stack.Quantity != 1 || itemCount() != report.inventoryBefore)
                        throw new InvalidOperationException("Restored drop/inventory mismatch.");
                    // Marking the chunk populated, then waiting up to 10 seconds for a GameObject
                    // named "IxdeZa Drop <id>", checks that the drop gets a scene projection.
                    root.Environment.GetChunkUnpopulated(new Vector3(-8f, 520f, -8f)).isPopulated = true;
                    float projectionDeadline = Time.realtimeSinceStartup + 10f;
                    while (GameObject.Find("IxdeZa Drop " + dropped.Value) == null && Time.realtimeSinceStartup < projectionDeadline)
                        yield return null;
                    report.projection = GameObject.Find("IxdeZa Drop " + dropped.Value) != null;
                    // The first pickup must succeed and a second with the same id must fail, so a
                    // repeated pickup grants nothing.
                    if (!report.projection || !root.TryPickup(dropped) || root.TryPickup(dropped))
                        throw new InvalidOperationException("Projection/pickup/replay failed.");
                }
                // After retire there is one drop and an unchanged count; after pickup or verify
                // there is no drop and the count is one higher. For example, inventoryBefore 0
                // requires 1 after pickup.
                if (drops.Count != (report.phase == "retire" ? 1 : 0) || itemCount() != report.inventoryBefore + (report.phase == "retire" ? 0 : 1))
                    throw new InvalidOperationException("Removal/refund was lost or duplicated.");
                if (report.retirement && Field<Core.Simulation.SurfaceAttachmentAuthority>(root, "_surfaceAttachmentAuthority").Capture().Count != 0)
                    throw new InvalidOperationException("Retired attachment returned after load.");
            }
            // The saved generation is recorded so the next launch can confirm it loaded this exact
            // save.
            if (!root.SaveNow())
                throw new InvalidOperationException(root.StatusMessage);
            report.generation = root.SaveGeneration;
            report.drops = drops.Count;
            report.inventoryAfter = itemCount();
            report.success = true;
        }

        IEnumerator Start()
        {
            // Keeps frames running while the window is unfocused, so the waits do not stall.
            Application.runInBackground = true;
            string reportPath = Argument("--ixdeza-drop-report=");
            string priorPath = Argument("--ixdeza-drop-prior=");
            var report = new Report { phase = Argument("--ixdeza-drop-phase=") };
            report.retirement = Argument("--ixdeza-drop-retirement=") == "true";
            // The iterator is advanced by hand because a yield cannot sit inside a try with a
            // catch. The first exception is stored as failure text and ends the loop.
            var execute = Execute(report, priorPath);
            while (true)
            {
                try { if (!execute.MoveNext()) break; }
                catch (Exception exception) { report.failure = exception.ToString(); break; }
                yield return execute.Current;
            }
            try
            {
                // A non-absolute path or a failed write clears success and is logged; the exit
                // code then reports failure.
                if (!Path.IsPathRooted(reportPath))
                    throw new InvalidOperationException("Absolute report required.");
                Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
                File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception) { report.success = false; Debug.LogError(exception); }
            // Exit code 0 needs both a completed run and no captured failure; every other case
            // exits with 1.
            IxdeZaApplicationExit.Request(report.success && report.failure == null ? 0 : 1);
            execute.Dispose();
        }
    }
}
