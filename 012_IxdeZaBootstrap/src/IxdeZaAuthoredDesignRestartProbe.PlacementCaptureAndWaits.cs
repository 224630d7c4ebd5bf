/*
 * Captures resident-relocation samples, waits on voxel streaming, and frames and records a
 * screenshot of an authored placement. Each wait is an iterator coroutine. It checks its condition
 * once per frame against Time.realtimeSinceStartup and throws TimeoutException once the shared
 * deadline passes. CapturePlacementScreenshot fits a sphere around the placement's cell bounds and
 * waits for each covering chunk to render. It then surveys camera poses using
 * ArePlacementBoundsInView and CountVisiblePlacementCells, renders the best pose through
 * CaptureGameplayCamera, and restores the camera in a finally block. The Report instance passed in
 * is the shared state, and its fields are filled as the steps run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Snapshots the controller, camera and native resident state at a named stage. Positions
        /// and rotations stay at their defaults when the controller or camera is absent, so
        /// hasController and hasCamera tell whether they are meaningful.
        /// </summary>
        private static IxdeZaAuthoredDesignRestartProbe.ResidentRelocationObservation CaptureResidentSample(
            IxdeZaOfflineCompositionRoot root, string stage, Vector3Int? focus)
        {
            var sample = new IxdeZaAuthoredDesignRestartProbe.ResidentRelocationObservation
            {
                stage = stage, frame = Time.frameCount,
                hasFocus = focus.HasValue, focus = focus.GetValueOrDefault(),
                hasController = root.Controller != null,
                hasCamera = root.Environment != null && root.Environment.cameraMain != null,
                spawnPolicy = CaptureResidentSpawnPolicy(root.Controller),
            };
            if (sample.hasController)
                sample.controllerPosition = root.Controller.transform.position;
            if (sample.hasCamera)
            {
                sample.cameraPosition = root.Environment.cameraMain.transform.position;
                sample.cameraRotation = root.Environment.cameraMain.transform.rotation;
            }
            // The out arguments write straight into the sample's fields, so resident and failure
            // are set whether or not the capture succeeds.
            sample.captured = IxdeZaNativeLightingDrain.TryCaptureResidentObservation(
                root.Environment, out sample.resident, out sample.failure);
            return sample;
        }

        /// <summary>
        /// Wraps a bare position in a Target and forwards every value the inner wait yields. The
        /// using statement disposes the inner iterator even if this one is abandoned early.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<object> WaitForPosition(IxdeZaOfflineCompositionRoot root, Vector3Int position, float deadline)
        {
            var target = new IxdeZaAuthoredDesignRestartProbe.Target { position = position };
            using System.Collections.Generic.IEnumerator<object> wait = WaitForCell(root, target, deadline);
            while (wait.MoveNext()) yield return wait.Current;
        }

        /// <summary>
        /// Yields one frame at a time until the cell's chunk is located and populated. If the
        /// deadline has already passed, it throws on the first MoveNext without yielding.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<object> WaitForCell(IxdeZaOfflineCompositionRoot root, IxdeZaAuthoredDesignRestartProbe.Target target, float deadline)
        {
            while (Time.realtimeSinceStartup < deadline)
            {
                if (TryRead(root, target.position, out VoxelChunk chunk, out int voxelIndex) && chunk.isPopulated) yield break;
                yield return null;
            }
            throw new TimeoutException("Player streaming did not populate authored target at " + target.position + ".");
        }

        private static System.Collections.Generic.IEnumerator<object> CapturePlacementScreenshot(
            IxdeZaOfflineCompositionRoot root,
            IReadOnlyList<VoxelAuthoredDesignPlannedCell> cells,
            string reportPath,
            string phase,
            float deadline,
            IxdeZaAuthoredDesignRestartProbe.Report report)
        {
            // An empty cell list would leave the bounds at their int.MaxValue/MinValue seeds, so
            // it is rejected before any arithmetic.
            Require(cells != null && cells.Count > 0, "Cannot frame an empty authored placement.");
            Camera camera = root.Environment.cameraMain;
            Require(camera != null && !camera.orthographic, "Perspective gameplay camera unavailable for placement capture.");

            // Seeds are the extreme ints so the first cell overwrites every bound.
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            foreach (VoxelAuthoredDesignPlannedCell cell in cells)
            {
                minX = Math.Min(minX, cell.Position.X); minY = Math.Min(minY, cell.Position.Y); minZ = Math.Min(minZ, cell.Position.Z);
                maxX = Math.Max(maxX, cell.Position.X); maxY = Math.Max(maxY, cell.Position.Y); maxZ = Math.Max(maxZ, cell.Position.Z);
            }
            // Integer bounds are the complete occupancy envelope. Fit the whole
            // bounded sphere, including voxel corners invisible from the center.
            var center = new Vector3((float)(((double)minX + maxX + 1.0) * 0.5), (float)(((double)minY + maxY + 1.0) * 0.5), (float)(((double)minZ + maxZ + 1.0) * 0.5));
            // Each cell occupies [p, p+1), hence the +1. For cells with x from 2 to 4, the center
            // is (2+4+1)/2 = 3.5 and the half-extent is 1.5. The center sums in double so int
            // extremes cannot overflow.
            var extents = new Vector3((maxX - (float)minX + 1f) * 0.5f, (maxY - (float)minY + 1f) * 0.5f, (maxZ - (float)minZ + 1f) * 0.5f);
            // Radius is the half-diagonal of the box. A single cell gives about 0.866, and 0.5 is
            // only a floor.
            float radius = Mathf.Max(0.5f, extents.magnitude);
            // Falls back to the screen ratio when the camera reports no aspect. Math.Max keeps a
            // zero screen height from dividing by zero.
            float aspect = camera.aspect > 0f ? camera.aspect : Screen.width / (float)Math.Max(1, Screen.height);
            Require(aspect > 0f && camera.fieldOfView > 0f && camera.fieldOfView < 179f, "Gameplay camera projection cannot safely frame the placement bounds.");
            // Half the vertical field of view. The horizontal half angle is derived through
            // tangents because the two scale by aspect, not linearly.
            float vertical = camera.fieldOfView * Mathf.Deg2Rad * 0.5f;
            float horizontal = Mathf.Atan(Mathf.Tan(vertical) * aspect);
            float limitingHalfAngle = Mathf.Min(vertical, horizontal);
            // A sphere of radius r fits a cone of half angle a at distance r/sin(a), and the 1.15
            // adds margin. With a 60 degree FOV at 16:9, the vertical half angle of 30 degrees
            // limits, so the distance is r/0.5*1.15 = 2.3r.
            float distance = radius / Mathf.Sin(limitingHalfAngle) * 1.15f;
            report.cameraCenterX = center.x; report.cameraCenterY = center.y; report.cameraCenterZ = center.z;
            report.cameraFitRadius = radius; report.cameraDistance = distance;

            // Framing is meaningful only after every chunk holding the
            // placement has rendered; wait once per distinct chunk.
            var renderedChunks = new HashSet<Vector3Int>();
            foreach (VoxelAuthoredDesignPlannedCell cell in cells)
            {
                // Floor division by 16 keeps negative coordinates in the right chunk, for example
                // -1 maps to chunk -1 and not 0. Only the first cell seen in each chunk triggers a
                // wait.
                var probe = new Vector3Int(cell.Position.X, cell.Position.Y, cell.Position.Z);
                var chunkPosition = new Vector3Int(
                    Mathf.FloorToInt(probe.x / 16f),
                    Mathf.FloorToInt(probe.y / 16f),
                    Mathf.FloorToInt(probe.z / 16f));
                if (!renderedChunks.Add(chunkPosition)) continue;
                using System.Collections.Generic.IEnumerator<object> render = WaitForRenderedPosition(root, probe, deadline);
                while (render.MoveNext()) yield return render.Current;
            }
            report.renderedPlacementChunkCount = renderedChunks.Count;

            // Waits for the end of the frame so the survey starts after rendering. The deadline is
            // rechecked because the render waits may have used most of it.
            yield return new WaitForEndOfFrame();
            Require(Time.realtimeSinceStartup < deadline,
                "Shared acceptance deadline elapsed before placement framing.");
            // Saved so the finally block can return the camera to the pose gameplay had before the
            // survey moved it.
            Vector3 originalPosition = camera.transform.position;
            Quaternion originalRotation = camera.transform.rotation;
            var visibilityPoses = new List<IxdeZaAuthoredDesignRestartProbe.VisibilityPoseObservation>();
            // Empty cells are excluded, so a ray stopped at one of these positions counts as an
            // authored blocker.
            var authoredPositions = new HashSet<Vector3Int>(cells.Where(cell => !cell.IsEmpty)
                .Select(cell => new Vector3Int(cell.Position.X, cell.Position.Y, cell.Position.Z)));
            // Shared across every pose so each distinct blocker cell's content is looked up once
            // for the whole survey.
            var blockerKeys = new Dictionary<Vector3Int, string>();
            try
            {
                // -1 means no pose has framed the bounds yet, and it stays -1 if none does.
                int best = -1;
                Vector3 bestPosition = default;
                Quaternion bestRotation = Quaternion.identity;
                int required = 0;
                int cameraCandidates = 0;
                report.visibilitySurveyBestCellCount = -1;
                // Pass 0 tries 4 elevations by 8 azimuths (32 poses) and alone picks the capture
                // pose. Pass 1 tries elevations 5 to 85 degrees by 72 azimuths at 5 degree steps
                // (1224 poses) and only fills the visibilitySurvey diagnostics.
                for (int pass = 0; pass < 2; pass++)
                {
                    // The refinement pass runs only when the coarse best misses the threshold. For
                    // example, with 10 probes the threshold is ceil(2.5) = 3, and a coarse best of
                    // 3 skips it.
                    if (pass == 1 && best >= Math.Max(1, Mathf.CeilToInt(required * 0.25f))) break;
                    float[] elevations = pass == 0
                        ? new[] { 24f, 38f, 52f, 84f }
                        : Enumerable.Range(1, 17).Select(value => value * 5f).ToArray();
                    int azimuthCount = pass == 0 ? 8 : 72;
                    for (int elevationIndex = 0; elevationIndex < elevations.Length; elevationIndex++)
                    for (int azimuthIndex = 0; azimuthIndex < azimuthCount; azimuthIndex++)
                    {
                        Require(Time.realtimeSinceStartup < deadline,
                            "Shared acceptance deadline elapsed during placement visibility survey.");
                        float elevation = elevations[elevationIndex] * Mathf.Deg2Rad;
                        float azimuth = azimuthIndex * (360f / azimuthCount);
                        // In pass 0, 45 degree steps equal azimuth converted to radians, because
                        // 360/8 is 45.
                        float radians = (pass == 0
                            ? azimuthIndex * (Mathf.PI * 0.25f)
                            : azimuth * Mathf.Deg2Rad);
                        // A unit vector on a sphere with y up, so the candidate sits exactly at
                        // the fit distance from the center.
                        var direction = new Vector3(
                            Mathf.Cos(elevation) * Mathf.Cos(radians),
                            Mathf.Sin(elevation),
                            Mathf.Cos(elevation) * Mathf.Sin(radians));
                        Vector3 candidate = center + direction * distance;
                        Quaternion candidateRotation = Quaternion.LookRotation(center - candidate, Vector3.up);
                        camera.transform.SetPositionAndRotation(candidate, candidateRotation);
                        // A pose is skipped before it is counted if any bounds corner falls
                        // outside the viewport margin or clip range.
                        if (!ArePlacementBoundsInView(camera, minX, minY, minZ, maxX, maxY, maxZ, 0.025f)) continue;
                        if (pass == 0) cameraCandidates++;
                        else report.visibilitySurveyCandidateCount++;
                        int visible = CountVisiblePlacementCells(
                            root, cells, report, candidate,
                            authoredPositions, blockerKeys,
                            out int probes, out IxdeZaAuthoredDesignRestartProbe.VisibilityPoseObservation observation);
                        observation.elevation = elevations[elevationIndex];
                        observation.azimuth = azimuth;
                        observation.refinement = pass == 1;
                        visibilityPoses.Add(observation);
                        // The probe set depends only on the cells and report coordinates, so every
                        // pose after the first must report the same count.
                        if (pass == 0) required = probes;
                        else Require(probes == required, "Diagnostic visibility survey changed the probe target set.");
                        if (pass == 1 && visible > report.visibilitySurveyBestCellCount)
                        {
                            report.visibilitySurveyBestCellCount = visible;
                            report.visibilitySurveyBestPosition = candidate;
                            report.visibilitySurveyBestRotation = candidateRotation;
                        }
                        // Strict greater-than keeps the earliest pose among ties.
                        if (pass == 0 && visible > best)
                        {
                            best = visible;
                            bestPosition = candidate;
                            bestRotation = candidateRotation;
                        }
                    }
                    if (pass == 0) report.visibilityLegacyBestCellCount = Math.Max(0, best);
                }
                // At least a quarter of the probed cells, rounded up, and never less than one.
                int requiredVisible = Math.Max(1, Mathf.CeilToInt(required * 0.25f));
                report.visibilityProbeCellCount = required;
                report.visibilityVisibleCellCount = Math.Max(0, best);
                report.visibilityRequiredCellCount = requiredVisible;
                report.visibilityCandidateCount = cameraCandidates;
                report.cameraBoundsInView = cameraCandidates > 0;
                report.visibilityMethod = "native-voxel-raycast-to-unchanged-authored-cell-centers";
                // The pose fields are written only when some pose was framed. Otherwise the
                // Require below throws.
                if (best >= 0)
                {
                    report.cameraPositionX = bestPosition.x;
                    report.cameraPositionY = bestPosition.y;
                    report.cameraPositionZ = bestPosition.z;
                    report.cameraRotationX = bestRotation.x;
                    report.cameraRotationY = bestRotation.y;
                    report.cameraRotationZ = bestRotation.z;
                    report.cameraRotationW = bestRotation.w;
                }
                Require(cameraCandidates > 0, "No gameplay-camera pose safely frames the full authored placement bounds.");

                string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(reportPath));
                Directory.CreateDirectory(outputDirectory);
                string screenshotPath;
                // Retries with a fresh GUID until the name is unused in the report's directory.
                do
                {
                    screenshotPath = Path.Combine(outputDirectory, "authored-design-" + phase + "-" + Guid.NewGuid().ToString("N") + ".png");
                } while (File.Exists(screenshotPath));
                // The stability baseline is read back after the set, so the later comparison uses
                // the transform's own stored values.
                camera.transform.SetPositionAndRotation(bestPosition, bestRotation);
                Vector3 captureStabilityPosition = camera.transform.position;
                Quaternion captureStabilityRotation = camera.transform.rotation;
                Require(Time.realtimeSinceStartup < deadline,
                    "Shared acceptance deadline elapsed before placement capture.");
                // Renders synchronously, so any pose change seen afterward came from the capture
                // itself.
                CaptureGameplayCamera(camera, screenshotPath, aspect, out int width, out int height);
                // Capture restores perspective state but deliberately does not
                // own the camera. The rendered pose must remain unchanged.
                report.cameraPoseStable =
                    (camera.transform.position - captureStabilityPosition).sqrMagnitude <= 1e-8f &&
                    Quaternion.Angle(camera.transform.rotation, captureStabilityRotation) <= 0.01f;
                Require(report.cameraPoseStable, "Gameplay camera pose changed during synchronous evidence capture.");
                Require(Time.realtimeSinceStartup < deadline && File.Exists(screenshotPath),
                    "Gameplay-camera render texture image was not written within the shared acceptance deadline.");
                report.screenshotPath = screenshotPath;
                report.captureMethod = "gameplay-camera-rendertexture";
                report.screenshotPixelWidth = width;
                report.screenshotPixelHeight = height;
                // Checked after the image and report fields are written, so a run that fails the
                // visibility threshold still leaves its evidence.
                Require(best >= requiredVisible,
                    "No framed gameplay-camera pose exposes enough unchanged authored cells to an unobstructed native voxel ray.");
            }
            finally
            {
                // Runs on success, timeout or failed Require alike. The pose list is kept, and the
                // camera is always put back.
                report.visibilityPoses = visibilityPoses.ToArray();
                camera.transform.SetPositionAndRotation(originalPosition, originalRotation);
            }
        }


        /// <summary>
        /// Tests all 8 corners of the cell box, with max+1 because cells are inclusive. Viewport z
        /// is depth, which must lie strictly between the clip planes. x and y must sit inside
        /// [margin, 1-margin], and 0.025 leaves a 2.5% border.
        /// </summary>
        private static bool ArePlacementBoundsInView(Camera camera, int minX, int minY, int minZ, int maxX, int maxY, int maxZ, float margin)
        {
            for (int xi = 0; xi < 2; xi++)
            for (int yi = 0; yi < 2; yi++)
            for (int zi = 0; zi < 2; zi++)
            {
                var corner = new Vector3(xi == 0 ? minX : maxX + 1f, yi == 0 ? minY : maxY + 1f, zi == 0 ? minZ : maxZ + 1f);
                Vector3 viewport = camera.WorldToViewportPoint(corner);
                if (viewport.z <= camera.nearClipPlane || viewport.z >= camera.farClipPlane || viewport.x < margin || viewport.x > 1f - margin || viewport.y < margin || viewport.y > 1f - margin) return false;
            }
            return true;
        }

        /// <summary>
        /// Casts one native voxel ray from the camera to each non-empty cell's center. The cell
        /// counts as visible only when the ray's first hit is that same chunk instance and voxel
        /// index. Misses increment noHit, and any other hit is tallied as an authored or external
        /// blocker.
        /// </summary>
        private static int CountVisiblePlacementCells(IxdeZaOfflineCompositionRoot root, IReadOnlyList<VoxelAuthoredDesignPlannedCell> cells, IxdeZaAuthoredDesignRestartProbe.Report report, Vector3 cameraPosition, HashSet<Vector3Int> authoredPositions, Dictionary<Vector3Int, string> blockerKeys, out int probes, out IxdeZaAuthoredDesignRestartProbe.VisibilityPoseObservation observation)
        {
            probes = 0; int visible = 0;
            observation = new IxdeZaAuthoredDesignRestartProbe.VisibilityPoseObservation { cameraPosition = cameraPosition };
            var blockers = new Dictionary<string, IxdeZaAuthoredDesignRestartProbe.VisibilityBlockerObservation>(StringComparer.Ordinal);
            foreach (VoxelAuthoredDesignPlannedCell cell in cells)
            {
                // && binds tighter than ||, so a cell is skipped when it is empty or when all
                // three coordinates equal the report's x, y and z.
                if (cell.IsEmpty || cell.Position.X == report.x && cell.Position.Y == report.y && cell.Position.Z == report.z) continue;
                var probe = new Vector3Int(cell.Position.X, cell.Position.Y, cell.Position.Z);
                // Throws rather than waiting if the cell's chunk is not already populated, because
                // the survey runs without yielding.
                Require(root.Environment.GetVoxelIndex(
                        new Vector3d(probe.x + 0.5, probe.y + 0.5, probe.z + 0.5),
                        out VoxelChunk probeChunk, out int probeVoxelIndex, false) &&
                    probeChunk != null && probeChunk.isPopulated,
                    "Visibility probe source cell is not in an already streamed native chunk at " + probe + ".");
                Vector3 target = new Vector3(probe.x + 0.5f, probe.y + 0.5f, probe.z + 0.5f);
                Vector3 direction = target - cameraPosition;
                probes++;
                VoxelHitInfo hit = default;
                // The range extends 0.05 past the target center so the ray is not cut short right
                // at the cell it is meant to reach.
                bool connected = root.Environment.RayCast(
                    new Vector3d(cameraPosition.x, cameraPosition.y, cameraPosition.z),
                    direction,
                    ref hit,
                    direction.magnitude + 0.05f);
                // Compared by chunk instance and index because a voxel index alone is only unique
                // within one chunk.
                if (connected && ReferenceEquals(hit.chunk, probeChunk) && hit.voxelIndex == probeVoxelIndex)
                {
                    visible++;
                    continue;
                }
                if (!connected)
                {
                    observation.noHit++;
                    continue;
                }

                // The hit may lie in a different chunk. Floor the actual voxel
                // center and classify by authored identity rather than by the
                // source chunk.
                var sample = checked(new Vector3Int(
                    (int)Math.Floor(hit.voxelCenter.x),
                    (int)Math.Floor(hit.voxelCenter.y),
                    (int)Math.Floor(hit.voxelCenter.z)));
                // Authored means the hit cell is one of the non-empty planned positions.
                bool authored = authoredPositions.Contains(sample);
                if (authored) observation.authoredBlockers++;
                else observation.externalBlockers++;
                // Resolve content only once per distinct native blocker cell.
                if (!blockerKeys.TryGetValue(sample, out string blockerKey))
                {
                    // Cells whose content cannot be read share the placeholder key.
                    blockerKey = TryReadCurrentVoxel(root, sample, out _, out string candidate, out _, out _)
                        ? candidate
                        : "<unmapped-native-hit>";
                    blockerKeys.Add(sample, blockerKey);
                }
                // The prefix keeps an authored and an external hit with the same content key as
                // separate entries.
                string blockerIdentity = (authored ? "authored:" : "external:") + blockerKey;
                // Sample coordinates and distance come from the first ray that produced this
                // identity in the pose.
                if (!blockers.TryGetValue(blockerIdentity, out IxdeZaAuthoredDesignRestartProbe.VisibilityBlockerObservation blocker))
                {
                    blocker = new IxdeZaAuthoredDesignRestartProbe.VisibilityBlockerObservation
                    {
                        key = blockerKey, authored = authored,
                        sampleX = sample.x, sampleY = sample.y, sampleZ = sample.z,
                        sampleDistance = Mathf.Sqrt(hit.sqrDistance),
                    };
                    blockers.Add(blockerIdentity, blocker);
                }
                blocker.rays++;
            }
            observation.probes = probes; observation.visible = visible;
            // Ordinal ordering makes the blocker list deterministic across runs.
            observation.blockers = blockers.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Value).ToArray();
            return visible;
        }

        /// <summary>
        /// Renders the camera once into a temporary 24-bit-depth texture, reads it back and writes
        /// a PNG. Width is fixed at 1280 and height follows aspect, so 16:9 gives 720.
        /// </summary>
        private static void CaptureGameplayCamera(Camera camera, string path, float aspect, out int pixelWidth, out int pixelHeight)
        {
            // Do not reposition or re-frame.
            pixelWidth = 1280;
            pixelHeight = Mathf.Max(1, Mathf.RoundToInt(pixelWidth / aspect));
            RenderTexture renderTexture = null;
            Texture2D texture = null;
            // Both are saved so the finally block returns them to their prior values even when a
            // step throws.
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture previousTarget = camera.targetTexture;
            try
            {
                renderTexture = new RenderTexture(pixelWidth, pixelHeight, 24, RenderTextureFormat.ARGB32);
                Require(renderTexture.Create(), "Gameplay-camera RenderTexture could not be created.");
                texture = new Texture2D(pixelWidth, pixelHeight, TextureFormat.RGB24, false);
                camera.targetTexture = renderTexture;
                camera.Render();
                // ReadPixels copies from the active render target, so the active target must be
                // set before the read.
                RenderTexture.active = renderTexture;
                texture.ReadPixels(new Rect(0, 0, pixelWidth, pixelHeight), 0, 0);
                texture.Apply();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllBytes(path, texture.EncodeToPNG());
            }
            finally
            {
                camera.targetTexture = previousTarget;
                RenderTexture.active = previousActive;
                // The temporary textures are released and destroyed on every path, including
                // failed creation.
                if (renderTexture != null) { renderTexture.Release(); UnityEngine.Object.Destroy(renderTexture); }
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Same polling as WaitForCell, but the chunk must also be rendered, not just populated.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<object> WaitForRenderedPosition(
            IxdeZaOfflineCompositionRoot root, Vector3Int position, float deadline)
        {
            while (Time.realtimeSinceStartup < deadline)
            {
                if (root.Environment.GetVoxelIndex(
                        new Vector3d(position.x + 0.5, position.y + 0.5, position.z + 0.5),
                        out VoxelChunk chunk, out _, false) &&
                    chunk != null && chunk.isPopulated && chunk.isRendered) yield break;
                yield return null;
            }
            throw new TimeoutException("Ordinary streaming did not render authored placement chunk at " + position + ".");
        }

        /// <summary>
        /// Completes only after the chunk and its neighbourhood pass the settlement check on 5
        /// consecutive polls. Any failing poll resets the count to zero.
        /// </summary>
        private static System.Collections.Generic.IEnumerator<object> WaitForChunkSettled(
            IxdeZaOfflineCompositionRoot root, Vector3Int position, float deadline)
        {
            Require(root.Environment != null, "Environment unavailable for chunk settlement.");
            int stableFrames = 0;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (IsChunkAndNeighbourhoodSettled(root, position))
                {
                    // Checked before yielding, so the wait finishes on the poll that makes the
                    // fifth consecutive pass.
                    if (++stableFrames >= 5) yield break;
                }
                else
                {
                    stableFrames = 0;
                }
                yield return null;
            }
            throw new TimeoutException("Authored target chunk at " + position +
                " did not settle lighting and rendering before deadline.");
        }

    }
}
