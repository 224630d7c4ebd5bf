/*
 * Keeps the Isekai player avatar in step with the game each frame, and runs the cooking-bench flow
 * that moves ingredients from the bag onto a table and starts work there. ServiceAvatar is the
 * per-frame entry point. It checks whether a body should stand, fixes a look (DNA) for the actor,
 * mounts the camera at eye level, and builds or rebuilds the body when the worn outfit calls for a
 * different body model. It then syncs the view mode, the held item, health, sleep and lighting.
 * The look is written back into saves through WithAppearanceCheckpoint, while the bench path runs
 * StartBenchRecipe → TryGetBenchInUse → StartBenchPiece → TopUpBench → PullFromBag, where each
 * stage sets a rejection status and returns false on failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap;

public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
{
    /// <summary>
    /// Puts an extra transform between the camera and its parent, so eye height can be shifted
    /// without touching the camera's own local pose. This only happens when the camera is a strict
    /// descendant of the controller; otherwise nothing changes.
    /// </summary>
    private void ServiceEyeLevel()
    {
        var camera = environment != null ? environment.cameraMain : null;
        if (camera == null
            || controller == null
            || !camera.transform.IsChildOf(controller.transform)
            || camera.transform == controller.transform)
        {
            return;
        }
        // The mount is rebuilt when it is missing or when the camera has been reparented away from
        // it. The stale mount is destroyed first so that no more than one is ever left behind.
        if (_eyeMount == null || camera.transform.parent != _eyeMount)
        {
            if (_eyeMount != null)
            {
                Destroy(_eyeMount.gameObject);
            }
            _eyeMount = new GameObject("IxdeZa Eye Level").transform;
            // With worldPositionStays false, the mount takes the camera's old parent at zero
            // offset, and the camera keeps its local pose beneath it.
            _eyeMount.SetParent(camera.transform.parent, false);
            camera.transform.SetParent(_eyeMount, false);
        }
        // riseAboveStanding is how far the stock camera sits above the controller origin.
        // Subtracting it places the eye at PlayerEyeHeight: for a height of 2 it is 1 +
        // StockCameraRise, and the mount's y becomes PlayerEyeHeight minus that.
        var riseAboveStanding = controller.GetCharacterHeight() * 0.5f + StockCameraRise;
        var offset = new Vector3(0f, PlayerEyeHeight - riseAboveStanding, 0f);
        // The crouch offset lowers the eye to a share of PlayerEyeHeight, adds one unit back, and
        // pushes the eye forward along z. It is skipped in water, where the standing offset stays
        // in use.
        if (controller.isCrouched && !controller.isInWater)
        {
            offset = new Vector3(0f,
                PlayerEyeHeight * CrouchEyeShare - (riseAboveStanding - 1f),
                PlayerEyeHeight * CrouchEyeForward);
        }
        // A squared tolerance of 1e-8 (a distance of 0.0001) keeps the same position from being
        // written again every frame.
        if ((_eyeMount.localPosition - offset).sqrMagnitude > 1e-8f)
        {
            _eyeMount.localPosition = offset;
        }
    }

    /// <summary>
    /// Keeps the mount but zeroes its offset, so the camera returns to the stock height.
    /// ServiceAvatar calls it when the Isekai pack is not selected.
    /// </summary>
    private void ResetEyeLevel()
    {
        if (_eyeMount != null)
        {
            _eyeMount.localPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// Tears down the current body and clears the DNA, so the next EnsurePlayerDna reads the
    /// restored checkpoint. _appearanceKept records whether a checkpoint exists to be carried into
    /// later saves.
    /// </summary>
    private void AdoptAppearance(CharacterAppearanceCheckpoint restored)
    {
        DestroyAvatar();
        _restoredAppearance = restored;
        _appearanceKept = restored != null;
        _playerDna = default;
    }

    /// <summary>
    /// Unsubscribes from the held-item presentation and unhides it so the first-person view shows
    /// items again. It then resets every cached avatar field so the next ServiceAvatar rebuilds and
    /// re-dresses the body from scratch. Setting _avatarHealth to -1 means no health has been
    /// sampled yet.
    /// </summary>
    private void DestroyAvatar()
    {
        if (_avatarPresentation != null)
        {
            _avatarPresentation.UseAttempted -= OnAvatarUseAttempt;
        }
        if (_avatarPresentation != null)
        {
            _avatarPresentation.Hidden = false;
        }
        _avatarPresentation = null;
        if (_avatar != null)
        {
            Destroy(_avatar.gameObject);
        }
        _avatar = null;
        _avatarDressed = false;
        _avatarOutfitSet = false;
        _avatarWasSleeping = false;
        _avatarHeldSet = false;
        _avatarHeldKey = default;
        _avatarHeldVisual = null;
        _avatarOutfit = default;
        _avatarHealth = -1;
    }

    /// <summary>
    /// Returns the cached DNA when it is already valid. Otherwise it works only for the Isekai pack
    /// with a valid actor. It prefers this actor's entry in the restored checkpoint, but only if
    /// IsekaiPlayerLooks.Fits still accepts it, and falls back to Roll with a seed of 0 when there
    /// is no generation seed. It returns false if the roll gives an invalid look.
    /// </summary>
    private bool EnsurePlayerDna()
    {
        if (_playerDna.IsValid)
        {
            return true;
        }
        if (_selectedPack != IxdeZaBuiltInPack.Isekai || !_actor.IsValid)
        {
            return false;
        }
        if (_restoredAppearance is not null
            && _restoredAppearance.TryGet(_actor, out var kept)
            && IsekaiPlayerLooks.Fits(kept))
        {
            _playerDna = kept;
            UnityEngine.Debug.Log($"IXDEZA_AVATAR dna restored {kept}");
            return true;
        }
        // One draw each player might get, folded from the generation seed and the
        // actor — the same save adopts the same face; another save adopts another
        // one of the many looks the catalogue can make.
        _playerDna = IsekaiPlayerLooks.Roll(_identityGenerationSeed ?? 0UL, _actor.Value);
        UnityEngine.Debug.Log(
            $"IXDEZA_AVATAR dna drawn {_playerDna} seed={_identityGenerationSeed ?? 0UL} actor={_actor.Value}");
        return _playerDna.IsValid;
    }

    /// <summary>
    /// Only images scoped to the active world are changed. With no DNA, the previously restored
    /// checkpoint is passed through unchanged if there is one.
    /// </summary>
    private AbilitySaveImage WithAppearanceCheckpoint(AbilitySaveImage image)
    {
        if (image is null || image.Header.Scope != AbilityPersistenceScope.ActiveWorld)
        {
            return image;
        }
        if (!EnsurePlayerDna())
        {
            return _appearanceKept ? image.WithAppearance(_restoredAppearance) : image;
        }
        // Writes the current actor first, then copies every other actor from the restored
        // checkpoint. This actor's old entry is dropped, so the new look replaces it rather than
        // sitting next to it.
        var actors = new List<CharacterAppearanceSaveState>
        {
            new(_actor, _playerDna),
        };
        if (_restoredAppearance is not null)
        {
            foreach (var former in _restoredAppearance.Actors)
            {
                if (former.Actor != _actor)
                {
                    actors.Add(former);
                }
            }
        }
        _appearanceKept = true;
        return image.WithAppearance(new CharacterAppearanceCheckpoint(actors));
    }

    // How far a third person body may extend along a direction before
    // something solid stops it — a wall, the ceiling — so the camera
    // never watches the wall from its far side.
    private float AvatarClearance(Vector3 from, Vector3 direction, float length)
    {
        // Before the voxel world is initialized nothing can block the body, so the full length is
        // returned.
        if (environment == null || !environment.initialized)
        {
            return length;
        }
        var span = new Vector3d(from.x, from.y, from.z);
        // The ray tests voxels only, and the result is the smaller of the length and the hit
        // distance. For example, with a length of 4 and a wall 2.5 away, the body is kept to 2.5.
        if (environment.RayCast(span, direction, out var blocked, length, 3, ColliderTypes.OnlyVoxels, -1))
        {
            var struck = new Vector3((float)blocked.point.x, (float)blocked.point.y, (float)blocked.point.z);
            return Mathf.Min(length, (struck - from).magnitude);
        }
        return length;
    }

    // The far plane of the third person crosshair ray: the distance to what
    // the crosshair hits, using the controller's own hit layer mask.
    private float AvatarAimDistance(Vector3 from, Vector3 direction)
    {
        // Far is both the length of the cast and the distance used when nothing is hit or the
        // world is not ready.
        const float Far = 48f;
        if (environment == null || !environment.initialized || controller == null)
        {
            return Far;
        }
        var span = new Vector3d(from.x, from.y, from.z);
        if (environment.RayCast(span, direction, out var blocked, Far, 0, ColliderTypes.IgnorePlayer,
                controller.crosshairHitLayerMask))
        {
            var struck = new Vector3((float)blocked.point.x, (float)blocked.point.y, (float)blocked.point.z);
            return Mathf.Min(Far, (struck - from).magnitude);
        }
        return Far;
    }

    /// <summary>
    /// Runs once per frame. If a body should not stand, it is destroyed only when the pack changes
    /// away from Isekai or the controller is gone. During travel arrival, or before an identity
    /// launch, the body is kept and simply not updated.
    /// </summary>
    private void ServiceAvatar()
    {
        var shouldStand = _selectedPack == IxdeZaBuiltInPack.Isekai
            && _identityLaunchKind.HasValue
            && controller != null
            && environment != null && environment.cameraMain != null
            && _actor.IsValid
            && !IsTravelArrivalHeld;
        if (!shouldStand)
        {
            if (_avatar != null && (_selectedPack != IxdeZaBuiltInPack.Isekai || controller == null))
            {
                DestroyAvatar();
            }
            if (_selectedPack != IxdeZaBuiltInPack.Isekai)
            {
                ResetEyeLevel();
            }
            return;
        }
        // Without a valid look nothing can be built, so the rest of the frame is skipped.
        if (!EnsurePlayerDna())
        {
            return;
        }
        ServiceEyeLevel();
        var worn = WornOutfit;
        // When the outfit changes, a different body model forces a full rebuild below. The same
        // body is only re-dressed further down.
        if (_avatar != null && _avatarOutfitSet && worn != _avatarOutfit)
        {
            var shape = IsekaiPlayerLooks.Resolve(_playerDna, IsekaiPlayerLooks.OutfitOf(worn));
            if (shape.Body != _avatarBody)
            {
                DestroyAvatar();
            }
        }
        if (_avatar == null)
        {
            // After a missing body prefab, another attempt waits 10 seconds of real time, so the
            // log warning and the load are not repeated every frame.
            if (UnityEngine.Time.realtimeSinceStartup < _avatarRetryAt)
            {
                return;
            }
            var shape = IsekaiPlayerLooks.Resolve(_playerDna, IsekaiPlayerLooks.OutfitOf(worn));
            var body = LoadPart(shape.Body).prefab;
            if (body == null)
            {
                _avatarRetryAt = UnityEngine.Time.realtimeSinceStartup + 10f;
                UnityEngine.Debug.LogWarning($"IXDEZA_AVATAR missing body {shape.Body}");
                return;
            }
            // The clearance and aim-distance methods are handed to the avatar as delegates, so it
            // asks this class about walls and crosshair hits.
            _avatar = IxdeZaPlayerAvatar.Create(
                transform, body, controller, environment.cameraMain, AvatarClearance);
            _avatar.AimDistance = AvatarAimDistance;
            _avatarBody = shape.Body;
            // A new body has never been dressed, so clearing this flag forces the dressing step
            // below.
            _avatarOutfitSet = false;
        }
        // The held-item presentation is found lazily on the player UI and subscribed to once.
        // DestroyAvatar removes that subscription.
        if (_avatarPresentation == null && _playerUi != null)
        {
            _avatarPresentation = _playerUi.GetComponent<IxdeZaHeldItemPresentation>();
            if (_avatarPresentation != null)
            {
                _avatarPresentation.UseAttempted += OnAvatarUseAttempt;
            }
        }
        // Dressing runs for a fresh body or for a changed outfit. _avatarDressed holds whether
        // DressPerson reported every part applied.
        if (!_avatarOutfitSet || worn != _avatarOutfit)
        {
            var shape = IsekaiPlayerLooks.Resolve(_playerDna, IsekaiPlayerLooks.OutfitOf(worn));
            _avatarDressed = DressPerson(_avatar.Parts, shape);
            _avatar.SetScale(shape.Scale);
            _avatarOutfit = worn;
            _avatarOutfitSet = true;
            UnityEngine.Debug.Log($"IXDEZA_AVATAR dressed model={shape.Body} whole={_avatarDressed} dna={_playerDna}");
        }
        // F5 switches between first and third person view.
        var keyboard = Keyboard.current;
        if (keyboard is not null && keyboard.f5Key.wasPressedThisFrame)
        {
            // F5 is ignored while the UI suppresses gameplay input, so typing in a panel does not
            // switch the view.
            if (_playerUi == null || !_playerUi.GameplayInputSuppressed)
            {
                ThirdPersonView = !ThirdPersonView;
                _statusMessage = ThirdPersonView
                    ? "Góc nhìn thứ ba. Nhấn F5 để về góc nhìn thứ nhất."
                    : "Góc nhìn thứ nhất. Nhấn F5 để nhìn nhân vật từ phía sau.";
                RefreshStatusTitle();
            }
        }
        // A cinematic forces third person and a free camera without changing ThirdPersonView, so
        // the player's own choice comes back once it ends.
        _avatar.ThirdPerson = ThirdPersonView || _cineActive;
        _avatar.CameraFree = _cineActive;
        _avatar.FirstPersonBody = FirstPersonBody;
        _playerUi?.SetKeyHint(ThirdPersonView
            ? "F5  •  Về góc nhìn thứ nhất"
            : "F5  •  Nhìn nhân vật từ phía sau");
        // The held item and the old hands stay hidden in third person, where
        // the avatar's own hands stand alone and the world's hands would be
        // floating in the air behind it.
        if (_avatarPresentation != null) _avatarPresentation.Hidden = ThirdPersonView || _avatar.Lying
            || _cineActive;
        // While a held visual is shown, the avatar's arms follow its anchor.
        _avatar.ViewHoldAnchor = _avatarPresentation != null && _avatarPresentation.Visual != null
            && _avatarPresentation.Visual.activeSelf
            ? _avatarPresentation.Anchor : null;
        // The rest pose is copied only while an anchor is set; without one the arms do not follow
        // a held visual.
        if (_avatar.ViewHoldAnchor != null)
        {
            _avatar.ViewHoldRestPosition = _avatarPresentation.AnchorRestPosition;
            _avatar.ViewHoldRestRotation = _avatarPresentation.AnchorRestRotation;
        }
        ServiceAvatarHand();
        ServiceAvatarState();
        // A fresh sample of the voxel light the body is standing in, so the
        // torchlight/night isn't frozen at whatever spawn-time lighting read.
        if ((_avatarLightLeft -= UnityEngine.Time.deltaTime) <= 0f)
        {
            _avatarLightLeft = 0.25f;
            var at = _avatar.transform.position;
            _avatar.ApplyLight(environment.GetVoxelLight(new Vector3d(at.x, at.y + 1.0, at.z)));
        }
    }

    /// <summary>
    /// Finds the content key of the selected hotbar slot. EmptyHand is updated every frame, but the
    /// held model is rebuilt only when that key or the presentation's visual has changed since the
    /// last call.
    /// </summary>
    private void ServiceAvatarHand()
    {
        var content = default(ContentKey);
        if (_inventory is not null && _content is not null)
        {
            var slot = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (!slot.IsEmpty)
            {
                content = _content.GetDeclaration(slot.Item).Key;
            }
        }
        var visual = _avatarPresentation != null ? _avatarPresentation.Visual : null;
        _avatar.EmptyHand = !content.IsValid;
        if (_avatarHeldSet && content == _avatarHeldKey && visual == _avatarHeldVisual)
        {
            return;
        }
        _avatarHeldSet = true;
        _avatarHeldKey = content;
        _avatarHeldVisual = visual;
        if (!content.IsValid)
        {
            _avatar.SetHeld(null, default);
            return;
        }
        // An item authored as a hand item is held as its own model, scaled and
        // angled for this body.
        if (IsekaiHandItems.TryGet(content, out var item))
        {
            // The cache also stores null when a load fails, so a missing prefab is not loaded
            // again and the code falls through to the view-based hold.
            if (!_handItemPrefabs.TryGetValue(content, out var model))
            {
                model = LoadHandItemPrefab(content);
                _handItemPrefabs[content] = model;
            }
            if (model != null)
            {
                _avatar.SetHeld(model, item);
                return;
            }
        }
        // Falls back to copying the first-person visual, telling the avatar whether that visual is
        // flat.
        _avatar.SetHeldFromView(visual, content, _avatarPresentation != null && _avatarPresentation.VisualIsFlat);
    }

    /// <summary>
    /// An item that the item-block catalog maps to a block plays Use; anything else, including an
    /// empty hand or a null inventory, plays Swing.
    /// </summary>
    private void OnAvatarUseAttempt(InventorySnapshot inventory)
    {
        if (_avatar == null)
        {
            return;
        }
        var held = inventory is null ? default : inventory.GetSlot(inventory.SelectedHotbarSlot);
        if (!held.IsEmpty && _itemBlockCatalog is not null && _itemBlockCatalog.TryGetByItem(held.Item, out _))
        {
            _avatar.Use();
        }
        else
        {
            _avatar.Swing();
        }
    }

    /// <summary>
    /// Hurt plays only when health drops and is still above zero. The first sample after a rebuild
    /// has _avatarHealth at -1, so it never plays Hurt. Down covers both zero health and a pending
    /// respawn.
    /// </summary>
    private void ServiceAvatarState()
    {
        if (_activePack?.CombatProfile?.Health is { IsValid: true } health
            && _abilityAuthority is not null
            && _abilityAuthority.TryGetResourceValue(_actor, health, out var value))
        {
            var fell = _avatarHealth >= 0 && value < _avatarHealth;
            if (fell && value > 0)
            {
                _avatar.Hurt();
            }
            _avatarHealth = value;
            _avatar.Down = value <= 0 || IsRespawnPending;
        }
        else
        {
            _avatar.Down = IsRespawnPending;
        }
        // Sleep is handled as an edge, acting only when the state changes. If sleeping starts but
        // no bed place is found, the avatar gets up instead.
        if (_sleeping != _avatarWasSleeping)
        {
            _avatarWasSleeping = _sleeping;
            if (_sleeping && TryGetSleepPlace(out var place, out var yaw))
            {
                _avatar.LieOn(place, yaw);
            }
            else
            {
                _avatar.GetUp();
            }
        }
    }

    /// <summary>
    /// The respawn anchor must be in the active dimension and hold a bed. The place is the anchor
    /// cell's centre, moved half a cell toward the bed's extra cell, and the yaw faces away from
    /// it.
    /// </summary>
    public bool TryGetSleepPlace(out Vector3 place, out float yawDegrees)
    {
        place = default;
        yawDegrees = 0f;
        if (!_respawnAnchor.IsValid || _respawnAnchor.Dimension != ActiveDimension
            || !TryReadFurniture(_respawnAnchor.Anchor, out var piece, out var rotation, out _)
            || piece.PieceKind != IsekaiFurnitureContent.Kind.Bed)
        {
            return false;
        }
        var cell = CellOf(_respawnAnchor.Anchor);
        var x = 0;
        var z = 0;
        if (IsekaiFurnitureContent.TryGetExtraCell(piece, rotation, out var extraX, out var _, out var extraZ))
        {
            x = extraX;
            z = extraZ;
        }
        // For example, with the extra cell at x = 1, z = 0, the place is cell.x + 1 (the seam
        // between the two cells). The yaw is Atan2(-1, 0) = -90 degrees. A single-cell bed gives
        // the cell centre and a yaw of 0.
        place = new Vector3(cell.x + 0.5f + x * 0.5f, cell.y + 0.5f, cell.z + 0.5f + z * 0.5f);
        yawDegrees = x == 0 && z == 0 ? 0f : Mathf.Atan2(-x, -z) * Mathf.Rad2Deg;
        return true;
    }
    private bool BenchBoardInUse => _playerUi != null && _playerUi.IsBenchTableShown;

    /// <summary>
    /// True only for a valid key that resolves to a station content which is not a holding station.
    /// </summary>
    public bool IsBenchTableStation(ContentKey stationKey)
        => _content is not null && stationKey.IsValid
            && _content.TryResolve(stationKey, out var handle)
            && StationContents.Contains(handle) && !HoldingStations.Contains(handle);

    /// <summary>
    /// Holding stations have no reward slot, shown by -1; other stations put their product in
    /// BenchOutputSlot.
    /// </summary>
    private int RewardSlotOf(ContentHandle station)
        => HoldingStations.Contains(station) ? -1 : BenchOutputSlot;

    /// <summary>
    /// Finds the bench record for the station last used. It fails in School mode, for holding
    /// stations, or when that voxel no longer holds the same content.
    /// </summary>
    private bool TryGetBenchInUse(bool create, out WorkstationStore? store,
        out WorkstationSnapshot? bench)
    {
        store = null;
        bench = null;
        if (!IsReady || !_hasUsedStation || _selectedGameplayMode == WorldGameplayMode.School
            || !StationContents.Contains(_usedStationContent)
            || HoldingStations.Contains(_usedStationContent))
        {
            return false;
        }
        // The station in use must still stand there; one removed since is
        // simply not in use.
        if (!VoxelCallers.TryRead(_usedStationAddress, out var current) || current.IsEmpty
            || current.Content != _usedStationContent)
        {
            return false;
        }
        store = ActiveWorkstations(create);
        if (store is null)
        {
            return false;
        }
        if (store.TryGet(_usedStationAddress, out bench))
        {
            return true;
        }
        // A new record is registered only when create is set and there is room for another
        // workstation. Read-only callers never create one.
        return create && HasRoomForWorkstation
            && store.TryRegister(_usedStationAddress, _usedStationContent,
                10, out bench, out _);
    }

    /// <summary>
    /// Asks only about an existing record (create false), so checking for work never registers a
    /// bench.
    /// </summary>
    private bool TryGetWorkingBench(out WorkstationSnapshot? bench)
    {
        bench = null;
        return _hasUsedStation && !HoldingStations.Contains(_usedStationContent)
            && TryGetBenchInUse(false, out _, out bench) && bench!.IsWorking;
    }

    public bool IsBenchWorkUnderWay => TryGetWorkingBench(out _);

    /// <summary>
    /// The player must be near a station of the required kind. The distance found is then passed to
    /// the crafting authority, whose message becomes the rejection status.
    /// </summary>
    private bool BenchRequirementsMet(ResolvedCraftingRecipeDefinition recipe)
    {
        if (!TryFindNearStation(recipe.RequiredStation, out var distance2))
        {
            SetRejectedStatus("Hãy đứng gần bàn để làm.");
            return false;
        }
        var check = _craftingAuthority.CheckRequirements(
            recipe.Recipe, default, 0, recipe.RequiredStation, 1, distance2, null);
        if (!check.IsAccepted)
        {
            SetRejectedStatus("Không thể chế tạo: " + check.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Starts cooking one piece on the table in use. What is made waits in the
    /// top slot until the inventory has room for it.
    /// </summary>
    private bool StartBenchRecipe(ResolvedCraftingRecipeDefinition recipe, out bool atTable)
    {
        // atTable turns true only once a bench record exists, which lets the caller tell "no
        // table" apart from "the table refused".
        atTable = false;
        if (_selectedGameplayMode == WorldGameplayMode.School || _inventory is null)
        {
            return false;
        }
        // If the recipe's station differs from the one last used, or resolves to another address,
        // the station in use is re-resolved and recorded before the bench is looked up.
        if (!_hasUsedStation || _usedStationContent != recipe.RequiredStation
            || !TryResolveStationInUse(recipe.RequiredStation, out var address)
            || !address.Equals(_usedStationAddress))
        {
            if (!TryResolveStationInUse(recipe.RequiredStation, out address))
            {
                return false;
            }
            NoteStationUsed(address, recipe.RequiredStation);
        }
        if (!TryGetBenchInUse(create: true, out var store, out var bench))
        {
            return false;
        }
        atTable = true;
        // Only one piece may be under way at a time, whether on this bench or in _stationWork.
        if (bench!.IsWorking || _stationWork.IsWorking)
        {
            SetRejectedStatus("Bạn đang làm dở một món ở bàn.");
            return false;
        }
        if (!StartBenchPiece(store, ref bench, recipe))
        {
            return false;
        }
        // A recipe started here makes a single piece, so continuous mode is switched off and the
        // recipe is only remembered.
        _benchContinuous = false;
        _benchRemaining = 0;
        _benchContinuousRecipe = recipe.Recipe;
        return CompleteAcceptedAction(_statusMessage);
    }

    /// <summary>
    /// Moves a finished product out of the top slot if there is room, then starts
    /// cooking another piece if its ingredients are available. A product that does
    /// not fit keeps waiting — it is never written over.
    /// </summary>
    private bool StartBenchPiece(WorkstationStore? store, ref WorkstationSnapshot? bench,
        ResolvedCraftingRecipeDefinition recipe)
    {
        // 30.25 is 5.5 squared, so the player must be within 5.5 units of the bench centre. The
        // check is skipped when there is no controller.
        if (controller != null)
        {
            var at = controller.transform.position;
            var centre = WorkstationWorldCentre(bench!.Origin);
            if ((at - centre).sqrMagnitude > 30.25f)
            {
                SetRejectedStatus("Hãy đứng gần bàn hơn để làm.");
                return false;
            }
        }
        if (!BenchRequirementsMet(recipe))
        {
            return false;
        }
        // A finished product is moved into the bag before topping up. If it cannot be taken, the
        // work stops so the output slot is never overwritten.
        var product = bench!.Slots[BenchOutputSlot];
        if (!product.IsEmpty && !TryTakeBenchProduct(store!, ref bench, out product))
        {
            SetRejectedStatus("Túi đã đầy: hãy dọn túi để lấy món vừa làm rồi làm tiếp.");
            return false;
        }
        if (!TopUpBench(store!, ref bench, recipe))
        {
            return false;
        }
        if (!StartBenchWork(store!, bench, recipe, false))
        {
            return false;
        }
        // StartBenchWork changes the store, so the snapshot is read again to keep the caller's
        // bench current.
        if (store!.TryGet(bench!.Origin, out var reread))
        {
            bench = reread;
        }
        // Refresh the bench visuals at once.
        _benchVisualsAt = -10f;
        return true;
    }

    /// <summary>
    /// Makes sure the bench holds what the recipe needs — only the missing amount
    /// is taken from the bag. Nothing is taken at all unless the bag has enough of
    /// every ingredient, and nothing is lost if the bench has no room left.
    /// </summary>
    private bool TopUpBench(WorkstationStore store, ref WorkstationSnapshot bench,
        ResolvedCraftingRecipeDefinition recipe)
    {
        // Every ingredient is checked before any is moved, so a shortfall in one leaves the bag
        // untouched. For example, needing 3 with 1 on the bench and 1 in the bag gives 3 - 1 = 2 >
        // 1, which is rejected.
        var totals = IngredientTotals(recipe);
        foreach (var needed in totals)
        {
            if (needed.Value - CountOnBench(bench, needed.Key) > CountInBag(needed.Key))
            {
                SetRejectedStatus("Trong túi chưa đủ nguyên liệu cho món này.");
                return false;
            }
        }
        foreach (var needed in totals)
        {
            var missing = needed.Value - CountOnBench(bench, needed.Key);
            if (missing > 0 && PullFromBag(store, ref bench, needed.Key, missing) != missing)
            {
                SetRejectedStatus("Mặt bàn không còn chỗ cho nguyên liệu. Hãy lấy bớt đồ trên bàn.");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Adds up repeated ingredient lines: two lines of 2 of the same item give a total of 4.
    /// </summary>
    private static Dictionary<ContentHandle, int> IngredientTotals(ResolvedCraftingRecipeDefinition recipe)
    {
        var totals = new Dictionary<ContentHandle, int>();
        for (var i = 0; i < recipe.Ingredients.Count; i++)
        {
            totals.TryGetValue(recipe.Ingredients[i].Item, out var have);
            totals[recipe.Ingredients[i].Item] = have + recipe.Ingredients[i].Quantity;
        }
        return totals;
    }

    /// <summary>
    /// Only the input slots below BenchOutputSlot are counted, so a finished product of the same
    /// item never counts as an ingredient.
    /// </summary>
    private static int CountOnBench(WorkstationSnapshot bench, ContentHandle item)
    {
        var total = 0;
        for (var slot = 0; slot < BenchOutputSlot && slot < bench.Slots.Count; slot++)
        {
            if (!bench.Slots[slot].IsEmpty && bench.Slots[slot].Item == item)
            {
                total += bench.Slots[slot].Quantity;
            }
        }
        return total;
    }

    /// <summary>
    /// Sums every inventory slot, not only the hotbar. Callers reach it only after StartBenchRecipe
    /// has checked that _inventory is not null.
    /// </summary>
    private int CountInBag(ContentHandle item)
    {
        var total = 0;
        for (var slot = 0; slot < _inventory.SlotCount; slot++)
        {
            var stack = _inventory.GetSlot(slot);
            if (!stack.IsEmpty && stack.Item == item)
            {
                total += stack.Quantity;
            }
        }
        return total;
    }

    /// <summary>
    /// Moves up to <paramref name="quantity"/> of an item from the bag onto the
    /// bench, topping up slots that already hold it before filling empty ones.
    /// The bag gives the item up first; if the bench then cannot take it, it is
    /// handed back to the bag.
    /// </summary>
    private int PullFromBag(WorkstationStore store, ref WorkstationSnapshot bench,
        ContentHandle item, int quantity)
    {
        // A stack maximum of 0 means the item cannot go on the bench at all. Pass 0 tops up slots
        // that already hold the item, and pass 1 fills empty slots.
        var maximum = WorkstationMaximumStack(item);
        if (maximum == 0)
        {
            return 0;
        }
        var moved = 0;
        for (var pass = 0; pass < 2; pass++)
        {
            for (var slot = 0; slot < BenchOutputSlot && moved < quantity; slot++)
            {
                var occupant = bench.Slots[slot];
                if (pass == 0
                        ? occupant.IsEmpty || occupant.Item != item
                        : !occupant.IsEmpty)
                {
                    continue;
                }
                var room = maximum - (occupant.IsEmpty ? 0 : occupant.Quantity);
                // Each move is the least of what is still needed, the room in the slot and what
                // the bag holds. For example, needing 5 with a maximum of 4 and a slot holding 3,
                // pass 0 moves 1 and pass 1 puts 4 into an empty slot.
                var amount = Math.Min(Math.Min(quantity - moved, room), CountInBag(item));
                if (amount <= 0)
                {
                    continue;
                }
                var take = new ItemStack(item, (ushort)amount);
                // The bag change is made against the current inventory revision. If it fails, only
                // what has already moved is reported.
                if (!_inventories.TryExchange(_actor, _inventory.Revision,
                        new[] { take }, ItemStack.Empty, 0,
                        out var inventory, out _))
                {
                    return moved;
                }
                ApplyInventory(inventory);
                if (!store.TryPut(bench.Origin, bench.Revision, slot, take,
                        maximum, out var updated, out _))
                {
                    // The bench could not take it: hand it back to the bag.
                    if (_inventories.TryAdd(_actor, _inventory.Revision, take,
                            maximum, out var back, out _))
                    {
                        ApplyInventory(back);
                    }
                    return moved;
                }
                // Only an emptied slot is the spot of a dropped piece: topping
                // one up leaves that slot's own spot exactly where it stands.
                if (occupant.IsEmpty)
                {
                    ReleaseBenchSpotIfCovered(bench, slot);
                }
                // The next put must use the new bench revision, so the snapshot is replaced after
                // each successful move.
                bench = updated!;
                moved += amount;
            }
        }
        // Bench visuals are refreshed only when something actually moved.
        if (moved > 0)
        {
            _benchVisualsAt = -10f;
        }
        return moved;
    }
}
