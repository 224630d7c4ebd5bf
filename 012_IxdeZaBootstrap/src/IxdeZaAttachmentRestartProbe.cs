/*
 * Runs a command-line-driven attachment check against the offline runtime, one phase per process
 * launch, and chains the launches through JSON reports. Install adds a persistent component only
 * when a phase argument is present. Its Start coroutine drives Execute by hand, so any exception
 * lands in the Report instead of ending the coroutine. Execute waits for the composition root to
 * be ready and reads several of its private fields by reflection. It then runs census, place,
 * stream, recover or verify, and every phase but census ends by calling SaveNow. Each later phase
 * loads the previous report, requires its generation, pack, item, face, attachment and sequence to
 * match, and Start writes the report and exits with code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaAttachmentRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Counts from one sweep of a box of cells around an origin, planning the same attachment
        /// twice per cell: once against the complete read view and once against a view that reports
        /// no occupancy. completeView and terrainOnly are indexed by casting the status to int, so
        /// each entry lines up with statuses only while the enum values run from 0 to its member
        /// count minus one.
        /// </summary>
        [Serializable]
        public sealed class SearchCensus
        {
            /// <summary>
            /// Raw origin coordinates; the bounds below come from their floored values, so an
            /// origin of (10.7, 64.2, -3.4) gives minX -2, maxX 22, minZ -16 and maxZ 8.
            /// </summary>
            public float originX;
            public float originY;
            public float originZ;
            public int minX;
            public int maxX;
            /// <summary>
            /// minY and maxY are the floored origin y plus the caller's offsets, both inclusive;
            /// offsets -3 and 1 around y 64.2 give 61 to 65.
            /// </summary>
            public int minY;
            public int maxY;
            public int minZ;
            public int maxZ;
            /// <summary>
            /// Counts every cell in the inclusive box, reachable or not; offsets -3 to 1 give 5 ×
            /// 25 × 25 = 3125 visits.
            /// </summary>
            public int visited;
            /// <summary>
            /// Counts cells whose voxel lookup failed, whose chunk was null or unpopulated, or that
            /// had no support address; these cells add to neither status array.
            /// </summary>
            public int unavailableSupports;
            public string scope = "One synchronous pass over already populated cells; terrain-only comparison does not authorize placement.";
            /// <summary>
            /// Status names in declaration order, written into the JSON beside the two count
            /// arrays.
            /// </summary>
            public string[] statuses = Enum.GetNames(typeof(AttachmentPlacementStatus));
            public int[] completeView = new int[Enum.GetValues(typeof(AttachmentPlacementStatus)).Length];
            public int[] terrainOnly = new int[Enum.GetValues(typeof(AttachmentPlacementStatus)).Length];
            /// <summary>
            /// Set by the first cell planned Ready against the complete view, in sweep order:
            /// lowest y first, then z, then x. Later Ready cells leave the coordinates unchanged.
            /// </summary>
            public bool hasReadySupport;
            public int firstReadyX;
            public int firstReadyY;
            public int firstReadyZ;
        }

        /// <summary>
        /// One phase's outcome, serialized with JsonUtility as this launch's output and read back
        /// as the prior input of the next launch; fields a phase never touches keep their defaults.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            /// <summary>
            /// Set only at the end of a phase that passed every check; Start resets it to false
            /// when the report cannot be written.
            /// </summary>
            public bool success;
            public bool projected;
            public string phase;
            public string pack;
            public string failure;
            public string itemContentKey;
            public string face;
            /// <summary>
            /// Funnel counters for the place search: cells with a resolvable populated support,
            /// cells that planned Ready, cells still Ready after moving the actor, and calls to
            /// Place.
            /// </summary>
            public int sampledSupports;
            public int plannedSupports;
            public int approachedSupports;
            public int placementAttempts;
            public float searchOriginX;
            public float searchOriginY;
            public float searchOriginZ;
            public string lastPlanStatus;
            public string lastPlacementStatus;
            public SearchCensus searchCensus;
            public SearchCensus expandedSearchCensus;
            /// <summary>
            /// Carried forward from the place phase and compared by every later phase: attachment
            /// id, save generation after the last save, and the actor's checkpoint sequence.
            /// </summary>
            public ulong attachment;
            public ulong generation;
            public ulong sequence;
            public int inventory;
            /// <summary>
            /// Support chunk coordinates and local voxel index of the placed attachment; stream and
            /// recover require the restored support address to equal them.
            /// </summary>
            public int supportX;
            public int supportY;
            public int supportZ;
            public int supportIndex;
            public float playerX;
            public float playerY;
            public float playerZ;
            public int restoredCount;
            public int visualCount;
            /// <summary>
            /// Runtime ids of the visual before travel and after return; reprojected is true only
            /// when they differ.
            /// </summary>
            public ulong firstVisualInstance;
            public ulong secondVisualInstance;
            public bool supportReadable;
            public bool approachedSupport;
            public bool culledAway;
            public bool reprojected;
            /// <summary>
            /// Observations while away: whether the support was unreadable at any frame, then the
            /// support chunk's native state sampled once travel ends.
            /// </summary>
            public bool supportUnavailableAway;
            public bool unloadFarChunks;
            public bool supportActiveAway;
            public bool supportPopulatedAway;
            public bool supportModifiedAway;
            public bool supportPersistedAway;
            public bool supportPinnedAway;
            public float anchorAwayX;
            public float anchorAwayZ;
            /// <summary>
            /// naturalRecycleRequested comes from a bare flag argument; the rest record whether the
            /// support chunk moved to a new position during travel, how many hops ran, and chunk
            /// usage.
            /// </summary>
            public bool naturalRecycleRequested;
            public bool naturalRecycleObserved;
            public int supportPoolIndex;
            public int travelHops;
            public int chunksUsedAtRecycle;
            public int chunksUsedAfterTravel;
            /// <summary>
            /// One entry per exception in the inner-exception chain, outermost first.
            /// </summary>
            public List<string> exceptionDetails = new List<string>();
        }

        /// <summary>
        /// Gives a comparable number for a visual object; stream uses it to tell a rebuilt visual
        /// from the one it saw before travel.
        /// </summary>
        private static ulong GetVisualRuntimeId(UnityEngine.Object visual)
        {
            return (ulong)visual.GetEntityId();
        }

        /// <summary>
        /// Returns the text after the prefix from the first command-line argument starting with it,
        /// compared ordinally, or null when no argument matches; an argument of just the prefix
        /// yields an empty string, not null.
        /// </summary>
        private static string Argument(string prefix) { return Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal))?.Substring(prefix.Length); }
        /// <summary>
        /// Reads a non-public instance field by name via reflection and casts it; an unknown name
        /// makes GetField return null and the GetValue call throw, and a wrong T throws on the
        /// cast.
        /// </summary>
        private static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }
        /// <summary>
        /// Every check in this class fails through here, so Start records the message in
        /// report.failure.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        /// <summary>
        /// Throws only when a root exists, is disabled and never became ready; a null root means it
        /// has not been found yet, and the wait continues.
        /// </summary>
        internal static void ThrowIfRuntimeStopped(IxdeZaOfflineCompositionRoot root)
        {
            if (root != null && !root.enabled && !root.IsReady)
                throw new InvalidOperationException("Offline runtime stopped before readiness: " + root.StatusMessage);
        }

        /// <summary>
        /// Runs before the first scene loads in every launch but creates nothing unless the phase
        /// argument is present; DontDestroyOnLoad keeps the object, and so its Start coroutine,
        /// alive across scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (Argument("--ixdeza-attachment-phase=") == null) return;
            var fixture = new GameObject("Attachment restart fixture");
            DontDestroyOnLoad(fixture);
            fixture.AddComponent<IxdeZaAttachmentRestartProbe>();
        }

        /// <summary>
        /// C# forbids yield return inside a try block that has a catch clause, so MoveNext is
        /// called inside try and the yielded value is passed on outside it; the using disposes
        /// Execute on every exit path.
        /// </summary>
        private IEnumerator Start()
        {
            // Keeps frames running while the player window is unfocused, since every wait below
            // counts frames against realtime deadlines.
            Application.runInBackground = true;
            var report = new Report { phase = Argument("--ixdeza-attachment-phase=") };
            using (var run = Execute(report))
                while (true)
                {
                    bool advanced;
                    try { advanced = run.MoveNext(); }
                    catch (Exception exception)
                    {
                        // Failure path: the allocator diagnostics hear about the exception first.
                        // Then the full text goes into the report, with each inner exception's
                        // type, HResult as eight hex digits, optional atomic-operation tag and
                        // message.
                        IxdeZaAllocatorFailureDiagnostics.NotifyFailure(exception);
                        report.failure = exception.ToString();
                        for (var inner = exception; inner != null; inner = inner.InnerException)
                        {
                            // The as cast yields null when the key is absent or holds a
                            // non-string, which then shows as an empty tag.
                            var operation = inner.Data["IxdeZa.AtomicOperation"] as string;
                            report.exceptionDetails.Add(inner.GetType().FullName + ":HResult=0x" + inner.HResult.ToString("X8") + ":atomicOperation=" + operation + ":" + inner.Message);
                        }
                        break;
                    }
                    // Execute finished normally; its own last step sets success.
                    if (!advanced) break;
                    yield return run.Current;
                }

            // The report is written whether or not Execute failed. A missing report argument gives
            // a null path, which IsPathRooted rejects, so the Require throws, is caught below, and
            // only the log carries the error.
            try
            {
                var report_path = Argument("--ixdeza-attachment-report=");
                Require(Path.IsPathRooted(report_path), "Absolute report path required.");
                Directory.CreateDirectory(Path.GetDirectoryName(report_path));
                File.WriteAllText(report_path, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception) { report.success = false; Debug.LogError(exception); }
            // Exit code 0 needs both the success flag and no captured exception; a failed write
            // sets success false and so gives 1.
            IxdeZaApplicationExit.Request(report.success && report.failure == null ? 0 : 1);
        }

        /// <summary>
        /// Sweeps a 25-by-25 column of cells centred on the origin, from minYOffset to maxYOffset
        /// around its floored y, and tallies TryPlan statuses with and without occupancy, without
        /// waiting or placing anything. originalOrigin lets the place phase report around its
        /// search origin, since by then the controller has been moved to a candidate.
        /// </summary>
        private static SearchCensus CaptureSearchCensus(
            IxdeZaOfflineCompositionRoot root,
            VoxelHitFace face,
            AttachmentFaces allowedFaces,
            int minYOffset,
            int maxYOffset,
            Vector3? originalOrigin = null)
        {
            var origin = originalOrigin ?? root.Controller.transform.position;
            var originX = Mathf.FloorToInt(origin.x);
            var originY = Mathf.FloorToInt(origin.y);
            var originZ = Mathf.FloorToInt(origin.z);
            var census = new SearchCensus
            {
                originX = origin.x,
                originY = origin.y,
                originZ = origin.z,
                minX = originX - 12,
                maxX = originX + 12,
                minY = originY + minYOffset,
                maxY = originY + maxYOffset,
                minZ = originZ - 12,
                maxZ = originZ + 12
            };
            // Both views share the environment; the complete one asks the root's occupancy whether
            // a cell is taken, and the terrain one always answers no.
            var occupancy = Field<VoxelPlay4AttachmentOccupancy>(root, "_surfaceAttachmentOccupancy");
            var completeReads = new VoxelPlay4AttachmentReadView(root.Environment, occupancy.Read);
            var terrainReads = new VoxelPlay4AttachmentReadView(root.Environment, _ => false);
            var layout = new VoxelGridLayout(16);
            for (var y = census.minY; y <= census.maxY; y++)
                for (var z = census.minZ; z <= census.maxZ; z++)
                    for (var x = census.minX; x <= census.maxX; x++)
                    {
                        census.visited++;
                        // Each cell is probed at its centre. A failed lookup, a missing or
                        // unpopulated chunk, or an address the root cannot map counts as
                        // unavailable and skips both plans.
                        if (!root.Environment.GetVoxelIndex(new VoxelPlay.Vector3d(x + 0.5, y + 0.5, z + 0.5),
                                out var chunk, out var index, false) || chunk == null || !chunk.isPopulated
                                || !root.TryGetAddress(chunk, index, out var support))
                        {
                            census.unavailableSupports++;
                            continue;
                        }

                        // The same plan is passed to both calls; the second overwrites whatever
                        // the first wrote, and only the statuses are kept.
                        SurfaceAttachmentPlan plan = default;
                        var complete = SurfaceAttachmentPlacement.TryPlan(
                            completeReads, layout, support, face, allowedFaces, ref plan);
                        census.completeView[(int)complete]++;
                        if (complete == AttachmentPlacementStatus.Ready && !census.hasReadySupport)
                        {
                            census.hasReadySupport = true;
                            census.firstReadyX = x;
                            census.firstReadyY = y;
                            census.firstReadyZ = z;
                        }
                        // This diagnostic removes occupancy without changing
                        // terrain, collision, frontier, or placement facts.
                        census.terrainOnly[(int)SurfaceAttachmentPlacement.TryPlan(
                            terrainReads, layout, support, face, allowedFaces, ref plan)]++;
                    }
            return census;
        }

        /// <summary>
        /// Validates arguments, waits for the runtime, resolves item and face, runs the selected
        /// phase, then saves; any failed Require throws and ends it. It only ever yields null to
        /// wait one frame, and it fills the report in place so Start still has partial progress
        /// after a failure.
        /// </summary>
        private static IEnumerator<object> Execute(Report report)
        {
            var persistence = Argument("--ixdeza-persistence-base=");
            var prior = Argument("--ixdeza-attachment-prior=");
            // The persistence base is only checked to be absolute here; a phase name outside the
            // five listed fails at once.
            Require(Path.IsPathRooted(persistence) &&
                    (report.phase == "place" || report.phase == "stream" ||
                     report.phase == "recover" || report.phase == "verify" ||
                     report.phase == "census"),
                "Isolated save path and known phase required.");
            // Place must run in a "new" identity launch and every other phase in a "load" launch;
            // a missing argument is null and matches neither.
            Require(Argument("--ixdeza-identity-offline=") ==
                    (report.phase == "place" ? "new" : "load"),
                "Launch kind does not match phase.");
            // The readiness wait gets 240 realtime seconds; the same deadline variable is reset
            // for each later wait.
            var deadline = Time.realtimeSinceStartup + 240f;
            IxdeZaOfflineCompositionRoot root = null;
            // Private readiness hint read by reflection; if the method were absent, the first
            // Invoke would throw on a null MethodInfo.
            var generationBusy = typeof(IxdeZaOfflineCompositionRoot).GetMethod(
                "HasGenerationWorkInProgress", BindingFlags.Instance | BindingFlags.NonPublic);
            // Polls once per frame until the root is ready, has a controller and reports no
            // generation work; a root that stops before readiness ends the wait with an exception.
            while (Time.realtimeSinceStartup < deadline)
            {
                root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                ThrowIfRuntimeStopped(root);
                if (root != null && root.IsReady && root.Controller != null &&
                    !(bool)generationBusy.Invoke(root, null))
                    break;
                yield return null;
            }
            // Repeats the conditions because the loop also exits when time runs out.
            Require(root != null && root.IsReady && Time.realtimeSinceStartup < deadline,
                "Runtime did not become ready.");
            // The controller stays disabled for the rest of the run; every position change below
            // writes its transform directly.
            root.Controller.enabled = false;
            report.pack = root.ActivePackId.ToString();
            // The actor id, attachment authority and inventory store are private fields of the
            // root, read once and used by all phases.
            var actor = Field<IxdeZa.Core.Kernel.EntityId>(root, "_actor");
            var authority = Field<SurfaceAttachmentAuthority>(root, "_surfaceAttachmentAuthority");
            var inventories = Field<InventoryStore>(root, "_inventories");

            var requestedItem = Argument("--ixdeza-attachment-item=");
            // No item argument selects the catalog's first item; a parsed key must still be in the
            // catalog.
            var itemKey = requestedItem == null
                ? BuiltInSurfaceAttachmentCatalog.Items[0]
                : ContentKey.Parse(requestedItem);
            Require(BuiltInSurfaceAttachmentCatalog.Items.Contains(itemKey),
                "Requested item is not a registered attachment.");
            // Enum.TryParse also accepts numeric text such as "99", so IsDefined is needed to
            // reject values with no named face; with no argument the face is PositiveY.
            Require(Enum.TryParse(Argument("--ixdeza-attachment-face=") ?? "PositiveY", out VoxelHitFace face)
                    && Enum.IsDefined(typeof(VoxelHitFace), face),
                "Requested attachment face is invalid.");
            // The definition's Faces value is a bit mask with one bit per face value: a face whose
            // enum value is 2 needs bit 4 set, otherwise the run stops here.
            Require(IxdeZaSurfaceAttachmentCatalog.Create(root.Content)
                        .TryGet(itemKey, out var definition)
                    && ((int)definition.Faces & (byte)(1 << (int)face)) != 0,
                "Requested face is not allowed by the frozen attachment policy.");
            report.itemContentKey = itemKey.Value;
            report.face = face.ToString();
            var item = root.Content.Resolve(itemKey);
            // Re-reads the root's live inventory on each call and sums every slot holding the
            // resolved item, so it reflects placement, refunds and restores.
            Func<int> count = () => root.Inventory.Slots.Where(slot =>
                slot.Item == item).Sum(slot => slot.Quantity);

            // Census is read-only. It runs two sweeps, a narrow one matching the top-face search
            // range and an expanded one of 33 layers, then ends without calling SaveNow.
            if (report.phase == "census")
            {
                report.searchCensus = CaptureSearchCensus(
                    root, face, definition.Faces, -3, 1);
                report.expandedSearchCensus = CaptureSearchCensus(root, face, definition.Faces, -16, 16);
                report.generation = root.SaveGeneration;
                report.inventory = count();
                report.success = true;
                yield break;
            }
            // Place needs a fresh world with no attachments. It pays the actor exactly one item,
            // finds a support that plans Ready, places on it once and checks the debit.
            if (report.phase == "place")
            {
                Require(!root.HasRestoredSave && authority.Capture().Count == 0,
                    "Place phase requires a fresh world.");
                // Slot 0 is overwritten with one item whatever it held, and the revision goes up
                // by one. The snapshot is written into the store, then applied to the root through
                // its private ApplyInventory, and count must then read 1.
                var snapshot = root.Inventory;
                var slots = snapshot.CopySlots();
                slots[0] = new ItemStack(item, 1);
                var paid = new InventorySnapshot(actor, snapshot.Revision + 1u,
                    snapshot.HotbarSlotCount, 0, slots);
                inventories.RestoreExact(paid);
                typeof(IxdeZaOfflineCompositionRoot).GetMethod("ApplyInventory",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(root, new object[] { paid });
                Require(count() == 1, "Fixture item selection failed.");

                var occupancy = Field<VoxelPlay4AttachmentOccupancy>(root, "_surfaceAttachmentOccupancy");
                var view = new VoxelPlay4AttachmentReadView(root.Environment, occupancy.Read);
                var layout = new VoxelGridLayout(16);
                var accepted = false;
                // The search origin is taken once, so moving the controller to candidates below
                // does not shift the box; every pass scans the same cells.
                var origin = root.Controller.transform.position;
                report.searchOriginX = origin.x;
                report.searchOriginY = origin.y;
                report.searchOriginZ = origin.z;
                // Each pass scans the whole box. If nothing is accepted it waits a frame and
                // rescans, so cells that were unpopulated can be tried again, until 120 seconds
                // pass.
                deadline = Time.realtimeSinceStartup + 120f;
                while (!accepted && Time.realtimeSinceStartup < deadline)
                {
                    var cx = Mathf.FloorToInt(origin.x); var cy = Mathf.FloorToInt(origin.y); var cz = Mathf.FloorToInt(origin.z);
                    // Top-face placement searches 5 layers, from 3 below to 1 above the origin;
                    // any other face searches 33 layers, 16 either way.
                    var yMin = face == VoxelHitFace.PositiveY ? cy - 3 : cy - 16;
                    var yMax = face == VoxelHitFace.PositiveY ? cy + 1 : cy + 16;
                    for (var y = yMin; y <= yMax && !accepted; y++)
                        for (var z = cz - 12; z <= cz + 12 && !accepted; z++)
                            for (var x = cx - 12; x <= cx + 12 && !accepted; x++)
                            {
                                // Cells without a populated chunk or an address are skipped and
                                // not counted as sampled.
                                if (!root.Environment.GetVoxelIndex(
                                        new VoxelPlay.Vector3d(x + 0.5, y + 0.5, z + 0.5),
                                        out var chunk,
                                        out var localIndex,
                                        false) || chunk == null || !chunk.isPopulated
                                    || !root.TryGetAddress(chunk, localIndex, out var support))
                                    continue;

                                report.sampledSupports++;
                                SurfaceAttachmentPlan plan = default;
                                // First plan from the current position; a non-Ready status only
                                // updates lastPlanStatus.
                                var status = SurfaceAttachmentPlacement.TryPlan(
                                    view, layout, support, face, definition.Faces, ref plan);
                                report.lastPlanStatus = status.ToString();
                                if (status != AttachmentPlacementStatus.Ready) continue;
                                report.plannedSupports++;
                                // Direction for side faces: NegativeX maps to left, PositiveX to
                                // right, NegativeZ to back, and every other face, PositiveZ
                                // included, to forward. Top-face placement steps right instead;
                                // face PositiveX puts the actor 4 units along +x and 1 up from the
                                // support voxel's position.
                                var towardSupport = face == VoxelHitFace.NegativeX ? Vector3.left
                                    : face == VoxelHitFace.PositiveX ? Vector3.right
                                    : face == VoxelHitFace.NegativeZ ? Vector3.back : Vector3.forward;
                                var lateral = face == VoxelHitFace.PositiveY ? Vector3.right : towardSupport;
                                root.Controller.transform.position = (Vector3)root.Environment.GetVoxelPosition(chunk, localIndex) + lateral * 4f + Vector3.up;
                                // Planned again after the move with the same support and face;
                                // only a Ready result here leads to a Place call.
                                var approachStatus = SurfaceAttachmentPlacement.TryPlan(view, layout, support, face, definition.Faces, ref plan);
                                // Only the first approach and the first placement attempt are
                                // logged, one line each.
                                if (report.plannedSupports == 1)
                                    Debug.Log("ATTACHMENT_APPROACH support=" + support +
                                        " face=" + face + " actor=" + root.Controller.transform.position +
                                        " status=" + approachStatus);
                                report.lastPlanStatus = approachStatus.ToString();
                                if (approachStatus != AttachmentPlacementStatus.Ready) continue;
                                report.approachedSupports++;
                                // Passes sequence 1u and the revision of the paid snapshot; after
                                // acceptance, the actor's checkpoint sequence must read 1.
                                var result = authority.Place(actor, 1u, paid.Revision, 0, support, face);
                                report.placementAttempts++;
                                report.lastPlacementStatus = result.Status.ToString();
                                if (report.placementAttempts == 1)
                                    Debug.Log("ATTACHMENT_PLACE support=" + support + " face=" + face +
                                        " status=" + result.Status);
                                // A rejected placement keeps the scan going at the next cell.
                                if (!result.IsAccepted) continue;
                                // Records the support as chunk coordinates plus local index, the
                                // form later launches compare exactly.
                                report.supportX = support.Chunk.X; report.supportY = support.Chunk.Y;
                                report.supportZ = support.Chunk.Z; report.supportIndex = support.LocalIndex;
                                accepted = true;
                            }
                    if (!accepted)
                        yield return null;
                }
                // On timeout, the census around the original search origin and the controller's
                // last position go into the report before the Require below throws.
                if (!accepted)
                {
                    report.searchCensus = CaptureSearchCensus(
                        root, face, definition.Faces,
                        face == VoxelHitFace.PositiveY ? -3 : -16,
                        face == VoxelHitFace.PositiveY ? 1 : 16,
                        origin);
                    var finalPosition = root.Controller.transform.position;
                    report.playerX = finalPosition.x;
                    report.playerY = finalPosition.y;
                    report.playerZ = finalPosition.z;
                }
                // Requires exactly one live attachment, owned by the actor, with the requested
                // item, face and inventory debit; the store must then hold none of the item.
                Require(accepted && authority.Capture().Count == 1,
                    "No naturally loaded clear support accepted placement.");
                var live = authority.Capture().Single();
                report.attachment = live.Id.Value;
                Require(live.Owner == actor && live.ItemKey == itemKey && live.Face == face
                        && live.Debit == SurfaceAttachmentDebit.ConsumeInventoryItem,
                    "Placed identity/content/debit mismatch.");
                Require(inventories.TryGetSnapshot(actor, out var after)
                        && after.Slots.Where(slot => slot.Item == item).Sum(slot => slot.Quantity) == 0,
                    "Placement did not consume exactly one item.");
                // Every later phase requires the restored checkpoint to hold the sequence recorded
                // here.
                report.sequence = authority.CaptureCheckpoint().Sequences[actor];
                Require(report.sequence == 1u, "Placement sequence mismatch.");
            }
            else
            {
                // Later phases read the previous launch's report; a missing prior argument is null
                // and fails the rooted check.
                Require(Path.IsPathRooted(prior), "Absolute prior report required.");
                var before = JsonUtility.FromJson<Report>(File.ReadAllText(prior));
                // Allowed chains: stream follows place, recover follows place or stream, and
                // verify follows recover.
                var phase_relation = report.phase == "stream" ? before.phase == "place"
                    : report.phase == "recover" ? before.phase == "place" || before.phase == "stream"
                    : before.phase == "recover";
                // The restored world must come from the prior launch's final save: same pack, same
                // generation, same item and face.
                Require(before.success && before.pack == report.pack && root.HasRestoredSave
                        && root.SaveGeneration == before.generation && phase_relation
                        && before.itemContentKey == itemKey.Value
                        && before.face == report.face,
                    "Prior phase/generation does not match restored world.");
                // Identity and support are copied forward so the next launch can check against
                // this report.
                report.attachment = before.attachment;
                report.supportX = before.supportX; report.supportY = before.supportY;
                report.supportZ = before.supportZ; report.supportIndex = before.supportIndex;
                Require(authority.CaptureCheckpoint().Sequences.TryGetValue(actor, out var sequence)
                        && sequence == before.sequence, "Persisted sequence mismatch.");
                // Stream and recover both need the single restored attachment, unchanged, with no
                // item in inventory, before doing anything else.
                if (report.phase == "recover" || report.phase == "stream")
                {
                    var restored = authority.Capture().Single();
                    Require(restored.Id.Value == before.attachment && restored.ItemKey == itemKey
                            && restored.Face == face && restored.Debit == SurfaceAttachmentDebit.ConsumeInventoryItem,
                        "Attachment identity/content/provenance was not restored.");
                    Require(count() == 0, "Paid inventory was not restored.");
                    Require(VoxelPlay4SurfaceAttachmentView.TryGetAnchor(restored, out var anchor),
                        "Restored support has no valid anchor.");
                    // The actor is moved to 2 units above the anchor only when it is farther than
                    // Range - 1; with Range 6, the squared distance must exceed 25.
                    if ((root.Controller.transform.position - anchor).sqrMagnitude >
                        (definition.Range - 1d) * (definition.Range - 1d))
                    { root.Controller.transform.position = anchor + Vector3.up * 2f; report.approachedSupport = true; }
                    // Waits up to 60 seconds for the presentation to show an active visual,
                    // recording position, counts and native support readability each frame;
                    // visualCount is -1 while the presentation field is null.
                    deadline = Time.realtimeSinceStartup + 60f;
                    while (Time.realtimeSinceStartup < deadline)
                    {
                        var presentation = Field<IxdeZaSurfaceAttachmentPresentation>(root, "_surfaceAttachmentPresentation");
                        var live = root.Controller.transform.position;
                        report.playerX = live.x; report.playerY = live.y; report.playerZ = live.z;
                        report.restoredCount = authority.Capture().Count;
                        report.visualCount = presentation == null ? -1 : presentation.Count;
                        var native = new VoxelPlay4AttachmentReadView(
                            root.Environment, _ => false);
                        // The read view with an always-false occupancy check tests only whether
                        // the support can be read natively.
                        report.supportReadable = native.TryReadSupport(restored.Support, out _);
                        if (presentation?.GetVisual(restored.Id)?.activeInHierarchy == true)
                        { report.projected = true; break; }
                        yield return null;
                    }
                    Require(report.projected, "Natural streaming did not project the restored attachment.");
                    var address = restored.Support;
                    // The support address must survive the restart unchanged.
                    Require(address.Chunk.X == before.supportX && address.Chunk.Y == before.supportY
                            && address.Chunk.Z == before.supportZ && address.LocalIndex == before.supportIndex,
                        "Support address changed across process restart.");
                    // Stream sends the actor away until the visual retires, or when requested
                    // until the support chunk is recycled, then brings it back and requires a new
                    // visual instance.
                    if (report.phase == "stream")
                    {
                        var presentation = Field<IxdeZaSurfaceAttachmentPresentation>(
                            root, "_surfaceAttachmentPresentation");
                        report.firstVisualInstance = GetVisualRuntimeId(presentation.GetVisual(restored.Id));
                        // Matched as an exact argument, not by prefix.
                        report.naturalRecycleRequested = Environment.GetCommandLineArgs().Contains("--ixdeza-attachment-natural-recycle");
                        // The chunk holding the cell 0.51 below the anchor is kept as the support
                        // pool entry, and its current position is saved; a later change of that
                        // position is what counts as natural recycling below.
                        root.Environment.GetVoxelIndex(
                            new VoxelPlay.Vector3d(anchor.x, anchor.y - 0.51d, anchor.z),
                            out var supportPoolEntry, out _, false);
                        Require(!report.naturalRecycleRequested || supportPoolEntry != null,
                            "Support pool entry unavailable before natural travel.");
                        var supportPoolPosition = supportPoolEntry != null
                            ? supportPoolEntry.position
                            : new VoxelPlay.Vector3d();
                        // -1 records that no pool entry was found, which is allowed only when
                        // recycling was not requested.
                        report.supportPoolIndex = supportPoolEntry != null
                            ? supportPoolEntry.poolIndex
                            : -1;
                        var view = new VoxelPlay4AttachmentReadView(root.Environment, _ => false);
                        var waypoints = new List<Vector3>();
                        var world = root.Environment.world;
                        // In a bounded world with x and z extents of at least 128, recycling
                        // travels a serpentine grid: 32-unit margins, 96-unit steps, alternate
                        // rows reversed, repeated at three altitudes. With centre 0 and extents
                        // 256, x and z each take -224, -128, -32, 64 and 160, giving 25 waypoints
                        // per altitude and 75 in all.
                        if (report.naturalRecycleRequested && world != null && !world.infinite &&
                            world.extents.x >= 128f && world.extents.z >= 128f)
                        {
                            // Visit multiple surface altitudes inside the
                            // authored bounds. Streaming records entries from
                            // every visited depth, giving native promotion and
                            // distance recycling a denser opportunity to reuse
                            // the support pool entry wherever it appears.
                            for (var layer = 0; layer < 3; layer++)
                            {
                                // Altitudes are the anchor plus 2, then 48 lower, then 48 higher,
                                // each clamped to stay 16 inside the vertical extent.
                                var altitude = Mathf.Clamp(
                                    anchor.y + 2f + (layer == 0 ? 0f : layer == 1 ? -48f : 48f),
                                    world.center.y - world.extents.y + 16f,
                                    world.center.y + world.extents.y - 16f);
                                var serpentine = 0;
                                for (var z = world.center.z - world.extents.z + 32f;
                                     z <= world.center.z + world.extents.z - 32f; z += 96f)
                                {
                                    var xs = new List<float>();
                                    for (var x = world.center.x - world.extents.x + 32f;
                                         x <= world.center.x + world.extents.x - 32f; x += 96f)
                                        xs.Add(x);
                                    if ((serpentine & 1) != 0) xs.Reverse();
                                    foreach (var x in xs)
                                        waypoints.Add(new Vector3(x, altitude, z));
                                    serpentine++;
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the actor steps along +x in 256-unit hops, each 2 above
                            // anchor height: one hop without recycling, 40 with it.
                            var radius = report.naturalRecycleRequested ? 40 : 1;
                            for (var radius_index = 1; radius_index <= radius; radius_index++)
                                waypoints.Add(anchor + Vector3.right * (256f * radius_index) + Vector3.up * 2f);
                        }
                        // Each hop moves the actor, then waits up to 15 seconds when recycling was
                        // requested or 30 otherwise.
                        for (var hop = 1; hop <= waypoints.Count; hop++)
                        {
                            report.travelHops = hop;
                            var waypoint = waypoints[hop - 1];
                            root.Controller.transform.position = waypoint;
                            deadline = Time.realtimeSinceStartup + (report.naturalRecycleRequested ? 15f : 30f);
                            var lastMovement = Time.realtimeSinceStartup;
                            var lastChunkCount = root.Environment.chunksUsed;
                            while (Time.realtimeSinceStartup < deadline)
                            {
                                // culledAway and supportUnavailableAway are sticky: once seen at
                                // any frame of any hop, they stay true.
                                report.culledAway |= presentation.GetVisual(restored.Id) == null && presentation.Count == 0;
                                if (!view.TryReadSupport(restored.Support, out _)) report.supportUnavailableAway = true;
                                var chunksNow = root.Environment.chunksUsed;
                                // lastMovement marks the last frame where the in-use chunk count
                                // changed and serves as a settle timer.
                                if (chunksNow != lastChunkCount) { lastChunkCount = chunksNow; lastMovement = Time.realtimeSinceStartup; }
                                // A moved pool entry counts as natural recycling and ends the
                                // travel at once.
                                if (supportPoolEntry != null &&
                                    (supportPoolEntry.position.x != supportPoolPosition.x ||
                                     supportPoolEntry.position.y != supportPoolPosition.y ||
                                     supportPoolEntry.position.z != supportPoolPosition.z))
                                {
                                    report.naturalRecycleObserved = true;
                                    report.chunksUsedAtRecycle = chunksNow;
                                    break;
                                }
                                // Without recycling, the hop ends as soon as the visual is gone
                                // and the support is unreadable.
                                if (!report.naturalRecycleRequested && report.culledAway && report.supportUnavailableAway)
                                    break;
                                var current = root.Environment.currentAnchorPos;
                                // With recycling, the hop ends once the streaming anchor is within
                                // 16 of the waypoint on x and z and the chunk count has not
                                // changed for 2 seconds.
                                if (report.naturalRecycleRequested &&
                                    Math.Abs(current.x - waypoint.x) < 16d &&
                                    Math.Abs(current.z - waypoint.z) < 16d &&
                                    Time.realtimeSinceStartup - lastMovement >= 2f)
                                    break;
                                yield return null;
                            }
                            if (report.naturalRecycleObserved) break;
                        }
                        report.chunksUsedAfterTravel = root.Environment.chunksUsed;
                        report.anchorAwayX = (float)root.Environment.currentAnchorPos.x;
                        report.anchorAwayZ = (float)root.Environment.currentAnchorPos.z;
                        // Recycling is required only when requested; the message carries hop and
                        // chunk counts for diagnosis.
                        Require(!report.naturalRecycleRequested || report.naturalRecycleObserved,
                            "Native pool did not naturally select the persisted support entry during travel: " +
                            report.travelHops + " hops, chunksUsed=" + report.chunksUsedAfterTravel +
                            ", maxChunks=" + root.Environment.maxChunks + ".");
                        report.unloadFarChunks = root.Environment.unloadFarChunks;
                        // The presentation pivots on the support surface, so guard
                        // the actual sampled cell rather than the floor below it.
                        var supportPosition = anchor - Vector3.up * 0.51f;
                        // The chunk state fields are filled only when the chunk is found;
                        // otherwise they stay false.
                        if (root.Environment.GetVoxelIndex(new VoxelPlay.Vector3d(supportPosition.x, supportPosition.y, supportPosition.z), out var supportChunk, out _, false) && supportChunk != null)
                        {
                            report.supportActiveAway = supportChunk.gameObject.activeInHierarchy;
                            report.supportPopulatedAway = supportChunk.isPopulated;
                            report.supportModifiedAway = supportChunk.modified;
                            report.supportPersistedAway = supportChunk.persisted;
                            report.supportPinnedAway = supportChunk.cannotBeReused;
                        }
                        // Travel may only remove the visual: the attachment itself and the empty
                        // inventory must be unchanged.
                        Require(report.culledAway && authority.Capture().Count == 1 && count() == 0,
                            "Travel did not retire only the distant visual.");
                        // Back at 2 units above the anchor, the phase waits up to 90 seconds for
                        // an active visual whose id differs from the first one.
                        root.Controller.transform.position = anchor + Vector3.up * 2f;
                        deadline = Time.realtimeSinceStartup + 90f;
                        while (Time.realtimeSinceStartup < deadline)
                        {
                            var visual = presentation.GetVisual(restored.Id);
                            if (visual?.activeInHierarchy == true)
                            { report.secondVisualInstance = GetVisualRuntimeId(visual); report.reprojected = report.secondVisualInstance != report.firstVisualInstance; break; }
                            yield return null;
                        }
                        Require(report.reprojected && authority.Capture().Count == 1 && count() == 0,
                            "Return did not rebuild the retained attachment visual.");
                        // Streaming does not advance the sequence.
                        report.sequence = sequence;
                        // Projection and address checks can precede the
                        // bounded authority write-back. Require a fully quiet
                        // store so the later save remains synchronous.
                        deadline = Time.realtimeSinceStartup + 60f;
                        while ((bool)generationBusy.Invoke(root, null) && Time.realtimeSinceStartup < deadline) yield return null;
                        // Only after this quiet check does stream reach the save at the end.
                        Require(!(bool)generationBusy.Invoke(root, null), "World generation remained busy after return.");
                    }
                    else
                    {
                        // Recover uses the next sequence with the current inventory revision.
                        // Replaying that same sequence against the refunded revision must be
                        // rejected, and the store must then hold exactly one item.
                        var recovered = authority.Recover(
                            actor, sequence + 1u, root.Inventory.Revision, restored.Id, false);
                        Require(recovered.IsAccepted && !authority.Recover(
                                    actor, sequence + 1u, recovered.Inventory.Revision, restored.Id, false)
                                    .IsAccepted,
                            "Recovery or replay guard failed.");
                        Require(inventories.TryGetSnapshot(actor, out var refunded)
                                && refunded.Slots.Where(slot => slot.Item == item)
                                    .Sum(slot => slot.Quantity) == 1,
                            "Recovery did not refund exactly once.");
                        // Verify requires the restored checkpoint to hold this advanced sequence.
                        report.sequence = sequence + 1u;
                    }
                }
                else
                {
                    // Verify follows recover: it requires no attachment, one item and an unchanged
                    // sequence, and it still saves.
                    Require(authority.Capture().Count == 0 && count() == 1,
                        "Removed attachment or refund changed after restart.");
                    report.sequence = sequence;
                }
            }

            // A failed save turns the root's status message into the failure; the new generation
            // is what the next launch compares against SaveGeneration.
            Require(root.SaveNow(), root.StatusMessage);
            report.generation = root.SaveGeneration;
            // -1 marks a missing snapshot.
            report.inventory = inventories.TryGetSnapshot(actor, out var final)
                ? final.Slots.Where(slot => slot.Item == item).Sum(slot => slot.Quantity) : -1;
            // Set last, so any failed check above leaves it false.
            report.success = true;
        }
    }
}
