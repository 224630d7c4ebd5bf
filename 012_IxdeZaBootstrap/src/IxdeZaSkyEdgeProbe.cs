/*
 * Runs a self-checking diagnostic of the layered generator's sky-island painting against an
 * earlier payload probe report, and returns its measurements as indented JSON. CaptureJson first
 * checks the environment, the report and the codec. It then runs three phases on throwaway chunks:
 * rejected owner columns must stay empty, staged protected voxels and microvoxels must survive
 * painting, and four neighbouring seam chunks must match the policy's column contract cell by cell
 * and repaint identically in either order. Each paint sits between two reads of the generator's
 * private generation counter, which must not change. The counter is restored and every chunk host
 * destroyed in a finally block, and any failed check throws, so a returned report always has
 * allMatched set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    // Requires a disabled, synchronous, initialized active VoxelPlay4 environment with
    // the currently selected deterministic sky policy and its selected PayloadProbe JSON.
    public static class IxdeZaSkyEdgeProbe
    {
        /// <summary>
        /// Top-level JSON result. Its counters grow only as each row passes: emptyOwnerRows counts
        /// rejected decisions, seamRows must end at four, and stagedCells records the witness
        /// count.
        /// </summary>
        [Serializable] public sealed class Report { public bool complete; public bool allMatched; public bool profileMatched; public bool stableMaterialReferencesMatched; public bool worldInfinite; public bool finiteWorldBoundsUnsupported; public bool unsupportedMicroOnlyStableEncoding; public bool microOnlyGuardMatched; public Vector3d worldCenter; public Vector3 worldExtents; public int emptyOwnerRows; public int stagedCells; public int seamRows; public int positiveSeamCells; public string issue; public Row[] rows; }
        /// <summary>
        /// One measured chunk: kind is rejected-owner, staged or seam, and x, y, z are the chunk's
        /// minimum corner, not the centre stored on the chunk. A face flag is set when at least one
        /// expected policy cell lies on that outer layer of the 16-cube.
        /// </summary>
        [Serializable] public sealed class Row { public string kind; public string role; public string actualHash; public string expectedHash; public string repeatHash; public int x; public int y; public int z; public int matchedCells; public int expectedCells; public int nativeGenerationDelta; public bool painted; public bool controlPainted; public bool matched; public bool positiveXFace; public bool positiveZFace; public bool positiveYFace; public bool sharedXFacePositive; public bool sharedZFacePositive; public bool negativeXFacePositive; public bool negativeZFacePositive; public bool microOnlyGuardMatched; }

        /// <summary>
        /// reverse flips the order in which rejected owners and seam chunks are painted, so runs
        /// with opposite values exercise opposite orders. Output rows are sorted by kind and
        /// position before serialising.
        /// </summary>
        public static string CaptureJson(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, string skyPayloadJson, bool reverse)
        {
            // A disabled, single-threaded environment means no other chunk generation runs between
            // the paired counter reads below, so a nonzero delta can only come from the paint call
            // between them.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration || VoxelPlayEnvironment.instance != env || env.world == null || codec == null)
                throw new ArgumentException("An initialized, disabled synchronous active layered environment with sky policy and codec is required.");
            if (!(env.world.terrainGenerator is VoxelPlay4LayeredTerrainGenerator generator) || !generator.isInitialized || generator.SkyIslands == null)
                throw new ArgumentException("An initialized, disabled synchronous active layered environment with sky policy and codec is required.");
            // The parsed report must carry this world's seed, a profile hash equal to the live
            // policy's config hash, exactly 25 owner decisions and a rows array.
            var report = JsonUtility.FromJson<IxdeZaSkyPayloadProbe.Report>(skyPayloadJson);
            if (report == null || !report.profileMatched || !report.stableMaterialReferencesMatched || report.seed != env.world.seed || report.complete || !report.allMatched || report.actualProfile == null || generator.SkyIslands == null || report.actualProfile.configHash != generator.SkyIslands.Profile.ConfigHash.ToString() || report.actualProfileHash != generator.SkyIslands.Profile.ConfigHash.ToString() || report.ownerDecisions == null || report.ownerDecisions.Length != 25 || report.rows == null)
                throw new InvalidOperationException("A verified SkyPayloadProbe report with profile, stable material references, decisions and rows is required.");

            var policy = generator.SkyIslands;
            // The policy's material definitions and the generator's generation counter are
            // private, so they are read by reflection; if any field is not found, the diagnostic
            // stops before painting anything.
            FieldInfo rockField = typeof(VoxelPlay4SkyIslandPolicy).GetField("_rock", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo surfaceField = typeof(VoxelPlay4SkyIslandPolicy).GetField("_surface", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo generationField = typeof(TerrainDefaultGenerator).GetField("generation", BindingFlags.NonPublic | BindingFlags.Instance);
            if (rockField == null || surfaceField == null || generationField == null) throw new MissingFieldException("Sky diagnostic fields are unavailable.");
            var rock = rockField.GetValue(policy) as VoxelDefinition;
            var surface = surfaceField.GetValue(policy) as VoxelDefinition;
            if (rock == null || surface == null) throw new InvalidOperationException("Active policy materials are unavailable.");
            // Confirms that the codec maps the live rock and surface definitions, by reference, to
            // the stable keys the report recorded, so the payloads encoded here use the same
            // material keys the report was measured with.
            IDictionary keys = typeof(VoxelPlay4ChunkCodec).GetField("_keyByDefinition", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(codec) as IDictionary;
            if (keys == null || !CodecMapsTo(keys, rock, report.actualProfile.rockKey) || !CodecMapsTo(keys, surface, report.actualProfile.surfaceKey))
                throw new InvalidOperationException("The supplied sky report stable material references do not match this active policy and codec.");
            // Saved so the finally block can put the counter back after all the test paints.
            object originalGeneration = generationField.GetValue(generator);
            // Every chunk host created below is collected here so the finally block can destroy it
            // even when a check throws.
            var hosts = new List<GameObject>();
            var output = new List<Row>();
            try
            {
                var measured = new Report { profileMatched = report.profileMatched, stableMaterialReferencesMatched = report.stableMaterialReferencesMatched, worldInfinite = env.world.infinite, worldCenter = env.world.center, worldExtents = env.world.extents, finiteWorldBoundsUnsupported = env.world.infinite };
                var rows = new List<IxdeZaSkyPayloadProbe.Row>();
                // Only rows that produced some rock or surface cells can serve as sources. Sorting
                // by x, z, then chunk bottom makes rows[0] the same row whatever order the report
                // listed them in.
                foreach (var row in report.rows) if (row != null && row.rockCells + row.surfaceCells > 0) rows.Add(row);
                if (rows.Count == 0) throw new InvalidOperationException("No selected positive source row exists in sky report.");
                rows.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : (a.z != b.z ? a.z.CompareTo(b.z) : a.chunkBottom.CompareTo(b.chunkBottom)));

                var rejected = new List<IxdeZaSkyPayloadProbe.OwnerDecision>();
                // Decisions the report marked as not selected must produce no sky content.
                foreach (var decision in report.ownerDecisions) if (decision != null && !decision.selected) rejected.Add(decision);
                if (reverse) rejected.Reverse();
                foreach (var decision in rejected)
                {
                    // Sample coordinates are floored to the 16-cell grid, with the source row's
                    // chunk bottom as Y; for example, sampleX -3 gives origin X -16.
                    var origin = new Coordinate(FloorAligned(decision.sampleX, 16), rows[0].chunkBottom, FloorAligned(decision.sampleZ, 16));
                    var rejectedByReference = NewChunk(origin, hosts);
                    var controlOwner = NewChunk(origin, hosts);
                    // Phase one: one fresh chunk goes through the layered generator and a second
                    // through the policy directly. Both must encode identically to the empty
                    // chunk, and the generation counter must not move.
                    byte[] before = codec.CaptureStable(rejectedByReference).Encode();
                    int beforeGenerations = Convert.ToInt32(generationField.GetValue(generator));
                    bool referencePainted = generator.PaintChunk(rejectedByReference);
                    int generationDelta = Convert.ToInt32(generationField.GetValue(generator)) - beforeGenerations;
                    byte[] after = codec.CaptureStable(rejectedByReference).Encode();
                    bool controlPainted = policy.Paint(env, controlOwner);
                    byte[] expected = codec.CaptureStable(controlOwner).Encode();
                    bool matched = BytesEqual(before, after) && BytesEqual(before, expected);
                    // expectedHash records the empty pre-paint payload. All three payloads must be
                    // equal for matched, so this also stands for the policy-painted control.
                    output.Add(new Row { kind = "rejected-owner", x = origin.X, y = origin.Y, z = origin.Z, painted = referencePainted, controlPainted = controlPainted, actualHash = Hash(after), expectedHash = Hash(before), matched = matched, nativeGenerationDelta = generationDelta });
                    if (!matched || generationDelta != 0) throw new InvalidOperationException("Rejected owner changed the empty payload or invoked native generation.");
                    measured.emptyOwnerRows++;
                }

                var source = rows[0];
                var sourceOrigin = new Coordinate(source.x, source.chunkBottom, source.z);
                var control = NewChunk(sourceOrigin, hosts);
                // Phase two starts from a normally painted copy of the source chunk, whose voxels
                // become the reference for every non-protected cell.
                bool controlAlreadyPainted = generator.PaintChunk(control);
                if (!controlAlreadyPainted) throw new InvalidOperationException("Selected source chunk did not paint in the preservation control.");
                var controlVoxels = (Voxel[])control.voxels.Clone();
                // The first four content cells in index order become witnesses: a recoloured copy,
                // a hole, a cell given water level 7 (otherwise left at its default in the fresh
                // staged array), and a copy carrying a microvoxel entry.
                int[] occupied = FindOccupied(controlVoxels, 4);
                if (occupied.Length < 4) throw new InvalidOperationException("Selected source chunk has fewer than four occupied witness cells.");
                int bearing = occupied[2];
                var staged = NewChunk(sourceOrigin, hosts);
                staged.voxels[occupied[0]] = controlVoxels[occupied[0]];
                staged.voxels[occupied[0]].color = new Color32(71, 121, 191, 255);
                staged.voxels[occupied[1]] = Voxel.Hole;
                staged.voxels[bearing].SetWaterLevel(7);
                staged.voxels[occupied[3]] = controlVoxels[occupied[3]];
                staged.microVoxels = new Dictionary<int, MicroVoxels> { { occupied[3], MakeMicro() } };
                // Snapshot of the staged state; painting must leave the four protected cells
                // exactly as they are here.
                Voxel[] stagedBefore = (Voxel[])staged.voxels.Clone();
                var overwritten = new bool[staged.voxels.Length];
                foreach (int cell in occupied) overwritten[cell] = true;
                overwritten[bearing] = true;
                int creationGenerations = Convert.ToInt32(generationField.GetValue(generator));
                bool paintedStaged = generator.PaintChunk(staged);
                int deltaStaged = Convert.ToInt32(generationField.GetValue(generator)) - creationGenerations;
                if (deltaStaged != 0) throw new InvalidOperationException("Staged sky painting invoked native generation.");
                // Each cell must either keep its staged value if protected, or otherwise equal
                // what the layered generator produced in the control.
                for (int i = 0; i < staged.voxels.Length; i++)
                {
                    if (overwritten[i])
                    {
                        if (!SameVoxel(stagedBefore[i], staged.voxels[i])) throw new InvalidOperationException("Layered paint overwrote a staged protected voxel.");
                    }
                    else if (!SameVoxel(staged.voxels[i], controlVoxels[i])) throw new InvalidOperationException("Staged non-protected output differs from the selected control.");
                }
                // The microvoxel entry on the protected cell must survive as the only entry.
                if (staged.microVoxels == null || staged.microVoxels.Count != 1 || !staged.microVoxels.ContainsKey(occupied[3])) throw new InvalidOperationException("Layered paint changed staged microvoxel state.");
                // Micro-only guard: a cell with a microvoxel entry but no voxel content must stay
                // empty. Its entry must remain the same object with an unchanged grid.
                var microControl = NewChunk(sourceOrigin, hosts);
                int microCell = occupied[0];
                microControl.microVoxels = new Dictionary<int, MicroVoxels> { { microCell, MakeMicro() } };
                MicroVoxels microBefore = microControl.microVoxels[microCell];
                ulong[] grid = (ulong[])microBefore.gridData.Clone();
                int microGenerationBefore = Convert.ToInt32(generationField.GetValue(generator));
                generator.PaintChunk(microControl);
                if (Convert.ToInt32(generationField.GetValue(generator)) - microGenerationBefore != 0) throw new InvalidOperationException("Micro-only sky guard invoked native generation.");
                bool microOnlyGuardMatched = !microControl.voxels[microCell].hasContent && microControl.microVoxels.Count == 1 && microControl.microVoxels.ContainsKey(microCell) && ReferenceEquals(microControl.microVoxels[microCell], microBefore) && BytesEqual(grid, microBefore.gridData);
                if (!microOnlyGuardMatched) throw new InvalidOperationException("Micro-only policy guard did not preserve its empty cell and dictionary entry.");
                measured.microOnlyGuardMatched = true;
                // The micro-only chunk is checked only structurally above. The stable byte
                // comparison below uses the content-plus-micro witness, and this flag records that
                // in the report.
                measured.unsupportedMicroOnlyStableEncoding = true;
                byte[] stagedBytes = codec.CaptureStable(staged).Encode();
                // Builds the expected payload independently, as control voxels with the four
                // staged values laid over them plus a fresh but equal microvoxel entry, then
                // compares encodings.
                var expectedStaged = NewChunk(sourceOrigin, hosts);
                System.Array.Copy(controlVoxels, expectedStaged.voxels, controlVoxels.Length);
                for (int i = 0; i < expectedStaged.voxels.Length; i++) if (overwritten[i]) expectedStaged.voxels[i] = stagedBefore[i];
                expectedStaged.microVoxels = new Dictionary<int, MicroVoxels> { { occupied[3], MakeMicro() } };
                byte[] expectedStagedBytes = codec.CaptureStable(expectedStaged).Encode();
                if (!BytesEqual(stagedBytes, expectedStagedBytes)) throw new InvalidOperationException("Stable staged payload differs from the control with protected-cell overlay.");
                // A second chunk built from the same staged state must paint to identical bytes,
                // showing that the staged result does not depend on the chunk instance.
                var stagedRepeat = NewChunk(sourceOrigin, hosts);
                System.Array.Copy(stagedBefore, stagedRepeat.voxels, stagedBefore.Length);
                stagedRepeat.microVoxels = new Dictionary<int, MicroVoxels> { { occupied[3], MakeMicro() } };
                generator.PaintChunk(stagedRepeat);
                if (!BytesEqual(stagedBytes, codec.CaptureStable(stagedRepeat).Encode())) throw new InvalidOperationException("Staged sky painting was not idempotent.");
                output.Add(new Row { kind = "staged", x = sourceOrigin.X, y = sourceOrigin.Y, z = sourceOrigin.Z, painted = paintedStaged, controlPainted = controlAlreadyPainted, nativeGenerationDelta = deltaStaged, actualHash = Hash(stagedBytes), expectedHash = Hash(expectedStagedBytes), repeatHash = Hash(codec.CaptureStable(stagedRepeat).Encode()), matched = true, matchedCells = occupied.Length, role = "micro-only stable snapshot unsupported; content+micro stable witness retained", microOnlyGuardMatched = measured.microOnlyGuardMatched });
                // Always four here, since FindOccupied returns at most four indices and fewer
                // would have thrown.
                measured.stagedCells = occupied.Length;

                var coordinates = new List<Coordinate>();
                IxdeZaSkyPayloadProbe.OwnerDecision selectedOwner = null;
                // Phase three anchors the seam sample on the selected owner decision that matches
                // the source row's owner.
                foreach (var decision in report.ownerDecisions)
                    if (decision != null && decision.selected && decision.ownerX == rows[0].ownerX && decision.ownerZ == rows[0].ownerZ) { selectedOwner = decision; break; }
                if (selectedOwner == null) throw new InvalidOperationException("Selected positive source row has no matching owner decision.");
                // Y is the owner's vertical midpoint floored to the grid; for bottom 40 and top
                // 90, 40 + 25 = 65, which floors to 64.
                int middleY = FloorAligned(selectedOwner.bottom + (selectedOwner.top - selectedOwner.bottom) / 2, 16);
                // Four chunks: the anchor and its neighbours 16 cells along +X, +Z and +Y.
                coordinates.Add(new Coordinate(rows[0].x, middleY, rows[0].z));
                var left = coordinates[0];
                coordinates.Add(new Coordinate(left.X + 16, left.Y, left.Z));
                coordinates.Add(new Coordinate(left.X, left.Y, left.Z + 16));
                coordinates.Add(new Coordinate(left.X, left.Y + 16, left.Z));
                if (reverse) coordinates.Reverse();

                // Keyed by minimum corner so the reversed replay can look up the first pass's
                // bytes.
                var expectedByKey = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var c in coordinates)
                {
                    var chunk = NewChunk(c, hosts);
                    int before = Convert.ToInt32(generationField.GetValue(generator));
                    bool painted = generator.PaintChunk(chunk);
                    int generationDelta = Convert.ToInt32(generationField.GetValue(generator)) - before;
                    byte[] bytes = codec.CaptureStable(chunk).Encode();
                    if (generationDelta != 0) throw new InvalidOperationException("Sky seam policy invoked native generation.");
                    int same = 0, expected = 0, positiveX = 0, positiveZ = 0, positiveY = 0, negativeX = 0, negativeZ = 0;
                    const int side = 16;
                    // Checks every cell of the 16-cube against the policy column. Cells from the
                    // local to the global height inclusive must hold rock, the global cell must
                    // hold surface, and all others must have no content. The index is y*256 + z*16
                    // + x, so x 3, y 2, z 1 is 531.
                    for (int zz = 0; zz < side; zz++)
                    {
                        for (int x = 0; x < side; x++)
                        {
                            int worldX = c.X + x, worldZ = c.Z + zz;
                            // Evaluated once per column; when it reports no owner, every cell in
                            // that column is expected to be empty.
                            bool owner = policy.TryGetColumn(env.world.seed, worldX, worldZ, out int local, out int global);
                            for (int y = 0; y < side; y++)
                            {
                                int worldY = c.Y + y;
                                int index = y * side * side + zz * side + x;
                                ushort type = 0;
                                if (owner && worldY >= local && worldY <= global)
                                {
                                    expected++;
                                    type = worldY == global ? surface.index : rock.index;
                                }
                                Voxel value = chunk.voxels[index];
                                // Any mismatch throws, so on success same always reaches 4096, and
                                // matchedCells carries that value.
                                if (type == 0 ? !value.hasContent : value.typeIndex == type) same++;
                                else throw new InvalidOperationException($"Same-policy sky column contract mismatch at world cell ({worldX},{worldY},{worldZ}).");
                                // Expected cells on the outer layers are counted per face; only
                                // the +X and +Z pairs are checked later, and +Y is only reported.
                                if (type != 0)
                                {
                                    if (x == side - 1) positiveX++;
                                    if (zz == side - 1) positiveZ++;
                                    if (y == side - 1) positiveY++;
                                    if (x == 0) negativeX++;
                                    if (zz == 0) negativeZ++;
                                }
                            }
                        }
                    }
                    // Repaint a new object for idempotence, and repaint the exact control with reversed geometric order to catch hidden dependencies.
                    var repeat = NewChunk(c, hosts);
                    int beforeRepeat = Convert.ToInt32(generationField.GetValue(generator));
                    generator.PaintChunk(repeat);
                    int repeatDelta = Convert.ToInt32(generationField.GetValue(generator)) - beforeRepeat;
                    byte[] repeatBytes = codec.CaptureStable(repeat).Encode();
                    // Each repeat paint must also leave the counter unchanged.
                    if (repeatDelta != 0 || !BytesEqual(bytes, repeatBytes)) throw new InvalidOperationException("Sky seam payload was not deterministic across repeat paints.");
                    string key = $"{c.X},{c.Y},{c.Z}";
                    expectedByKey[key] = bytes;
                    output.Add(new Row { kind = "seam", x = c.X, y = c.Y, z = c.Z, painted = painted, actualHash = Hash(bytes), expectedHash = Hash(bytes), repeatHash = Hash(repeatBytes), matched = true, matchedCells = same, expectedCells = expected, nativeGenerationDelta = generationDelta, positiveXFace = positiveX > 0, positiveZFace = positiveZ > 0, positiveYFace = positiveY > 0, negativeXFacePositive = negativeX > 0, negativeZFacePositive = negativeZ > 0 });
                    measured.seamRows++;
                    measured.positiveSeamCells += expected;
                }
                // The second pass paints fresh chunks in the opposite order to the first and
                // requires byte-identical payloads, catching state carried from one paint into the
                // next.
                for (int i = coordinates.Count - 1; i >= 0; i--)
                {
                    var c = coordinates[i];
                    var replay = NewChunk(c, hosts);
                    int before = Convert.ToInt32(generationField.GetValue(generator));
                    generator.PaintChunk(replay);
                    if (Convert.ToInt32(generationField.GetValue(generator)) - before != 0) throw new InvalidOperationException("Reversed seam replay invoked native generation.");
                    string key = $"{c.X},{c.Y},{c.Z}";
                    if (!expectedByKey.TryGetValue(key, out byte[] expected) || !BytesEqual(expected, codec.CaptureStable(replay).Encode())) throw new InvalidOperationException("Sky seam payload differed when chunk order was reversed.");
                }
                // seed and front both name the anchor row; up names the +Z neighbour, not the +Y
                // one.
                Row seed = null, right = null, front = null, up = null;
                foreach (var row in output)
                {
                    if (row.kind != "seam") continue;
                    if (row.x == left.X && row.y == left.Y && row.z == left.Z) seed = front = row;
                    if (row.x == left.X + 16 && row.y == left.Y && row.z == left.Z) right = row;
                    if (row.x == left.X && row.y == left.Y && row.z == left.Z + 16) up = row;
                }
                // Each shared face must have sky cells on both sides: the anchor's +X layer and
                // the X neighbour's -X layer, and likewise for Z.
                if (seed == null || right == null || front == null || up == null || !seed.positiveXFace || !right.negativeXFacePositive || !front.positiveZFace || !up.negativeZFacePositive) throw new InvalidOperationException("Shared +X and +Z chunk faces did not both provide positive same-policy cells.");
                right.sharedXFacePositive = true;
                up.sharedZFacePositive = true;
                // Reaching this line always means four seam rows were recorded; the check also
                // demands at least one expected cell across them.
                if (measured.seamRows != 4 || measured.positiveSeamCells == 0) throw new InvalidOperationException("Sky seam sample did not produce positive same-policy cells.");
                // Ordinal comparison puts rejected-owner rows first, then seam, then staged, each
                // ordered by x, z, y, so runs in either direction serialise rows in the same
                // order.
                output.Sort((a, b) =>
                {
                    int kind = string.CompareOrdinal(a.kind, b.kind);
                    if (kind != 0) return kind;
                    if (a.x != b.x) return a.x.CompareTo(b.x);
                    if (a.z != b.z) return a.z.CompareTo(b.z);
                    return a.y.CompareTo(b.y);
                });
                measured.allMatched = true;
                measured.rows = output.ToArray();
                return JsonUtility.ToJson(measured, true);
            }
            catch (Exception exception)
            {
                // Wraps any failure, including reflection and overflow errors, with the diagnostic
                // prefix, and keeps the original as the inner exception.
                throw new InvalidOperationException("Sky edge diagnostic failed: " + exception.Message, exception);
            }
            finally
            {
                // Runs on success and on failure: it restores the counter and destroys every host.
                // Destroy is deferred and used in play mode, while edit-mode runs use
                // DestroyImmediate.
                generationField.SetValue(generator, originalGeneration);
                foreach (var host in hosts) if (host != null)
                    {
                        if (Application.isPlaying) { UnityEngine.Object.Destroy(host); }
                        else UnityEngine.Object.DestroyImmediate(host);
                    }
            }
        }
        /// <summary>
        /// Minimum corner of a 16-cube chunk, in world cells.
        /// </summary>
        private readonly struct Coordinate { public readonly int X, Y, Z; public Coordinate(int x, int y, int z) { X = x; Y = y; Z = z; } }

        /// <summary>
        /// Creates an inactive, hidden host that is never saved. The chunk's position is its
        /// centre, origin plus 8 on each axis, and its 4096 voxels start at default values.
        /// </summary>
        private static VoxelChunk NewChunk(Coordinate c, List<GameObject> hosts)
        {
            var host = new GameObject("IxdeZa sky edge diagnostic chunk") { hideFlags = HideFlags.HideAndDontSave };
            host.SetActive(false);
            hosts.Add(host);
            var chunk = host.AddComponent<VoxelChunk>();
            chunk.position = new Vector3d(c.X + 8, c.Y + 8, c.Z + 8);
            chunk.allowTrees = false;
            chunk.voxels = new Voxel[16 * 16 * 16];
            return chunk;
        }
        /// <summary>
        /// Floors to a multiple of size through double division, so negatives round down: -3 gives
        /// -16 and 17 gives 16, where integer division would give 0 for -3. checked throws on int
        /// overflow.
        /// </summary>
        private static int FloorAligned(int v, int size) { return checked((int)(Math.Floor(v / (double)size) * size)); }
        /// <summary>
        /// Returns up to n indices of content cells in ascending order, fewer if the array holds
        /// less content.
        /// </summary>
        private static int[] FindOccupied(Voxel[] cells, int n)
        {
            var o = new List<int>(n);
            for (int i = 0; i < cells.Length && o.Count < n; i++) if (cells[i].hasContent) o.Add(i);
            return o.ToArray();
        }
        /// <summary>
        /// Linear scan that needs the same definition object as key and a value whose string form
        /// equals key ordinally.
        /// </summary>
        private static bool CodecMapsTo(IDictionary map, VoxelDefinition definition, string key)
        {
            foreach (DictionaryEntry entry in map) if (ReferenceEquals(entry.Key, definition) && string.Equals(Convert.ToString(entry.Value), key, StringComparison.Ordinal)) return true;
            return false;
        }
        /// <summary>
        /// Each call returns a new set with 64 grid words, only the lowest bit of the first set.
        /// Separately made entries therefore encode alike but are different objects.
        /// </summary>
        private static MicroVoxels MakeMicro()
        {
            var micro = new MicroVoxels { gridData = new ulong[64], count = 1, placedInCell = true, isShared = false };
            micro.gridData[0] = 1UL;
            return micro;
        }
        /// <summary>
        /// Compares type, opacity, light, torch light, flags and the red, green and blue fields.
        /// </summary>
        private static bool SameVoxel(Voxel a, Voxel b) { return a.typeIndex == b.typeIndex && a.opaque == b.opaque && a.light == b.light && a.torchLight == b.torchLight && a.GetFlags() == b.GetFlags() && a.red == b.red && a.green == b.green && a.blue == b.blue; }
        /// <summary>
        /// Returns false when either array is null, so two null payloads never count as equal.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b) { if (a == null || b == null || a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
        private static bool BytesEqual(ulong[] a, ulong[] b) { if (a == null || b == null || a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
        /// <summary>
        /// Lowercase hex SHA-256 of 64 characters, used only for the report's hash fields.
        /// </summary>
        private static string Hash(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", string.Empty).ToLowerInvariant(); }
    }
}
