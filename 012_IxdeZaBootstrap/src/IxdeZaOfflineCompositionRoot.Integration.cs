using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using Vector3d = VoxelPlay.Vector3d;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The composition root's seams toward the other game layers and its serviced stations: the
    /// crafting-station hand, the story scenes waiting for their cast, the far land and the
    /// generated structures drawn in it.
    /// </summary>
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        #region Crafting stations
        /// <summary>
        /// Finishes a hand at a station: cancels when the player has walked off the bench or the
        /// pack that owned it is gone, otherwise spends the materials through the same crafting
        /// authority a direct request uses — the only place anything is charged.
        /// </summary>
        private void ServiceStationWork()
        {
            if (!_stationWork.IsWorking)
            {
                if (_stationWorkMotion != null)
                {
                    StopStationMotion();
                }

                return;
            }

            // The bench the dialog opened on comes from the pack that owned it; if that pack is
            // gone (a switch during the hand) there is nothing left to charge against.
            ResolvedCraftingRecipeDefinition recipe;
            if (!IsReady
                || controller == null
                || _activePack == null
                || _craftingAuthority == null
                || _inventory == null
                || !_activePack.TryGetCraftingRecipe(_stationWork.Work, out recipe))
            {
                _stationWork.Cancel();
                return;
            }

            // Reach is compared squared, so 2.5 units from where the work began, with no square
            // root.
            const float StationReachSquared = 2.5f * 2.5f;
            Vector3 drift = controller.transform.position - _stationWorkAt;
            if (drift.sqrMagnitude > StationReachSquared)
            {
                _stationWork.Cancel();
                // The remaining count is cleared so walking off also ends a repeated run.
                _stationWorkRemaining = 0;
                SetRejectedStatus("Đã dừng làm vì bạn rời bàn. Nguyên liệu còn nguyên.");
                Debug.Log("IXDEZA_STATION work cancelled reason=left");
                return;
            }

            // Real time keeps the work timer running when the game time scale changes.
            double now = Time.realtimeSinceStartupAsDouble;
            if (!_stationWork.TryFinish(now))
            {
                // A quiet progress line so a long hand does not leave the bar unexplained.
                if (Time.realtimeSinceStartup - _stationWorkNoteAt
                    >= 0.5f)
                {
                    _stationWorkNoteAt = Time.realtimeSinceStartup;
                    _statusMessage = "Đang làm tại bàn… "
                        + Mathf.RoundToInt(_stationWork.Progress(now) * 100f) + "%";
                }

                return;
            }

            // Force the nearby-station scan to run again before checking the bench.
            _nearStationsAt = -10f;
            float distance;
            ItemCatalogEntry resultEntry = default(ItemCatalogEntry);
            if (!TryFindNearStation(recipe.RequiredStation, out distance)
                || !_itemCatalog.TryGet(recipe.ResultItem, ref resultEntry))
            {
                SetRejectedStatus(
                    "Không hoàn thành được: bàn nghề không còn ở gần. Nguyên liệu còn nguyên.");
                return;
            }

            CraftingTransactionResult result = _craftingAuthority.TryCraft(
                _actor,
                _stationWork.Work,
                default(ContentHandle),
                0,
                recipe.RequiredStation,
                1,
                distance,
                _inventory.Revision,
                resultEntry.MaximumStack,
                0,
                null,
                0);
            Debug.Log("IXDEZA_STATION work finished recipe="
                + _content.GetDeclaration(_stationWork.Work).Key
                + " accepted=" + result.IsAccepted);
            // The inventory changes only when the craft is accepted with a snapshot; a refusal
            // leaves it as it was.
            if (!result.IsAccepted || result.InventorySnapshot == null)
            {
                SetRejectedStatus("Không thể chế tạo: " + result.Message);
                return;
            }

            ApplyInventory(result.InventorySnapshot);
            ContentKey resultKey = _content.GetDeclaration(recipe.ResultItem).Key;
            string resultLabel = BuiltInItemPresentationNames.TryGet(resultKey, true, out string itemName)
                ? itemName
                : resultKey.Value;
            CompleteAcceptedAction("Đã làm xong " + recipe.ResultQuantity + " × " + resultLabel + "."
                + AwardBenchMastery(result, _stationWork.Work, recipe.ResultQuantity));

            // Start the next cycle when more were asked for; the count is cleared first so a
            // refused start ends the run.
            if (_stationWorkRemaining > 0)
            {
                // With three more asked for, the next cycle keeps two; after the last cycle the
                // count stays zero.
                int remaining = _stationWorkRemaining - 1;
                _stationWorkRemaining = 0;
                if (StartStationWork(_stationWork.Work, recipe))
                {
                    _stationWorkRemaining = remaining;
                }
            }
        }

        /// <summary>
        /// Uses a serviced station block, if the struck voxel is one: the station is either
        /// studied or opens the crafting page at that station.
        /// </summary>
        private bool TryUseStation(VoxelPlay.VoxelChunk chunk, int voxelIndex)
        {
            // With no station contents there is nothing to match, so the voxel read is skipped.
            if (_playerUi == null || StationContents.Count == 0)
            {
                return false;
            }

            VoxelAddress itemAt;
            VoxelValue itemStruck;
            if (!TryGetAddress(chunk, voxelIndex, out itemAt)
                || !VoxelCallers.TryRead(itemAt, out itemStruck)
                || itemStruck.IsEmpty
                || !StationContents.Contains(itemStruck.Content))
            {
                return false;
            }

            // Force the nearby-station scan to run again.
            _nearStationsAt = -10f;
            // Studying uses up the strike, and the crafting page is not opened.
            if (TryStudyStation(_content.GetDeclaration(itemStruck.Content).Key))
            {
                return true;
            }

            NoteStationUsed(itemAt, itemStruck.Content);
            _playerUi.OpenCraftingAt(_content.GetDeclaration(itemStruck.Content).Key);
            Debug.Log("IXDEZA_STATION used content=" + _content.GetDeclaration(itemStruck.Content).Key);
            return true;
        }

        #endregion

        /// <summary>Whether a story scene is waiting for its cast.</summary>
        public bool IsStorySceneWaiting
        {
            get { return _storyScene != null; }
        }

        /// <summary>
        /// Opens a story scene at once when its cast is present, otherwise holds it while its
        /// figures are called in; the held scene opens once they are gathered or after the
        /// gathering ceiling.
        /// </summary>
        private void OpenStoryScene(
            WorldDialogueSequence scene,
            Func<ContentKey, string> speakerName,
            System.Action read = null,
            Func<ContentKey, string> speakerRole = null)
        {
            // A scene offered while a dialogue is open is ignored, not queued.
            if (scene == null || IsDialogueOpen)
            {
                return;
            }

            if (_storyScene != null)
            {
                // Only one scene waits at a time; another offered meanwhile is not opened.
                return;
            }

            string missing;
            if (GatherStoryCast(scene, false, out missing))
            {
                OpenDialogue(scene, speakerName, read, speakerRole);
                return;
            }

            _storyScene = scene;
            _storySceneName = speakerName;
            _storySceneRole = speakerRole;
            _storySceneRead = read;
            // Kept so the scene can be dropped if the player changes dimension while it waits.
            _storySceneDimension = ActiveDimension;
            _storySceneSince = Time.realtimeSinceStartup;
            // Reset so the first wait reason is always logged.
            _storySceneWaitLogged = null;
        }

        /// <summary>
        /// Re-checks a waiting scene once a frame: drops it when the dimension changed under it,
        /// keeps calling its figures in, and opens it once nothing else holds the window and the
        /// cast is there.
        /// </summary>
        private void ServiceStoryScene()
        {
            if (_storyScene == null)
            {
                return;
            }

            // A scene waiting across a change of dimension is dropped.
            if (ActiveDimension != _storySceneDimension)
            {
                DropStoryScene("left the place");
                return;
            }

            // The check waits while anything else holds the window. Figures are not called
            // meanwhile, yet the 45 s keeps counting from when the scene was held.
            if (IsDialogueOpen
                || IsTravelArrivalHeld
                || _travelVeilActive
                || _playerUi != null && _playerUi.InputCaptured)
            {
                return;
            }

            // After 45 s only figures absent from the world are let through. A figure that exists
            // but has not arrived still holds the scene.
            bool giveUp = Time.realtimeSinceStartup - _storySceneSince >= 45f;
            string missing;
            if (!GatherStoryCast(_storyScene, giveUp, out missing))
            {
                // Logged only when the missing text changes. The text carries the rounded
                // distance, so a walking figure logs about once a metre.
                if (_storySceneWaitLogged != missing)
                {
                    _storySceneWaitLogged = missing;
                    Debug.Log("IXDEZA_STORY scene=" + _storyScene.Key + " waits for " + missing);
                }

                return;
            }

            // Copied out first because DropStoryScene clears these fields; a null reason drops the
            // scene without logging it.
            WorldDialogueSequence scene = _storyScene;
            Func<ContentKey, string> speakerName = _storySceneName;
            Func<ContentKey, string> speakerRole = _storySceneRole;
            System.Action read = _storySceneRead;
            DropStoryScene(null);
            OpenDialogue(scene, speakerName, read, speakerRole);
        }

        private void DropStoryScene(string why)
        {
            if (why != null && _storyScene != null)
            {
                Debug.Log("IXDEZA_STORY scene=" + _storyScene.Key + " dropped: " + why);
            }

            _storyScene = null;
            _storySceneName = null;
            _storySceneRole = null;
            _storySceneRead = null;
        }

        /// <summary>
        /// Calls a scene's cast: a figure nearby that cannot join is left where it stands, a figure
        /// close by and in sight counts as present, and any other figure that can join is walked to
        /// a free spot in the player's sight. Returns whether the whole cast is present. With giveUp,
        /// figures not in the world at all are let through; the first figure still missing is
        /// reported.
        /// </summary>
        private bool GatherStoryCast(WorldDialogueSequence scene, bool giveUp, out string missing)
        {
            missing = null;
            // With no player controller the whole cast counts as present.
            if (controller == null)
            {
                return true;
            }

            List<ContentKey> cast = IsekaiFigures.StoryCastOf(scene);
            Vector3 player = controller.transform.position;
            // Without a camera the eye is put 0.7 above the player's position.
            Vector3 eye = environment != null && environment.cameraMain != null
                ? environment.cameraMain.transform.position
                : player + Vector3.up * 0.7f;
            var taken = new List<Vector3>();
            foreach (ContentKey speaker in cast)
            {
                IxdeZaFigure shown = null;
                float shownDistance = float.MaxValue;
                // When several figures share a speaker, the one nearest the player on the flat
                // stands for it.
                foreach (IxdeZaFigure figure in _figures)
                {
                    if (figure == null || figure.Speaker != speaker)
                    {
                        continue;
                    }

                    float distance = Flat(figure.transform.position - player);
                    if (distance < shownDistance)
                    {
                        shownDistance = distance;
                        shown = figure;
                    }
                }

                // Such a figure is counted as present, not missing. A figure that cannot join and
                // is farther than 30 falls through and is reported missing.
                if (shown != null && !shown.CanJoinScene
                    && shownDistance <= 30f)
                {
                    // A nearby figure that cannot join right now is left where it stands.
                    continue;
                }

                // A close figure out of sight is not counted yet and falls through to be called to
                // a spot in sight.
                if (shown != null && shownDistance <= 9f)
                {
                    // A figure already standing in sight close by needs no calling.
                    if (StoryCastInSight(eye, shown.transform.position + Vector3.up * OpeningMonologueAt))
                    {
                        continue;
                    }
                }

                if (shown != null && shown.CanJoinScene)
                {
                    Vector3 place;
                    if (!TryFindStoryCastSpot(eye, taken, out place))
                    {
                        // No free floor in the player's sight: stand the figure on the nearest
                        // walkable tile in front of the player.
                        Vector3 ahead = environment != null && environment.cameraMain != null
                            ? environment.cameraMain.transform.forward
                            : controller.transform.forward;
                        ahead.y = 0.0f;
                        place = NearestStandingSpot(
                            player + (ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward) * 2.2f);
                        Debug.Log("IXDEZA_STORY scene=" + scene.Key
                            + " no free floor in sight for " + speaker);
                    }

                    // The spot is claimed even when joining fails, so later figures in this pass
                    // do not pick it.
                    taken.Add(place);
                    if (shown.JoinScene(place))
                    {
                        // The player turns toward the first figure called in.
                        if (taken.Count == 1)
                        {
                            FaceStoryCast(place);
                        }

                        Debug.Log("IXDEZA_STORY scene=" + scene.Key + " called " + speaker
                            + " from " + Mathf.RoundToInt(shownDistance) + " m to " + place);
                        continue;
                    }
                }

                if (giveUp && shown == null)
                {
                    Debug.LogWarning("IXDEZA_STORY scene=" + scene.Key + " goes on without " + speaker
                        + " (not in the world after 45 s)");
                    continue;
                }

                // Only the first missing speaker is reported, but the loop goes on so the rest are
                // still called.
                if (missing == null)
                {
                    missing = speaker.Value + (shown != null
                        ? " (" + Mathf.RoundToInt(shownDistance) + " m)"
                        : " (not in the world)");
                }
            }

            return missing == null;
        }

        /// <summary>
        /// Turns the player toward the cast's meeting point, so the scene stages in front of them.
        /// </summary>
        private void FaceStoryCast(Vector3 place)
        {
            if (controller == null)
            {
                return;
            }

            Vector3 aim = place - controller.transform.position;
            aim.y = 0.0f;
            // Aims shorter than 0.1 on the flat are skipped, because LookRotation has no direction
            // to turn to.
            if (aim.sqrMagnitude < 0.01f)
            {
                return;
            }

            controller.transform.rotation = Quaternion.LookRotation(aim.normalized);
            controller.UpdateLook();
        }

        /// <summary>Whether a line runs from the eye to the point without hitting a voxel.</summary>
        private bool StoryCastInSight(Vector3 eye, Vector3 point)
        {
            if (environment == null || !environment.initialized)
            {
                // With no initialised world nothing can block, so everything counts as in sight.
                return true;
            }

            Vector3 offset = point - eye;
            float length = offset.magnitude;
            // Points within half a unit of the eye count as seen.
            if (length < 0.5f)
            {
                return true;
            }

            VoxelPlay.VoxelHitInfo hit = default(VoxelPlay.VoxelHitInfo);
            // The ray stops 0.4 short of the point, so a voxel right at the target does not count
            // as blocking.
            return !environment.RayCast(new Vector3d(eye.x, eye.y, eye.z), offset / length, ref hit,
                length - 0.4f, 3, VoxelPlay.ColliderTypes.OnlyVoxels);
        }

        /// <summary>
        /// A standing spot for a called figure: a walkable floor tile near the player's height at a
        /// bearing from the view direction (0, then left and right, then further round), neither too
        /// close to the player nor to another claimed spot, with a clear line from the eye.
        /// </summary>
        private bool TryFindStoryCastSpot(Vector3 eye, List<Vector3> taken, out Vector3 spot)
        {
            spot = default(Vector3);
            if (environment == null || !environment.initialized || controller == null)
            {
                return false;
            }

            CharacterController box = controller.GetComponent<CharacterController>();
            Vector3 player = controller.transform.position;
            // Feet are the controller's centre minus half its height; without a
            // CharacterController a height of 1.8 is taken.
            float feet = player.y - (box != null ? box.height * 0.5f : 0.9f);
            Transform bearing = environment.cameraMain != null
                ? environment.cameraMain.transform
                : controller.transform;
            Vector3 ahead = bearing.forward;
            ahead.y = 0.0f;
            // Looking straight up or down leaves no flat forward, so world forward stands in.
            if (ahead.sqrMagnitude < 0.0001f)
            {
                ahead = Vector3.forward;
            }

            ahead.Normalize();
            // Bearings nearest the view first; at each bearing, the nearer ranges first.
            float[] ranges = { 2.2f, DropMergeRadius, 3f };
            float[] bearings = { 0f, 40f, -40f, 80f, -80f, 120f, -120f, MealCooldownSeconds };
            foreach (float step in bearings)
                foreach (float range in ranges)
                {
                    Vector3 direction = Quaternion.Euler(0.0f, step, 0.0f) * ahead;
                    Vector3 wanted = player + direction * range;
                    int tileX = Mathf.FloorToInt(wanted.x);
                    int tileZ = Mathf.FloorToInt(wanted.z);
                    // The small lift keeps feet resting exactly on a block top from rounding down
                    // into the block below.
                    int floor = Mathf.FloorToInt(feet + 0.01f);
                    // The player's own floor level is tried first, then one up, then one down.
                    foreach (int rise in new[] { 0, 1, -1 })
                    {
                        int y = floor + rise;
                        var centre = new Vector3d(tileX + 0.5, y + 0.5, tileZ + 0.5);
                        // A spot needs two empty cells to stand in and a voxel beneath.
                        if (!environment.IsEmptyAtPosition(centre)
                            || !environment.IsEmptyAtPosition(new Vector3d(centre.x, centre.y + 1.0, centre.z))
                            || !environment.IsVoxelAtPosition(new Vector3d(centre.x, centre.y - 1.0, centre.z)))
                        {
                            continue;
                        }

                        var candidate = new Vector3(tileX + 0.5f, y, tileZ + 0.5f);
                        bool crowded = false;
                        foreach (Vector3 claim in taken)
                        {
                            // Claimed spots stay at least one unit apart on the flat.
                            if (Flat(claim - candidate) < 1f)
                            {
                                crowded = true;
                                break;
                            }
                        }

                        if (crowded || Flat(candidate - player) < TrailMaxDrift
                            || !StoryCastInSight(eye, candidate + Vector3.up * OpeningMonologueAt))
                        {
                            continue;
                        }

                        spot = candidate;
                        return true;
                    }
                }

            return false;
        }

        #region Distant land

        /// <summary>
        /// Whether the far land is left out for this world at the given level: the answer is kept
        /// per world, dimension, level and view distance, and the ground dimension goes without.
        /// </summary>
        private bool WorldGoesWithoutFarLand(int level)
        {
            // Without a positive level, or when terrain may run past the edge, nothing is left
            // out.
            if (DistantTerrainPastEdge || level <= 0 || environment == null)
            {
                return false;
            }

            VoxelPlay.WorldDefinition world = environment.world;
            ContentKey dimension = ActiveDimension;
            // A cached answer is reused while world, dimension, level and view distance are all
            // unchanged. Any change recomputes it and logs once.
            if (ReferenceEquals(world, _distantTerrainEdgeWorld)
                && dimension == _distantTerrainEdgeDimension
                && level == _distantTerrainEdgeLevel
                && environment.visibleChunksDistance == _distantTerrainEdgeView)
            {
                return _distantTerrainEdged;
            }

            _distantTerrainEdgeWorld = world;
            _distantTerrainEdgeDimension = dimension;
            _distantTerrainEdgeLevel = level;
            _distantTerrainEdgeView = environment.visibleChunksDistance;
            // Only the ground dimension of a loaded world goes without far land.
            bool edged = world != null && dimension == BuiltInWorldPackIds.GroundDimension;
            // Logged once per state change so a drawn horizon or a refused level shows up
            // in the session log.
            Debug.Log("IXDEZA_FAR_LAND world="
                      + (world != null ? world.name : "none")
                      + " dimension=" + dimension
                      + " infinite=" + (world != null && world.infinite)
                      + " extents=" + (world != null ? world.extents : Vector3.zero)
                      + " level=" + level
                      + " drawn=" + !edged);
            _distantTerrainEdged = edged;
            return edged;
        }

        /// <summary>
        /// Takes the player's running far land away before a previewed journey starts, so the
        /// waits while the place is only previewed do not also build far land ahead of the move.
        /// </summary>
        private void PutFarLandAwayForJourney()
        {
            if (!DistantTerrainHoldEnabled || environment == null || !environment.enableSuperChunks)
            {
                return;
            }

            // ApplyDistantTerrainChoice reads this frame stamp to treat this frame and the next as
            // held.
            _farLandAwayFrame = Time.frameCount;
            _farLandOpening = false;
            // Stopped before the level is published so no worker begins between the two steps.
            try
            {
                // The stop flag is set and the token cancelled before the level drops to 0. A
                // failure here is only logged, and the level is still put to 0.
                object manager = SuperChunkManagerField != null ? SuperChunkManagerField.GetValue(environment) : null;
                if (manager != null && SuperChunkWorkerStopField != null && SuperChunkWorkerCancelField != null
                    && SuperChunkWorkerCancelField.GetValue(manager) is CancellationTokenSource source)
                {
                    SuperChunkWorkerStopField.SetValue(manager, true);
                    source.Cancel();
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IXDEZA_FAR_LAND workers not stopped early: " + exception.Message);
            }

            IxdeZaViewDistance.ApplyDistantTerrain(environment, 0);
            Debug.Log("IXDEZA_FAR_LAND put away before the journey");
        }

        /// <summary>
        /// Publishes the distant land's level to the far land of the running session, and keeps
        /// the fog inside the old horizon while that far land is new, so whatever has finished
        /// past the radius eases in instead of appearing in one step.
        /// </summary>
        private void ApplyDistantTerrainChoice()
        {
            // The far land is held through travel veils, arrival holds, structure warm-ups and
            // view waits. It is also held on the frame it was put away for a journey and on the
            // next one.
            bool previouslyHeld = DistantTerrainHoldEnabled && _distantTerrainChoice > 0
                                  && (_travelVeilActive || _travelArrivalHoldActive
                                      || _structureEntryWarmup || _structureEntryViewWait
                                      || Time.frameCount <= _farLandAwayFrame + 1);
            bool edged = WorldGoesWithoutFarLand(_distantTerrainChoice);
            // A held or edged level publishes 0, so no far land is built while the choice itself
            // is kept.
            int liveLevel = previouslyHeld || edged ? 0 : _distantTerrainChoice;
            bool raised = liveLevel > 0 && environment != null && environment.initialized
                          && !environment.enableSuperChunks;
            // Read before the level is applied, so it holds the horizon as it stood;
            // BeginFarLandOpening compares it with the value after the change. It is taken only
            // when super chunks were off, that is, when far land is newly raised.
            Vector4 settledHaze = raised
                ? Shader.GetGlobalVector(VoxelPlayFogDataId)
                : default(Vector4);
            IxdeZaViewDistance.ApplyDistantTerrain(environment, liveLevel);
            if (raised)
            {
                BeginFarLandOpening(settledHaze);
            }
            else if (liveLevel <= 0)
            {
                _farLandOpening = false;
            }

            if (previouslyHeld == _distantTerrainHeld)
            {
                return;
            }

            _distantTerrainHeld = previouslyHeld;
            Debug.Log("IXDEZA_FAR_LAND " + (previouslyHeld ? "held" : "released")
                                             + " level=" + _distantTerrainChoice);
        }

        /// <summary>
        /// Holds the fog at the old horizon when the far land appears after the session began, so
        /// the horizon can ease open once the far land is built.
        /// </summary>
        private void BeginFarLandOpening(Vector4 haze)
        {
            // Cleared first, so any early return leaves no opening running from an earlier call.
            _farLandOpening = false;
            if (!FarLandOpeningEnabled || environment == null || !environment.superChunksActive)
            {
                return;
            }

            Vector4 target = Shader.GetGlobalVector(VoxelPlayFogDataId);
            // Both sides are squared distances. The opening runs only when the new horizon lies
            // beyond the held one by more than one squared unit; otherwise the fog is left as the
            // level set it.
            if (target.x + target.y <= haze.x + haze.y + 1.0f)
            {
                return;
            }

            _farLandOpening = true;
            _farLandHaze = haze;
            _farLandStartedAt = Time.realtimeSinceStartup;
            _farLandOpeningAt = -1.0f;
            _farLandMostQueued = 0;
            _farLandQueueFrame = Time.frameCount;
            // The fog is pinned to the old haze at once. ServiceFarLandOpening keeps reasserting
            // it each frame until the ring is built.
            Shader.SetGlobalVector(VoxelPlayFogDataId, haze);
            Debug.Log("IXDEZA_FAR_LAND haze kept at=" + Mathf.Sqrt(haze.x + haze.y).ToString("F0")
                      + " horizon=" + Mathf.Sqrt(target.x + target.y).ToString("F0"));
        }

        private int FarLandQueued()
        {
            if (SuperChunkManagerField == null || SuperChunkInFlightField == null)
            {
                // -1 means the queue cannot be read; 0 means no manager is running.
                return -1;
            }

            VoxelPlay.SuperChunkManager manager = SuperChunkManagerField.GetValue(environment) as VoxelPlay.SuperChunkManager;
            if (manager == null)
            {
                return 0;
            }

            HashSet<VoxelPlay.SuperChunkKey> queued =
                SuperChunkInFlightField.GetValue(manager) as HashSet<VoxelPlay.SuperChunkKey>;
            return queued != null ? queued.Count : -1;
        }

        private void ServiceFarLandOpening()
        {
            if (!_farLandOpening)
            {
                return;
            }

            if (environment == null || !environment.superChunksActive)
            {
                _farLandOpening = false;
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (_farLandOpeningAt < 0.0f)
            {
                float elapsed = now - _farLandStartedAt;
                // Forty-five seconds is the ceiling: after that the haze opens whether or not the
                // queue has drained. Queue readings start after two seconds and run every ten
                // frames.
                bool built = elapsed >= 45f;
                if (!built && elapsed >= 2f
                    && Time.frameCount - _farLandQueueFrame >= 10)
                {
                    _farLandQueueFrame = Time.frameCount;
                    int queued = FarLandQueued();
                    if (queued > _farLandMostQueued)
                    {
                        _farLandMostQueued = queued;
                    }

                    // The ring counts as built once the in-flight count falls to a twentieth of
                    // its peak. With a peak of 400 that is at most 20. A reading of -1 (fields not
                    // found) never counts as built. If the queue never rose above zero it never
                    // counts either, so only the 45 s ceiling opens the haze.
                    built = queued >= 0 && _farLandMostQueued > 0 && queued * 20 <= _farLandMostQueued;
                }

                if (!built)
                {
                    Shader.SetGlobalVector(VoxelPlayFogDataId, _farLandHaze);
                    return;
                }

                _farLandOpeningAt = now;
                Debug.Log("IXDEZA_FAR_LAND ring stands after=" + elapsed.ToString("F1")
                          + " built=" + _farLandMostQueued);
            }

            // Once the far land stands, the fog eases open over a few seconds.
            var progress = Mathf.Clamp01((now - _farLandOpeningAt) / 5f);
            float hazeEdge = Mathf.Sqrt(_farLandHaze.x);
            float hazeHorizon = Mathf.Sqrt(_farLandHaze.x + _farLandHaze.y);
            float fogDistance = environment.fogDistanceAuto
                ? environment.GetFogAutoDistance()
                : Mathf.Max(1.0f, environment.fogDistance);
            float horizon = Mathf.Max(hazeHorizon, fogDistance);
            float localHorizon = Mathf.Max(hazeEdge, horizon * environment.fogFallOff);
            // Ease-out for the horizon and ease-in (progress squared) for the near edge. With a
            // haze horizon of 150, a horizon of 400 and progress 0.5, the outer edge is already at
            // 337.5 while the near edge has moved only a quarter of its way.
            float eased = 1.0f - (1.0f - progress) * (1.0f - progress);
            float edge = Mathf.Lerp(hazeHorizon, horizon, eased);
            float localEdge = Mathf.Min(edge, Mathf.Lerp(hazeEdge, localHorizon, progress * progress));
            // The fog vector keeps squared distances: x is the near edge squared, and x + y is the
            // horizon squared. The floor on y keeps it positive when the near edge reaches the
            // horizon.
            Shader.SetGlobalVector(VoxelPlayFogDataId, new Vector4(
                localEdge * localEdge,
                Mathf.Max(0.0001f, edge * edge - localEdge * localEdge),
                0.0f,
                0.0f));
            if (progress >= 1.0f)
            {
                _farLandOpening = false;
                Debug.Log("IXDEZA_FAR_LAND haze open horizon=" + fogDistance.ToString("F0"));
            }
        }
        #endregion

        #region Structure silhouettes
        public int StructureFarBlocks
        {
            // Reads 0 until an overlay is attached.
            get { return _structureFarOverlay != null && _structureFar != null ? _structureFar.Blocks : 0; }
        }

        private void ServiceStructureFarLand()
        {
            if (!VoxelGeneratedFarSilhouettes.Enabled || environment == null)
            {
                return;
            }

            // When far land stops, tracking is detached and pending regions are forgotten. The
            // sampler and silhouettes are kept for a later start.
            if (!environment.superChunksActive || !environment.initialized || _backend == null)
            {
                if (_structureFarOverlay != null)
                {
                    if (_structureFarOverlay != null)
                    {
                        _structureFarOverlay.TrackFarSilhouettes(null);
                    }

                    _structureFarOverlay = null;
                    _structureFarRegions.Clear();
                }

                return;
            }

            if (_structureFar == null)
            {
                _structureFar = new VoxelGeneratedFarSilhouettes();
            }

            if (_structureFarSampler == null)
            {
                // The delegate is made once and kept. A fresh method-group delegate each frame
                // would never pass the ReferenceEquals check below and would be reinstalled every
                // frame.
                _structureFarSampler = _structureFar.CreateSampler;
            }

            if (!ReferenceEquals(environment.superChunkSamplerFactory, _structureFarSampler))
            {
                environment.superChunkSamplerFactory = _structureFarSampler;
                Debug.Log("IXDEZA_STRUCTURE_FAR sampler installed");
            }

            // Overlay and world are rechecked only every StructureFarOverlayCheckFrames frames, or
            // at once while no overlay is attached.
            if (_structureFarOverlay == null
                || Time.frameCount - _structureFarOverlayFrame >= StructureFarOverlayCheckFrames)
            {
                _structureFarOverlayFrame = Time.frameCount;
                VoxelGeneratedWriteOverlay overlay = _backend.GeneratedWrites;
                // A new world brings new land types. Detaching the overlay here makes the check
                // below attach it again with a cleared region table.
                if (!ReferenceEquals(environment.world, _structureFarWorld))
                {
                    _structureFarWorld = environment.world;
                    _structureFar.SetLandTypes(VoxelGeneratedFarSilhouettes.LandTypesOf(_structureFarWorld));
                    if (_structureFarOverlay != null)
                    {
                        _structureFarOverlay.TrackFarSilhouettes(null);
                    }

                    _structureFarOverlay = null;
                }

                // The old overlay stops tracking before the new one starts, so only one overlay
                // ever feeds the silhouettes.
                if (!ReferenceEquals(overlay, _structureFarOverlay))
                {
                    if (_structureFarOverlay != null)
                    {
                        _structureFarOverlay.TrackFarSilhouettes(null);
                    }

                    _structureFarOverlay = overlay;
                    _structureFarRegions.Clear();
                    if (overlay != null)
                    {
                        overlay.TrackFarSilhouettes(_structureFar);
                    }
                    else
                    {
                        _structureFar.Clear();
                    }
                }
            }

            RedrawStructureFarLand();
        }

        private void RedrawStructureFarLand()
        {
            float now = Time.realtimeSinceStartup;
            _structureFarChanged.Clear();
            // At most 512 changed columns are taken per frame; any more are left for later frames.
            if (_structureFar.TakeChangedColumns(_structureFarChanged,
                    512) > 0)
            {
                for (int index = 0; index < _structureFarChanged.Count; index++)
                {
                    (int cellX, int cellZ) = _structureFarChanged[index];
                    // Packs the region into one key: region X goes in the high 32 bits and region
                    // Z in the low 32 bits. The cast to uint keeps a negative Z from
                    // sign-extending over the X half. For cells (17, -3), the regions are (2, -1),
                    // so the key is 2 << 32 | 0xFFFFFFFF.
                    long key = ((long)Mathf.FloorToInt(cellX / 8f) << 32)
                               | (uint)Mathf.FloorToInt(cellZ / 8f);
                    // x is the time of the last change in the region and y the time it was first
                    // seen. The first-seen time survives later changes, so the grace below still
                    // runs out.
                    _structureFarRegions[key] = new Vector2(now,
                        _structureFarRegions.TryGetValue(key, out Vector2 seen) ? seen.y : now);
                }
            }

            if (_structureFarRegions.Count == 0)
            {
                return;
            }

            // Only regions quiet for the debounce, or waiting past the grace, redraw, so a site
            // landing in building pieces across adjacent frames redraws once over its whole
            // footprint instead of per piece.
            _structureFarDue.Clear();
            foreach (KeyValuePair<long, Vector2> region in _structureFarRegions)
            {
                // Quiet for a second, or waiting four seconds since the first change.
                if (now - region.Value.x >= 1f
                    || now - region.Value.y >= 4f)
                {
                    _structureFarDue.Add(region.Key);
                }
            }

            if (_structureFarDue.Count == 0)
            {
                return;
            }

            VoxelPlay.SuperChunkManager manager = SuperChunkManagerField != null
                ? SuperChunkManagerField.GetValue(environment) as VoxelPlay.SuperChunkManager
                : null;
            if (manager == null)
            {
                // Without the engine's invalidation verb the far land shows a settled site only
                // where it is already drawn; say so once.
                if (SuperChunkManagerField == null && !_structureFarInvalidateMissing)
                {
                    _structureFarInvalidateMissing = true;
                    Debug.LogWarning("IXDEZA_STRUCTURE_FAR redraw unavailable: the far land shows"
                                     + " a site only where it is drawn after the site settled");
                }

                for (int index = 0; index < _structureFarDue.Count; index++)
                {
                    _structureFarRegions.Remove(_structureFarDue[index]);
                }

                return;
            }

            for (int index = 0; index < _structureFarDue.Count; index++)
            {
                long key = _structureFarDue[index];
                _structureFarRegions.Remove(key);
                // Unpacks the key written above: the high half gives region X, and the low half
                // read back as int gives region Z with its sign. Each region is 8 cells and 128
                // units on a side, so key (2, -1) covers X 256 to 384 and Z -128 to 0.
                double originX = (int)(key >> 32) * 128.0;
                double originZ = (int)(uint)key * 128.0;
                // The vertical span of ±100000 covers every height, so the whole column of the
                // region is redrawn.
                manager.InvalidateRegion(new Vector3d(originX, -100000.0, originZ),
                    new Vector3d(originX + 128.0, 100000.0,
                        originZ + 128.0));
            }

            Debug.Log("IXDEZA_STRUCTURE_FAR redraw regions=" + _structureFarDue.Count
                      + " waiting=" + _structureFarRegions.Count
                      + " blocks=" + _structureFar.Blocks
                      + " reduced=" + _structureFar.ReducedBatches
                      + " pending=" + _structureFar.PendingBatches);
        }

        #endregion

        #region Generated-structure chunk redraws

        /// <summary>
        /// How many chunks generated structures have registered for redraws in this session.
        /// </summary>
        public int StructureGenerationRegisteredChunks
        {
            get { return _structureGenerationRegistered; }
        }

        /// <summary>
        /// Sweeps stray trees out of generated chunks, releases structure chunks in view, and every
        /// few frames gives each ready registered chunk its writes once and redraws the ready chunks
        /// that generated structures changed, skipping those beyond the structure view box while the
        /// sight is free.
        /// </summary>
        private void SweepGeneratedChunkRedraws()
        {
            if (_structureGenerationChunks.Count == 0
                || environment == null || !environment.initialized)
            {
                return;
            }

            if (IxdeZa.Integrations.VoxelPlay4.VoxelGeneratedWriteOverlay.Enabled
                && _backend != null)
            {
                _backend.SweepStrayTreesInGeneratedChunks(4);
            }

            ReleaseStructureChunksInView();

            // Redraws run at most once every 30 frames. The stray-tree sweep and the release of
            // chunks in view still run every frame.
            if (Time.frameCount - _structureGenerationSweepFrame < 30)
            {
                return;
            }

            _structureGenerationSweepFrame = Time.frameCount;
            foreach (ChunkCoord coordinate in _structureGenerationChunks)
            {
                VoxelPlay.VoxelChunk chunk;
                // Chunk coordinates are scaled by 16 to the chunk centre, so coordinate X = -2
                // reads the chunk around X = -24.
                if (environment.GetChunk(
                    new Vector3d((coordinate.X + 0.5) * 16.0,
                        (coordinate.Y + 0.5) * 16.0,
                        (coordinate.Z + 0.5) * 16.0), out chunk, false)
                    && chunk != null && chunk.isPopulated
                    && !chunk.inqueue && chunk.renderState == VoxelPlay.ChunkRenderState.Ready)
                {
                    // A registered chunk made since takes its structure's writes once.
                    if (_backend != null && _structureGenerationRepairedChunks.Add(coordinate)
                        && _backend.TryApplyGeneratedWritesToCreatedChunk(coordinate))
                    {
                        _structureGenerationLateApplied++;
                    }

                    // While the sight is free, chunks beyond the view box are skipped. They stay
                    // registered and are tried again on a later sweep.
                    if (StructureSightFree && IsBeyondStructureViewBox(coordinate))
                    {
                        continue;
                    }

                    environment.ChunkRedraw(chunk, false, true, true, false);
                    _structureGenerationSweepRedraws++;
                }
            }
        }

        #endregion

    }
}
