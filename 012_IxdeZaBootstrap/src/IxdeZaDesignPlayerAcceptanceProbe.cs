/*
 * An acceptance probe that, when both the report and catalog command-line arguments are given,
 * installs itself after scene load and drives the shipped launch shell like a player would. It
 * creates a creative world, places a brick, paints a drag mask over a 2x2 box with undo, redo and
 * a UI clear, then exports and decodes the design. Start steps the Run coroutine by hand so any
 * exception becomes the report's failure text, writes the JSON report and exits with 0 or 1. Run
 * snapshots four voxels, their chunk revisions, the inventory and the save generation before
 * authoring, then compares them after export to show authoring left the world untouched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    /// <summary>Presses the shipped launch shell with a real player and verifies drag masking and export.</summary>
    public sealed class IxdeZaDesignPlayerAcceptanceProbe : MonoBehaviour
    {
        /// <summary>
        /// Serialized with JsonUtility into the report file; flags are set as checks pass, so a
        /// failed run still shows how far it got.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            /// <summary>
            /// success is set only when Run finishes without throwing; lightingChanged is
            /// informational and does not fail the run.
            /// </summary>
            public bool success, sourceContentUnchanged, inventoryUnchanged, lightingChanged, screenshotsCaptured, expansionVerified, dragSelectionVerified;
            public string failure, pack, package, boxImage, maskImage, sourceDelta;
            /// <summary>
            /// Counts from the decoded export: excluded is the mask length minus included, so for
            /// the expected mask of four entries with two included it is 2.
            /// </summary>
            public int occupied, included, empty, excluded;
            /// <summary>
            /// Equal values mean authoring did not advance the save generation.
            /// </summary>
            public ulong generationBefore, generationAfter;
        }

        /// <summary>
        /// Returns the text after the prefix from the first argument that starts with it, or null
        /// when none does; "--ixdeza-design-player-report=C:\r\report.json" yields
        /// "C:\r\report.json".
        /// </summary>
        private static string Arg(string prefix) { return System.Environment.GetCommandLineArgs().FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal))?.Substring(prefix.Length); }
        /// <summary>
        /// Reads a private instance field by reflection; a missing field or wrong type throws,
        /// which Start records as the failure.
        /// </summary>
        private static T Field<T>(object value, string name) { return (T)value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(value); }
        /// <summary>
        /// Turns a failed check into an exception, so Start records it as the failure and the run
        /// exits with 1.
        /// </summary>
        private static void Require(bool valid, string error) { if (!valid) throw new InvalidOperationException(error); }
        /// <summary>
        /// An empty value counts as absent, so both arguments must carry text for the probe to
        /// install.
        /// </summary>
        private static bool ShouldInstall(string report, string catalog)
        {
            return !string.IsNullOrEmpty(report) && !string.IsNullOrEmpty(catalog);
        }
        /// <summary>
        /// Light and torch light are not compared here; the caller tracks them separately, and
        /// color counts only when the original cell had content.
        /// </summary>
        private static bool SourceContentMatches(
            Voxel before,
            Voxel after,
            uint beforeRevision,
            uint afterRevision)
        {
            return beforeRevision == afterRevision
                   && before.typeIndex == after.typeIndex
                   && before.opaque == after.opaque
                   && before.GetFlags() == after.GetFlags()
                   && (!before.hasContent || before.color.Equals(after.color));
        }

        /// <summary>
        /// Runs after the first scene loads and does nothing unless both arguments are present, so
        /// normal launches get no probe.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!ShouldInstall(
                Arg("--ixdeza-design-player-report="),
                Arg("--ixdeza-design-player-catalog=")))
                return;
            var host = new GameObject("Design player acceptance fixture");
            // Keeps the probe alive if world creation changes scenes.
            DontDestroyOnLoad(host);
            host.AddComponent<IxdeZaDesignPlayerAcceptanceProbe>();
        }

        /// <summary>
        /// C# forbids yield inside a try with a catch, so each MoveNext runs in the try and the
        /// yield happens outside it.
        /// </summary>
        private IEnumerator Start()
        {
            var path = Arg("--ixdeza-design-player-report=");
            var report = new Report();
            var work = Run(report, path);
            while (true)
            {
                object current;
                try { if (!work.MoveNext()) { report.success = true; break; } current = work.Current; }
                catch (Exception error) { report.failure = error.ToString(); break; }
                yield return current;
            }

            work.Dispose();
            // A report path that is not rooted skips writing the file, but the exit code is still
            // requested.
            if (Path.IsPathRooted(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(report, true));
            }

            IxdeZaApplicationExit.Request(report.success ? 0 : 1);
        }

        /// <summary>
        /// Scans y from origin-5 to origin+2 (lowest layer first), then z and x within plus or
        /// minus 4, for a solid support with the cell above it, the cell above that and its +x
        /// neighbour all empty. For origin (10,20,30) with the first hit at y=17, the result is
        /// cell (x,18,z). Offsets of .5 sample voxel centers.
        /// </summary>
        private static bool FindCell(IxdeZaOfflineCompositionRoot root, out Vector3Int cell, out VoxelChunk target, out int index)
        {
            Vector3Int origin = Vector3Int.FloorToInt(root.Controller.transform.position);
            for (int y = origin.y - 5; y <= origin.y + 2; y++)
            {
                for (int z = origin.z - 4; z <= origin.z + 4; z++)
                {
                    for (int x = origin.x - 4; x <= origin.x + 4; x++)
                    {
                        if (root.Environment.GetVoxelIndex(new Vector3d(x + .5, y + .5, z + .5), out var support, out int supportIndex)
                            && support != null && support.isPopulated && support.voxels[supportIndex].hasContent
                            && root.Environment.GetVoxelIndex(new Vector3d(x + .5, y + 1.5, z + .5), out target, out index)
                            && target != null && target.isPopulated && target.voxels[index].isEmpty
                            && root.Environment.GetVoxelIndex(new Vector3d(x + .5, y + 2.5, z + .5), out var above, out int aboveIndex)
                            && above != null && above.isPopulated && above.voxels[aboveIndex].isEmpty
                            && root.Environment.GetVoxelIndex(new Vector3d(x + 1.5, y + 2.5, z + .5), out var beside, out int besideIndex)
                            && beside != null && beside.isPopulated && beside.voxels[besideIndex].isEmpty)
                        {
                            cell = new Vector3Int(x, y + 1, z);
                            return true;
                        }
                    }
                }
            }

            // On a miss the outputs are defaults with index -1, and Run fails.
            cell = default;
            target = null;
            index = -1;
            return false;
        }

        private IEnumerator<object> Run(Report report, string path)
        {
            string catalog = Arg("--ixdeza-design-player-catalog=");
            // Both paths must be absolute so outputs land in the isolated locations given on the
            // command line.
            Require(Path.IsPathRooted(path) && Path.IsPathRooted(catalog), "Absolute isolated report/catalog required.");
            // A batch/headless build produces no screen and cannot capture either required screenshot.
            Require(
                !UnityEngine.Application.isBatchMode && !IxdeZaLaunchGatePolicy.HasExplicitLaunch(System.Environment.GetCommandLineArgs()),
                "Interactive graphics launch without network/identity/other explicit runtime options required.");
            // The catalog must be missing or empty, keeping the new world and the export isolated
            // from earlier runs.
            Require(!Directory.Exists(catalog) || !Directory.EnumerateFileSystemEntries(catalog).Any(), "A fresh empty catalog is required.");
            IxdeZaOfflineCompositionRoot root = null;
            // One 240-second real-time deadline covers finding the root, the shell appearing and
            // world generation.
            float launchDeadline = Time.realtimeSinceStartup + 240f;
            while (root == null && Time.realtimeSinceStartup < launchDeadline)
            {
                root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                yield return null;
            }
            // The root must still be at the launch shell, not already in a world.
            Require(root != null && !root.IsReady, "Normal interactive launch shell required.");
            root.ConfigureInteractiveWorldCatalogForTests(catalog);
            while (root.InteractiveLaunchShell == null && Time.realtimeSinceStartup < launchDeadline) yield return null;
            Require(root.InteractiveLaunchShell != null, "Launch shell initialization timeout.");
            root.InteractiveLaunchShell.RequestNewWorld("Design mask acceptance", IxdeZaBuiltInPack.Isekai, WorldGameplayMode.Creative, true);
            // The private generation-busy check is read by reflection; readiness alone is not
            // enough while generation work remains.
            var busy = typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress", BindingFlags.Instance | BindingFlags.NonPublic);
            while (Time.realtimeSinceStartup < launchDeadline && (!root.IsReady || (bool)busy.Invoke(root, null))) yield return null;
            Require(root.IsReady && !(bool)busy.Invoke(root, null), "Ready/generation timeout: " + root.StatusMessage);
            Require(root.GameplayMode == WorldGameplayMode.Creative, "Creative authority required.");
            report.pack = root.ActivePackId.Value;
            ContentKey brickKey = ContentKey.Parse("built_in:item/brick/block");
            Require(root.GrantCreativeItem(brickKey, 1) == IxdeZaPlayerUiSubmissionStatus.Accepted, root.StatusMessage);
            ContentHandle brick = default;
            Require(root.Content.TryResolve(brickKey, ref brick), "Brick key unavailable.");
            // First throws if the granted brick is in no hotbar slot.
            int brickSlot = Enumerable.Range(0, root.Inventory.HotbarSlotCount)
                .First(index => root.Inventory.GetSlot(index).Item == brick);
            Require(root.TrySelectHotbar(brickSlot), root.StatusMessage);
            Require(FindCell(root, out Vector3Int cell, out VoxelChunk target, out int index), "No loaded supported placement cell.");
            // The placed brick makes cell the one occupied voxel of the box checked after export.
            Require(root.TryPlace(target, index), root.StatusMessage);
            Require(root.TryGrantDesignMarker(), root.StatusMessage);
            var panel = Field<IxdeZaDesignExtractionPanel>(root, "_designPanel");
            var hud = Field<IxdeZaGameplayHud>(root, "_playerUi");
            // Inventory is snapshotted after granting and placing, so the later comparison covers
            // only the authoring steps.
            var inventoryBefore = root.Inventory.Slots.ToArray();
            uint inventoryRevisionBefore = root.Inventory.Revision;
            report.generationBefore = root.SaveGeneration;
            // A 2x2 box in the x-y plane: index 0 holds the brick and index 3 is the opposite
            // corner.
            var cells = new[]
            {
                cell,
                cell + Vector3Int.right,
                cell + Vector3Int.up,
                cell + Vector3Int.right + Vector3Int.up
            };
            var voxels = new Voxel[4];
            var addresses = new VoxelAddress[4];
            var revisions = new uint[4];
            // Records each voxel, its address and its chunk revision for the after-export
            // comparison.
            for (int i = 0; i < 4; i++)
            {
                Require(
                    root.Environment.GetVoxelIndex(new Vector3d(cells[i].x + .5, cells[i].y + .5, cells[i].z + .5), out var chunk, out int voxelIndex)
                    && root.TryGetAddress(chunk, voxelIndex, out addresses[i]),
                    "Full box must be loaded.");
                voxels[i] = chunk.voxels[voxelIndex];
                revisions[i] = root.GetChunkRevision(addresses[i]);
            }

            Require(root.OpenDesignExtractionPanel(), "Open form before corners failed.");
            Require(!root.DesignExtraction.HasSelection, "Drag selection must start empty.");

            // Screenshots go next to the report; a frame and an end-of-frame wait let the opened
            // form render before capture.
            report.boxImage = Path.Combine(Path.GetDirectoryName(path), "box.png");
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(report.boxImage);
            yield return new WaitForEndOfFrame();
            // Two frames let edit mode take effect; the HUD must then stop suppressing gameplay
            // input.
            panel.RequestEditInGame();
            yield return null;
            yield return null;
            Require(root.IsDesignMaskEditing && !hud.GameplayInputSuppressed, "Edit mode did not release UI capture.");
            // The private bounds validator is wrapped as the loaded-bounds check each paint call
            // receives.
            var loadedBounds = typeof(IxdeZaOfflineCompositionRoot).GetMethod(
                "ValidateLoadedDesignBounds",
                BindingFlags.Instance | BindingFlags.NonPublic);
            System.Func<Vector3Int, Vector3Int, string> allLoaded = (minimum, maximum) =>
                (string)loadedBounds.Invoke(root, new object[] { minimum, maximum });
            // Two single-cell strokes at opposite corners give a bounding volume of 4 with only 2
            // included, so the gap cells must stay excluded.
            Require(root.DesignExtraction.TryPaintSelection(cells[0], cells[0], true, allLoaded), "First stroke failed.");
            Require(root.DesignExtraction.TryPaintSelection(cells[3], cells[3], true, allLoaded), "Disjoint stroke failed.");
            Require(root.DesignExtraction.SelectionVolume == 4
                    && root.DesignExtraction.IncludedCellCount == 2
                    && !root.DesignExtraction.IsIncluded(cells[1])
                    && !root.DesignExtraction.IsIncluded(cells[2]),
                "Disjoint gap must remain excluded.");
            // Undo drops the second stroke, shrinking the volume to the single first cell; redo
            // restores the volume of 4.
            Require(root.DesignExtraction.TryUndoSelection() && root.DesignExtraction.SelectionVolume == 1, "Stroke undo failed.");
            Require(root.DesignExtraction.TryRedoSelection() && root.DesignExtraction.SelectionVolume == 4, "Stroke redo failed.");
            // A full stroke from corner 0 to corner 3 includes all four cells.
            Require(root.DesignExtraction.TryPaintSelection(cells[0], cells[3], true, allLoaded) && root.DesignExtraction.IncludedCellCount == 4, "Full cuboid stroke failed.");
            // Subtracting cells 1 and 2 leaves corners 0 and 3 included; the undo and redo that
            // follow leave that result in place.
            Require(root.DesignExtraction.TryPaintSelection(cells[1], cells[1], false, allLoaded), "Subtract first cell failed.");
            Require(root.DesignExtraction.TryPaintSelection(cells[2], cells[2], false, allLoaded), "Subtract second cell failed.");
            Require(root.DesignExtraction.TryUndoSelection() && root.DesignExtraction.TryRedoSelection(), "Undo/redo failed.");
            report.dragSelectionVerified = true;
            Require(root.OpenDesignExtractionPanel(), "Reopen mask form failed.");
            // Reset through the panel clears every included cell, and its undo must bring back
            // exactly the two corners.
            panel.ResetSelection();
            Require(root.DesignExtraction.IncludedCellCount == 0, "UI clear failed.");
            panel.UndoSelection();
            Require(root.DesignExtraction.IncludedCellCount == 2, "UI clear undo failed.");
            // Single throws unless exactly one field named DesignName exists, inactive ones
            // included.
            panel.GetComponentsInChildren<InputField>(true)
                .Single(field => field.name == "DesignName").text = "Windows masked brick";
            report.maskImage = Path.Combine(Path.GetDirectoryName(path), "mask.png");
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(report.maskImage);
            yield return new WaitForEndOfFrame();
            // Submit starts the export; the wait ends when exporting stops or after 30 seconds.
            panel.Submit();

            float exportDeadline = Time.realtimeSinceStartup + 30f;
            while (root.DesignExtraction.IsExporting && Time.realtimeSinceStartup < exportDeadline)
                yield return null;
            string exported = root.DesignExtraction.ExportedPath;
            Require(!string.IsNullOrEmpty(exported) && File.Exists(exported), "Export failed: " + root.DesignExtraction.Status);
            byte[] bytes = File.ReadAllBytes(exported);
            var document = VoxelDesignCodec.Decode(bytes);
            // The decoded mask must be exactly corners 0 and 3 included, matching the painted
            // result.
            Require(document.IncludedCells.SequenceEqual(new[] { true, false, false, true }), "Mask mismatch.");
            report.occupied = document.Cells.Count;
            report.empty = document.EmptyCells.Count(value => value);
            report.included = document.IncludedCells.Count(value => value);
            report.excluded = document.IncludedCells.Count - report.included;
            // Expected three states: one occupied cell (the brick), one included empty cell and
            // two excluded cells.
            Require(report.occupied == 1 && report.empty == 1 && report.excluded == 2, "Three-state export mismatch.");
            ContentHandle decoded = default;
            // The stored voxel key must resolve back through the content registry.
            Require(root.Content.TryResolve(document.Cells[0].Voxel, ref decoded), "Stable voxel key did not resolve.");
            // Both the inventory revision and every slot must match the snapshot.
            report.inventoryUnchanged = root.Inventory.Revision == inventoryRevisionBefore
                && root.Inventory.Slots.SequenceEqual(inventoryBefore);
            // Starts true and is ANDed per cell; lighting is ORed separately and does not affect
            // the final check.
            report.sourceContentUnchanged = true;
            for (int i = 0; i < 4; i++)
            {
                Require(
                    root.Environment.GetVoxelIndex(new Vector3d(cells[i].x + .5, cells[i].y + .5, cells[i].z + .5), out var chunk, out int voxelIndex),
                    "Source unloaded.");
                var voxel = chunk.voxels[voxelIndex];
                uint revision = root.GetChunkRevision(addresses[i]);
                report.sourceContentUnchanged &= SourceContentMatches(
                    voxels[i],
                    voxel,
                    revisions[i],
                    revision);
                report.lightingChanged |= voxels[i].light != voxel.light || voxels[i].torchLight != voxel.torchLight;
                // The diagnostic line is added for any difference, including light-only changes
                // that SourceContentMatches ignores.
                if (!voxel.Equals(voxels[i]) || revision != revisions[i])
                    report.sourceDelta += $"Cell {cells[i]}: type {voxels[i].typeIndex}->{voxel.typeIndex}, opaque {voxels[i].opaque}->{voxel.opaque}, flags {voxels[i].GetFlags()}->{voxel.GetFlags()}, rgb {voxels[i].color}->{voxel.color}, light {voxels[i].light}->{voxel.light}, torch {voxels[i].torchLight}->{voxel.torchLight}, revision {revisions[i]}->{revision}; ";
            }
            report.generationAfter = root.SaveGeneration;
            // The exported bytes are copied beside the report and the catalog copy is deleted.
            report.package = Path.Combine(Path.GetDirectoryName(path), "player-export.wndesign");
            File.WriteAllBytes(report.package, bytes);
            File.Delete(exported);
            // Screenshot files are checked only here, after export, rather than right after each
            // capture.
            report.screenshotsCaptured = File.Exists(report.boxImage) && File.Exists(report.maskImage);
            // Final gate: source voxels, inventory and save generation must all be unchanged, with
            // the per-cell delta as the error.
            Require(report.sourceContentUnchanged && report.inventoryUnchanged && report.generationBefore == report.generationAfter,
                "Authoring mutated source/inventory/save: " + report.sourceDelta);
        }
    }
}
