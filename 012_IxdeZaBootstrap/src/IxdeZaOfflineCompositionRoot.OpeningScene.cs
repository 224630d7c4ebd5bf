/*
 * Runs the scripted opening of the ground dimension, advanced once per frame by ServiceOpening,
 * which reads OpeningStep and hands each step to a helper that opens story scenes and moves to the
 * next step when the scene's completion callback fires. Shared fields carry timing and progress
 * between frames: timestamps where a negative value means not yet stamped, a move counter for the
 * movement tutorial, and flags so each scene opens once. Waking places the player on the family
 * bed, clears the home doorway voxels and shows a screen-space eyelid overlay. ServiceOpeningEyes
 * animates that overlay and removes it. Other helpers react to trades, harvests and homecomings,
 * and build arrow-and-distance guidance text.
 */
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using CoreVoxelAddress = IxdeZa.Core.Kernel.VoxelAddress;
using StructurePlacementSaveState = IxdeZa.Core.Persistence.StructurePlacementSaveState;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        private void ServiceOpening()
        {
            // The eyes run before the dimension check, because ServiceOpeningEyes must still tear
            // the overlay down after the player has left the ground dimension.
            ServiceOpeningEyes();
            // Later helpers such as IsNearVillageField read controller.transform without their own
            // null check, so this guard protects them.
            if (ActiveDimension != BuiltInWorldPackIds.GroundDimension || controller == null) return;
            if (_openingHomecomingPending && !IsTravelArrivalHeld && !_travelVeilActive
                && !IsDialogueOpen && _summoningCard == null
                && (_playerUi == null || !_playerUi.InputCaptured))
            {
                // The flag is cleared before the scene opens, so the homecoming scene opens once.
                // The conditions above only delay it until travel, dialogue, the summoning card
                // and UI capture have all let go.
                _openingHomecomingPending = false;
                OpenStoryScene(IsekaiOpeningContent.CreateHomecomingDialogue(), IsekaiOpeningContent.SpeakerName);
            }
            var step = OpeningStep;
            // Aftermath ends the sequence. Nothing below runs once it is reached.
            if (step == IsekaiOpeningContent.Step.Aftermath) return;
            // A summoning outcome skips straight to Aftermath from any earlier step.
            if (HasSummoningOutcome())
            {
                SetOpeningStep(IsekaiOpeningContent.Step.Aftermath);
                return;
            }
            // Timers are not stamped while travel holds the player, so the waits below count only
            // from true arrival.
            if (IsTravelArrivalHeld || _travelVeilActive) return;
            float now = Time.realtimeSinceStartup;
            if (_openingFirstSeenAt < 0f) _openingFirstSeenAt = now;
            if (_openingStepSince < 0f) _openingStepSince = now;
            // New scenes open only while nothing else holds the player's attention. Steps that
            // must wait for this test it.
            bool free = !IsDialogueOpen && _summoningDialog == null
                        && (_playerUi == null || !_playerUi.InputCaptured);
            switch (step)
            {
                case IsekaiOpeningContent.Step.Waiting:
                    ServiceOpeningWake(now);
                    break;
                case IsekaiOpeningContent.Step.LookAround:
                    ServiceOpeningMovement();
                    break;
                // The sister scene opens when a sister figure is within 4.5 units or
                // OpeningSisterCallsSeconds have passed on this step. While it is open, free is
                // false, so it is not opened a second time.
                case IsekaiOpeningContent.Step.BedroomCall:
                {
                    bool near = TryFindOpeningFigure(IsekaiOpeningContent.SisterSpeaker, out float distance)
                                && distance <= 4.5f;
                    bool called = now - _openingStepSince >= OpeningSisterCallsSeconds;
                    if (free && (near || called))
                        OpenStoryScene(IsekaiOpeningContent.CreateSisterDialogue(),
                            IsekaiOpeningContent.SpeakerName,
                            () =>
                            {
                                SetOpeningStep(IsekaiOpeningContent.Step.StatusHint);
                            });
                    break;
                }
                case IsekaiOpeningContent.Step.StatusHint:
                    ServiceOpeningStatusWindow(free);
                    break;
                // The friend scene opens when the friend is within 4.5 units or any planted field
                // cell is within 9 units. Steps without a case here, such as Household and
                // FieldWork, do nothing in this method.
                case IsekaiOpeningContent.Step.FriendCall:
                {
                    bool near = TryFindOpeningFigure(IsekaiOpeningContent.FriendSpeaker, out float distance)
                                && distance <= 4.5f;
                    if (free && (near || IsNearVillageField(9f)))
                        OpenStoryScene(IsekaiOpeningContent.CreateFriendDialogue(),
                            IsekaiOpeningContent.SpeakerName,
                            () =>
                        {
                            SetOpeningStep(IsekaiOpeningContent.Step.FieldWork);
                        });
                    break;
                }
            }
        }

        /// <summary>
        /// The wake runs in two phases. The first phase retries bed placement each frame. The
        /// second opens the wake monologue once, OpeningMonologueAt seconds after the eyes begin to
        /// open.
        /// </summary>
        private void ServiceOpeningWake(float now)
        {
            if (!_openingWakeStarted)
            {
                ShowOpeningEyes();
                // While the launch shell is up, the 30-second fallback clock keeps restarting, so
                // it counts only from when the shell is gone.
                if (_launchShell != null)
                {
                    _openingFirstSeenAt = now;
                    return;
                }
                bool fellFromSky = TryPlaceOnFamilyBed();
                // When no bed is found, the player wakes in place after 30 seconds. For example, a
                // player first seen at t=10 with no bed wakes at t=40.
                if (!fellFromSky && now - _openingFirstSeenAt < 30f) return;
                if (!fellFromSky)
                    Debug.Log("IXDEZA_OPENING family bed not found; waking where the player stands");
                _openingWakeStarted = true;
                if (HasDayClock) environment.SetTimeOfDay(OpeningWakeHour);
                // Stamping this time starts the lid animation in ServiceOpeningEyes and the
                // countdown to the monologue below.
                _openingEyesOpenedAt = now;
                return;
            }
            if (_openingMonologueOpened
                || now - _openingEyesOpenedAt < OpeningMonologueAt
                || IsDialogueOpen) return;
            _openingMonologueOpened = true;
            OpenDialogue(IsekaiOpeningContent.CreateWakeDialogue(),
                IsekaiOpeningContent.SpeakerName,
                () =>
            {
                // The step advances only when the monologue completes. Only after that does the
                // movement tutorial begin counting.
                SetOpeningStep(IsekaiOpeningContent.Step.LookAround);
                AnnounceSystem("Kiểm tra cá thể... hoàn tất. Thân nhiệt: bình thường. Ký ức: không xác định.");
                AnnounceSystem("Cơ thể vừa hồi phục. Bắt đầu đồng bộ vận động.");
                            });
        }

        /// <summary>
        /// The movement tutorial casts _openingMoves to a Move and lets that case decide when to
        /// call NextOpeningMove.
        /// </summary>
        private void ServiceOpeningMovement()
        {
            if (_playerUi != null && _playerUi.InputCaptured)
            {
                // NaN drops the yaw baseline, so turning done while a menu held input is not
                // counted. The next free frame only sets a new baseline.
                _openingLastYaw = float.NaN;
                return;
            }
            var keyboard = Keyboard.current;
            // Without a player UI, the default binding profile still lets the tutorial read keys.
            var bindings = _playerUi?.InputBindings
                ?? IxdeZaGameplayInputBindingProfile.Default;
            // Any one of the four move keys counts as walking.
            bool heldWalk = keyboard != null
                && (bindings.IsHeld(
                        IxdeZaGameplayInputAction.MoveForward,
                        keyboard)
                    || bindings.IsHeld(
                        IxdeZaGameplayInputAction.MoveLeft,
                        keyboard)
                    || bindings.IsHeld(
                        IxdeZaGameplayInputAction.MoveBack,
                        keyboard)
                    || bindings.IsHeld(
                        IxdeZaGameplayInputAction.MoveRight,
                        keyboard));
            switch ((IsekaiOpeningContent.Move)_openingMoves)
            {
                case IsekaiOpeningContent.Move.Look:
                    float yaw = (environment != null && environment.cameraMain != null
                        ? environment.cameraMain.transform : controller.transform).eulerAngles.y;
                    if (!float.IsNaN(_openingLastYaw))
                        _openingLookTurned += Mathf.Abs(Mathf.DeltaAngle(_openingLastYaw, yaw));
                    _openingLastYaw = yaw;
                    if (_openingLookTurned >= 120f) NextOpeningMove();
                    break;
                case IsekaiOpeningContent.Move.Walk:
                    // Held time adds up across frames even when not continuous. Two separate
                    // one-second walks count as two seconds.
                    if (heldWalk)
                        _openingMoveHeld += Time.deltaTime;
                    if (_openingMoveHeld >= OpeningWalkSeconds) NextOpeningMove();
                    break;
                case IsekaiOpeningContent.Move.Jump:
                    // A single press of the jump binding is enough.
                    if (keyboard != null
                        && bindings.WasPressed(
                            IxdeZaGameplayInputAction.Jump,
                            keyboard))
                        NextOpeningMove();
                    break;
                case IsekaiOpeningContent.Move.Sprint:
                    // Sprint counts only while a move key and sprint are held together, for 1
                    // second in total.
                    if (heldWalk
                        && keyboard != null
                        && bindings.IsHeld(
                            IxdeZaGameplayInputAction.Sprint,
                            keyboard))
                        _openingMoveHeld += Time.deltaTime;
                    if (_openingMoveHeld >= 1f) NextOpeningMove();
                    break;
            }
        }

        private void NextOpeningMove()
        {
            // The counter also selects the next Move in ServiceOpeningMovement.
            _openingMoves++;
            // Held time resets on each advance, so seconds from Walk do not carry into Sprint.
            _openingMoveHeld = 0f;
            Debug.Log("IXDEZA_OPENING move " + _openingMoves + "/" + 4);
            // On the fourth advance the tutorial ends: the step moves to BedroomCall and the
            // doorway is cleared again so the player can leave the room.
            if (_openingMoves < 4) return;
            AnnounceSystem("Đồng bộ vận động: hoàn tất.");
            SetOpeningStep(IsekaiOpeningContent.Step.BedroomCall);
            OpenFamilyDoorway();
            // The sister call opens only if no dialogue is up. It has no callback, because
            // BedroomCall's own case decides when the step ends.
            if (!IsDialogueOpen)
                OpenDialogue(IsekaiOpeningContent.CreateSisterCallDialogue(),
                    IsekaiOpeningContent.SpeakerName,
                    null);
        }

        /// <summary>
        /// With a player UI, the talk waits until the player has opened the Status panel once and
        /// then left it. Without a UI, it opens as soon as the player is free.
        /// </summary>
        private void ServiceOpeningStatusWindow(bool free)
        {
            if (_playerUi == null)
            {
                if (free) OpenOpeningStatusTalk();
                return;
            }
            if (_playerUi.ActivePanel == IxdeZaGameplayPanel.Status)
            {
                // The first frame with the panel open announces and logs once. Later frames just
                // wait for the panel to close.
                if (!_openingStatusSeen)
                {
                    _openingStatusSeen = true;
                    AnnounceSystem("Truy cập bảng trạng thái của cá thể. Một mục chưa thể hiển thị.");
                    Debug.Log("IXDEZA_OPENING status window opened");
                }
                return;
            }
            if (_openingStatusSeen && free) OpenOpeningStatusTalk();
        }

        private void OpenOpeningStatusTalk()
        {
            // This guard matters because the method is called every frame while the step's
            // conditions hold.
            if (IsDialogueOpen) return;
            OpenStoryScene(IsekaiOpeningContent.CreateStatusWindowDialogue(),
                IsekaiOpeningContent.SpeakerName,
                () =>
            {
                // Completing the status talk refills needs and moves the opening to the Household
                // step.
                RefreshOpeningNeeds("Ăn bữa cơm mẹ để sẵn");
                SetOpeningStep(IsekaiOpeningContent.Step.Household);
                            });
        }

        /// <summary>
        /// RefreshOpeningNeeds asks RestoreTalkResource to refill hunger and thirst toward their
        /// maximums, but only those that the profile has. It returns silently when no needs can be
        /// read.
        /// </summary>
        private void RefreshOpeningNeeds(string what)
        {
            if (!TryGetTalkNeeds(out SurvivalNeedsSnapshot needs,
                    out SurvivalNeedsProfile profile))
                return;
            int ate = profile.HasHunger
                ? RestoreTalkResource(profile.HungerResource, needs.MaxHunger) : 0;
            int drank = profile.HasThirst
                ? RestoreTalkResource(profile.ThirstResource, needs.MaxThirst) : 0;
            // The summary is reported only when something was restored. It names both amounts,
            // even when one is zero.
            if (ate > 0 || drank > 0)
                CompleteAcceptedAction(what + ": +" + ate + " no, +" + drank + " nước.");
            Debug.Log("IXDEZA_OPENING needs refreshed ate=" + ate + " drank=" + drank);
        }

        /// <summary>
        /// RefreshOpeningNeeds looks up the chore for the figure's speaker. It returns true only if
        /// a chore dialogue is now open, so the caller knows the talk was taken.
        /// </summary>
        private bool TryOpenOpeningChoreTalk(IxdeZaFigure figure)
        {
            if (figure == null || OpeningStep != IsekaiOpeningContent.Step.Household
                || IsDialogueOpen) return false;
            var chore = IsekaiOpeningContent.ChoreOf(figure.Speaker);
            // OpeningChores is used as bit flags. A chore whose bit is already set, or a speaker
            // with no chore, does not start a talk.
            if (chore == IsekaiOpeningContent.Chore.None
                || (OpeningChores & chore) != IsekaiOpeningContent.Chore.None) return false;
            var dialogue = IsekaiOpeningContent.CreateChoreDialogue(chore);
            if (dialogue == null) return false;
            OpenDialogue(dialogue, IsekaiOpeningContent.SpeakerName,
                () =>
            {
                switch (chore)
                {
                    // The errand is not completed here. It completes later through
                    // NoteOpeningTrade, or at once from OpenOpeningMarket if no market can open.
                    case IsekaiOpeningContent.Chore.Errand:
                        OpenOpeningMarket(figure);
                        break;
                    case IsekaiOpeningContent.Chore.CaringForSick:
                        RefreshOpeningNeeds("Uống thuốc và bát nước chè của chị Lan");
                        AnnounceSystem("Trạng thái 〔Suy nhược sau sốt〕 đã được giải trừ.");
                        CompleteOpeningChore(chore);
                        break;
                    default:
                        // Any other chore counts as done as soon as its dialogue completes.
                        CompleteOpeningChore(chore);
                        break;
                }
                            });
            return IsDialogueOpen;
        }

        private void OpenOpeningMarket(IxdeZaFigure vendor)
        {
            // OpenOpeningMarket uses the active pack's first market.
            ResolvedMarketDefinition market = _activePack != null
                ? FindFirstMarketOrDefault(_activePack.Markets) : null;
            // With no market or no UI, the errand completes at once so the Household step cannot
            // get stuck.
            if (market == null || _playerUi == null)
            {
                CompleteOpeningChore(IsekaiOpeningContent.Chore.Errand);
                return;
            }
            _playerUi.OpenMarket(market.Key,
                vendor != null && vendor.Placement != null
                    ? TalkTargetName(vendor) : "Thím Sáu",
                ActiveDimension == BuiltInWorldPackIds.GroundDimension
                    ? "Chợ làng Bến Giới" : null);
        }

        private void NoteOpeningTrade(
            IxdeZaMarketTradeAction action,
            MarketTradeResult result)
        {
            // A trade counts for the errand only if it is a successful buy of rice seed, in the
            // ground dimension, during Household, while the errand is still open.
            if (result.Status != MarketTradeStatus.Success
                || action.TradeType != MarketTradeType.Buy) return;
            if (action.ItemKey != BuiltInWorldPackIds.RiceSeedItem
                || ActiveDimension != BuiltInWorldPackIds.GroundDimension) return;
            if (OpeningStep != IsekaiOpeningContent.Step.Household
                || (OpeningChores & IsekaiOpeningContent.Chore.Errand) != 0) return;
            CompleteOpeningChore(IsekaiOpeningContent.Chore.Errand);
            _statusMessage = "Đã mua hạt giống lúa cho mẹ.";
        }

        /// <summary>
        /// TryPlaceOnFamilyBed finds the bed offset in the home blueprint and the anchor recorded
        /// for that structure. It fails if either is missing or if the bed cell or the cell two
        /// above it is not loaded, so the caller tries again next frame.
        /// </summary>
        private bool TryPlaceOnFamilyBed()
        {
            var door = IsekaiFigures.FamilyDoor;
            if (!IsekaiVillageBlueprints.TryGetHomeBed(
                    door.Item1, door.Item2, _homeVillageStyle,
                    out ContentKey structure, out var bed,
                    out float _)
                || !TryGetRecordedSiteAnchor(
                    BuiltInWorldPackIds.GroundDimension, structure, out Vector3 anchor))
                return false;
            Vector3 standAt = anchor + new Vector3(bed.Item1, bed.Item2, bed.Item3);
            int cellX = Mathf.FloorToInt(standAt.x);
            int cellY = Mathf.FloorToInt(standAt.y);
            int cellZ = Mathf.FloorToInt(standAt.z);
            if (!IsVillageCellLoaded(cellX, cellY, cellZ)
                || !IsVillageCellLoaded(cellX, cellY + 2, cellZ))
                return false;
            var motor = controller.GetComponent<CharacterController>();
            // A fallback half-height of 0.9 is used when there is no CharacterController.
            float halfHeight = motor != null ? motor.height * 0.5f : 0.9f;
            // The player is lifted by half the capsule height plus KingdomTownPrepareFrameSeconds
            // above the bed cell.
            Vector3 safe = new Vector3(
                standAt.x,
                standAt.y + halfHeight + KingdomTownPrepareFrameSeconds,
                standAt.z);
            // The CharacterController is off during the teleport, so its own movement cannot undo
            // the direct transform write.
            if (motor != null)
                motor.enabled = false;
            controller.transform.position = safe;
            Vector3 awayFromCorner = anchor - standAt;
            awayFromCorner.y = 0f;
            // The player turns to face from the bed toward the anchor, with height removed. This
            // is skipped within 0.1 units, where the direction is too short to give a rotation.
            if (awayFromCorner.sqrMagnitude > 0.01f)
                controller.transform.rotation = Quaternion.LookRotation(awayFromCorner.normalized);
            controller.UpdateLook();
            // DontRequireReceiver keeps this from logging an error when no component handles the
            // message.
            controller.SendMessage("ResetVisualInterpolation",
                SendMessageOptions.DontRequireReceiver);
            if (motor != null)
                motor.enabled = true;
            if (environment != null && environment.initialized)
                environment.NotifyCameraMove();
            // The ability authority gets the new position. Its result is ignored.
            _abilityAuthority?.TrySynchronizePosition(
                _actor, new AbilityVector(safe.x, safe.y, safe.z), out _);
            Debug.Log("IXDEZA_OPENING woke on the family bed at " + safe);
            OpenFamilyDoorway();
            return true;
        }

        /// <summary>
        /// OpenFamilyDoorway clears the door cells by writing empty voxels into each loaded,
        /// non-empty gap cell around the floored anchor. Cells that are already empty are skipped,
        /// so calling it again changes nothing.
        /// </summary>
        private void OpenFamilyDoorway()
        {
            var door = IsekaiFigures.FamilyDoor;
            if (environment == null
                || !IsekaiVillageBlueprints.TryGetHomeDoorway(
                    door.Item1, door.Item2, _homeVillageStyle,
                    out ContentKey structure,
                    out var gaps)
                || !TryGetRecordedSiteAnchor(
                    BuiltInWorldPackIds.GroundDimension, structure, out Vector3 anchor))
                return;
            int baseX = Mathf.FloorToInt(anchor.x);
            int baseY = Mathf.FloorToInt(anchor.y);
            int baseZ = Mathf.FloorToInt(anchor.z);
            int cleared = 0;
            foreach (var gap in gaps)
            {
                int x = baseX + gap.Item1;
                int y = baseY + gap.Item2;
                int z = baseZ + gap.Item3;
                if (!IsVillageCellLoaded(x, y, z)) continue;
                CoreVoxelAddress address = StructureWorldAddress(x, y, z);
                if (!VoxelCallers.TryRead(address, out VoxelValue old)
                    || old.IsEmpty) continue;
                // The VoxelPlay block at the cell's centre is read only to name it in the warning.
                VoxelPlay.Voxel head = environment.GetVoxel(
                    new VoxelPlay.Vector3d(x + 0.5, y + 0.5, z + 0.5),
                    false, false);
                string headType = head.type != null ? head.type.name : "?";
                VoxelBackendResult cut = VoxelCallers.CommitWardExempt(address.Chunk,
                    new[] { new VoxelWrite(address, VoxelValue.Empty) });
                if (!cut.IsSuccess) continue;
                // The chunk revision is recorded only after the write succeeds. A failed write
                // leaves the cell and the count unchanged.
                _chunkRevisions.CommitAccepted(address.Chunk);
                cleared++;
                Debug.LogWarning("IXDEZA_OPENING family doorway blocked at ("
                    + x + "," + y + "," + z + ") by " + headType + "; cleared");
            }
            Debug.Log("IXDEZA_OPENING family doorway checked cells="
                + gaps.Count + " cleared=" + cleared + " door anchor=("
                + baseX + "," + baseY + "," + baseZ + ") style=" + _homeVillageStyle);
        }

        /// <summary>
        /// TryFindOpeningFigure returns the smallest Flat distance over every figure with this
        /// speaker. It returns false when no such figure exists.
        /// </summary>
        private bool TryFindOpeningFigure(ContentKey speaker, out float distance)
        {
            distance = float.MaxValue;
            if (controller == null) return false;
            Vector3 eyes = controller.transform.position;
            foreach (IxdeZaFigure figure in _figures)
            {
                if (figure == null || figure.Speaker != speaker) continue;
                distance = Mathf.Min(distance,
                    Flat(figure.transform.position - eyes));
            }
            return distance < float.MaxValue;
        }

        /// <summary>
        /// IsNearVillageField returns true if any planted field cell is within range. It returns
        /// false when there are no plants.
        /// </summary>
        private bool IsNearVillageField(float range)
        {
            Vector3 eyes = controller.transform.position;
            foreach (CoreVoxelAddress field in _villageFieldPlants.Values)
            {
                // The world position comes from the chunk and the local index, with y taken from
                // the player. For example, chunk X=2, Z=3 and LocalIndex 37 give x=32+5+0.5=37.5
                // and z=48+2+0.5=50.5.
                Vector3 at = new Vector3(
                    field.Chunk.X * 16 + field.LocalIndex % 16 + 0.5f,
                    eyes.y,
                    field.Chunk.Z * 16 + field.LocalIndex / 16 % 16 + 0.5f);
                if (Flat(at - eyes) <= range) return true;
            }
            return false;
        }

        /// <summary>
        /// DescribeOpeningStep returns the guidance line with an optional direction hint, or null
        /// when the objective has no line.
        /// </summary>
        private string DescribeOpeningStep()
        {
            var objective = OpeningObjective;
            var line = IsekaiOpeningContent.GuidanceLine(objective);
            if (line == null) return null;
            if (objective.Step == IsekaiOpeningContent.Step.FriendCall)
                return line + DescribeWayToVillageField() + ".";

            // The hint points at the next objective's target figure. It is left off if that entry
            // has no valid target or no matching figure exists.
            if (objective.TryGetNext(out IsekaiOpeningContent.ObjectiveEntry next)
                && next.Toward.IsValid
                && TryFindOpeningFigurePosition(next.Toward, out Vector3 target))
                return line + DescribeWayTo(target) + ".";

            return line + ".";
        }

        /// <summary>
        /// TryFindOpeningFigurePosition returns the first matching figure in the list, not the
        /// nearest.
        /// </summary>
        private bool TryFindOpeningFigurePosition(ContentKey speaker, out Vector3 position)
        {
            position = default;
            foreach (IxdeZaFigure figure in _figures)
            {
                if (figure == null || figure.Speaker != speaker) continue;
                position = figure.transform.position;
                return true;
            }
            return false;
        }

        private string DescribeWayTo(Vector3 target)
        {
            if (controller == null) return string.Empty;
            Vector3 delta = target - controller.transform.position;
            delta.y = 0f;
            // The distance is rounded up to whole metres. At 3 or less no hint is shown, since the
            // target is in reach.
            int steps = Mathf.CeilToInt(delta.magnitude);
            if (steps <= 3) return string.Empty;
            Vector3 camera = environment != null && environment.cameraMain != null
                ? environment.cameraMain.transform.forward
                : controller.transform.forward;
            camera.y = 0f;
            // When the camera looks almost straight up or down, its flattened forward has no
            // length, so the controller's facing is used instead.
            if (camera.sqrMagnitude < 0.0001f) camera = controller.transform.forward;
            float signed = Vector3.SignedAngle(camera.normalized, delta.normalized, Vector3.up);
            string[] compass = { "↑", "↗", "→", "↘", "↓", "↙", "←", "↖" };
            // The signed angle is rounded to one of eight 45-degree sectors. Adding the array
            // length wraps negative values: -100 degrees rounds to -2, which maps to index 6, the
            // left arrow. Both 180 and -180 map to 4, the down arrow.
            int index = ((Mathf.RoundToInt(signed / 45f) % compass.Length)
                + compass.Length) % compass.Length;
            return "  " + compass[index] + " " + steps + " m";
        }

        private void NoteOpeningHarvest()
        {
            // The guard keeps a repeated harvest from replaying the scene. If a dialogue is
            // already open, the circle scene is skipped rather than queued.
            if (OpeningStep == IsekaiOpeningContent.Step.Aftermath) return;
            SetOpeningStep(IsekaiOpeningContent.Step.Aftermath);
            if (!IsDialogueOpen)
                OpenStoryScene(IsekaiOpeningContent.CreateCircleDialogue(),
                    IsekaiOpeningContent.SpeakerName,
                    null);
        }

        private void NoteOpeningHomecoming()
        {
            // The record is replaced with a grounded copy, so this fires once per record. The
            // scene itself opens later in ServiceOpening, once the player is free.
            if (!_villageGroundRecords.TryGetValue(
                    OpeningRecordKey, out StructurePlacementSaveState site)
                || site.Grounded) return;
            _villageGroundRecords[OpeningRecordKey] =
                new StructurePlacementSaveState(
                    OpeningRecordKey, site.Anchor, true);
            _openingHomecomingPending = true;
        }

        private void ShowOpeningEyes()
        {
            // The guard stops a second overlay from being made, and makes none in batch mode.
            if (_openingEyes != null || UnityEngine.Application.isBatchMode) return;
            var canvasObject = new GameObject("IxdeZa Opening Eyes",
                typeof(Canvas), typeof(CanvasScaler));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20009;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;

            // The overlay has a full-screen shade and two black lids, each covering half the
            // screen, so the view starts fully closed.
            _openingShade = AddOpeningPanel(canvasObject.transform, "Shade",
                Vector2.zero, Vector2.one, new Color(0.02f, 0.01f, 0.03f, 1f));
            _openingLidTop = AddOpeningPanel(canvasObject.transform, "LidTop",
                new Vector2(0f, 0.5f), Vector2.one, Color.black).rectTransform;
            _openingLidBottom = AddOpeningPanel(canvasObject.transform, "LidBottom",
                Vector2.zero, new Vector2(1f, 0.5f), Color.black).rectTransform;
            _openingEyes = canvasObject;
            // The wake scene has no dialogue card, so the camera would
            // otherwise start spinning behind the closed lids.
            _playerUi?.SetStoryInputCaptured(true);
        }

        private static Image AddOpeningPanel(Transform parent, string name,
            Vector2 min, Vector2 max, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            var rect = (RectTransform)obj.transform;
            // Zero offsets make each panel exactly fill its anchor box. raycastTarget is off so
            // the overlay never blocks clicks.
            rect.anchorMin = min; rect.anchorMax = max;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            var image = obj.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// OpeningEyesOpenness maps seconds since waking to openness in three smoothed stages: to
        /// BenchDefaultSpotDistance by 0.7 s, to OuterPaddyMostUnderWater by 1.05 s, and to 1 by
        /// 3.2 s. For example, at 2.125 s the last stage is halfway.
        /// </summary>
        public static float OpeningEyesOpenness(float seconds)
        {
            if (seconds <= 0f) return 0f;
            if (seconds < 0.7f) return Mathf.SmoothStep(0f, BenchDefaultSpotDistance, seconds / 0.7f);
            if (seconds < 1.05f) return Mathf.SmoothStep(BenchDefaultSpotDistance, OuterPaddyMostUnderWater, (seconds - 0.7f) / 0.35f);
            if (seconds < 3.2f) return Mathf.SmoothStep(OuterPaddyMostUnderWater, 1f, (seconds - 1.05f) / 2.15f);
            return 1f;
        }

        private void ServiceOpeningEyes()
        {
            if (_openingEyes == null) return;
            // Before the eyes have begun to open, the overlay is only checked for abandonment.
            if (_openingEyesOpenedAt < 0f)
            {
                // A save or a trip can take another road; the lids must not
                // survive to hide it.
                if (ActiveDimension != BuiltInWorldPackIds.GroundDimension
                    || OpeningStep != IsekaiOpeningContent.Step.Waiting)
                    ResetOpeningEyesOnly();
                return;
            }
            float open = Time.realtimeSinceStartup - _openingEyesOpenedAt;
            float v = OpeningEyesOpenness(open);
            // The lid edges move slightly past the screen edges, to 1.02 and -0.02, so no sliver
            // of lid stays visible at full openness.
            _openingLidTop.anchorMin = new Vector2(0f, Mathf.Lerp(0.5f, 1.02f, v));
            _openingLidBottom.anchorMax = new Vector2(1f, Mathf.Lerp(0.5f, -0.02f, v));
            Color shade = _openingShade.color;
            // The shade fades from CrouchEyeShare to clear over 4.7 s. The overlay is removed at
            // 4.8 s, after the fade has finished.
            shade.a = Mathf.Lerp(CrouchEyeShare, 0f, Mathf.Clamp01(open / 4.7f));
            _openingShade.color = shade;
            if (open >= 4.8f) ResetOpeningEyesOnly();
        }

        private void ResetOpeningEyesOnly()
        {
            // Input capture is released only if this overlay took it and no dialogue or summoning
            // dialog still needs it.
            if (_openingEyes != null && !IsDialogueOpen && _summoningDialog == null)
                _playerUi?.SetStoryInputCaptured(false);
            if (_openingEyes != null) Destroy(_openingEyes);
            // The references are cleared so that ShowOpeningEyes can build a new overlay. No other
            // opening state is touched.
            _openingEyes = null;
            _openingLidTop = _openingLidBottom = null;
            _openingShade = null;
        }

    }
}
