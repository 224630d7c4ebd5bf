/*
 * Turns ability authority results into scene effects, advances offline spell projectiles against
 * live actors, and handles crop interaction (harvest, tend, sow) for the composition root. Each
 * ability decision has every effect presented in turn. An effect awards mastery, may spawn a
 * projectile, may move the player for the wind-step ability, and may play its presentation. Each
 * tick, projectile advancement runs inside an ability-authority mutation scope, and each impact's
 * authority result is presented through the same path. Crop handling runs inside a scene mutation,
 * writes voxels through the chunk callers, records the chunk revision, and lets the environment
 * coordinator react before status text and UI feedback are shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Accepts null and does nothing. Completed casts are presented first, in list order, then
        /// the request's own decision; projectile impacts reuse this method for the step the
        /// authority returns.
        /// </summary>
        private void PresentAbilityStep(AbilityAuthorityStep step)
        {
            if (step == null)
            {
                return;
            }

            for (var index = 0; index < step.CompletedCasts.Count; index++)
            {
                PresentAbilityDecision(step.CompletedCasts[index]);
            }

            PresentAbilityDecision(step.Request);
        }

        private void PresentAbilityDecision(AbilityAuthorityDecision decision)
        {
            if (decision == null)
            {
                return;
            }

            // Resolved once per decision, so each effect only needs a handle comparison to
            // recognise the wind-step ability.
            var windStep = _content.Resolve(BuiltInWorldPackIds.WindStepAbility);
            for (var index = 0; index < decision.Effects.Count; index++)
            {
                var effect = decision.Effects[index];
                // Mastery is awarded for every effect before any family-specific work, so it is
                // granted even when the projectile below fails to spawn.
                AwardFormulaEffectMastery(effect);
                if (effect.Family == AbilityEffectFamily.Projectile
                    && !TrySpawnOfflineAbilityProjectile(effect))
                {
                    // A failed spawn is only logged; the loop carries on with knockback,
                    // presentation and the remaining effects.
                    Debug.LogError(
                        "A committed offline ability projectile could not enter the trajectory runtime.",
                        this);
                }
                // Knockback needs a live controller; the destination is resolved from the
                // controller's current transform position, not from the authority's stored
                // position.
                if (effect.Ability == windStep
                    && controller != null
                    && IxdeZaAbilityDisplacement.TryResolveKnockback(
                           effect,
                           _actor,
                           controller.transform.position,
                           out var knockbackDestination))
                {
                    // Dash displaces the authoritative body, not only the view.
                    controller.MoveTo(knockbackDestination);
                    // The authority's position follows the moved controller. The return value and
                    // out result are ignored here.
                    _abilityAuthority.TrySynchronizePosition(
                        _actor,
                        new AbilityVector(
                            knockbackDestination.x,
                            knockbackDestination.y,
                            knockbackDestination.z),
                        out _);
                }

                // Only effects carrying a valid presentation handle are shown; the others still
                // received mastery, projectile and knockback handling above.
                if (_abilityPresentation != null && effect.Effect.IsValid)
                {
                    // The field exposes the effect being presented for the duration of TryPresent
                    // only; the finally clears it even if TryPresent throws, so it never outlives
                    // the call.
                    _abilityVfxPresenting = effect;
                    try
                    {
                        _abilityPresentation.TryPresent(new IsekaiAbilityPresentationEvent(
                            effect.Effect,
                            effect.Family,
                            effect.SourceActor,
                            effect.Target,
                            effect.Magnitude,
                            effect.DurationTicks,
                            effect.ServerTick,
                            effect.AffectedEntity));
                    }
                    finally
                    {
                        _abilityVfxPresenting = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when there is no projectile runtime or the source actor has no resolvable
        /// presentation origin. Non-actor targets spawn from the origin alone; actor targets are
        /// aimed at the target's scene view.
        /// </summary>
        private bool TrySpawnOfflineAbilityProjectile(AbilityEffectRuntimeEvent effect)
        {
            if (_abilityProjectiles == null)
            {
                return false;
            }

            Vector3? origin = ResolveAbilityPresentationOrigin(effect.SourceActor);
            if (!origin.HasValue)
            {
                return false;
            }

            if (effect.Target.Mode != AbilityTargetMode.Actor)
            {
                return _abilityProjectiles.TrySpawn(effect, origin.Value);
            }

            // An actor target needs both the creature scene and a scene view for the target
            // entity, otherwise nothing spawns and false is returned. The aim point is 0.9 units
            // above the view's position, e.g. a view at y = 10 gives an aim y of 10.9.
            return _creatureScene != null
                && _creatureScene.TryGetActor(effect.Target.Entity, out var target)
                && _abilityProjectiles.TrySpawnTowards(
                    effect,
                    origin.Value,
                    target.transform.position + Vector3.up * 0.9f);
        }

        /// <summary>
        /// Skips all work when either runtime is missing or no projectile is in flight. Otherwise
        /// it builds the live target list, advances projectiles to the given tick, settles each
        /// impact with the authority, and finally lands spells on bystanders.
        /// </summary>
        private void AdvanceOfflineAbilityProjectiles(ulong serverTick)
        {
            if (_abilityProjectiles == null
                || _abilityAuthority == null
                || _abilityProjectiles.ActiveCount == 0)
            {
                return;
            }

            // The using declaration keeps the mutation scope open until the method returns, so
            // impacts, their presentation and bystander landing all run inside it.
            using var offline = _abilityAuthority.EnterMutation();
            if (!offline.IsEntered)
            {
                return;
            }
            // The projectile runtime must still be bound to this authority instance; a changed
            // binding throws rather than settling impacts against a different authority.
            if (!_abilityProjectiles.IsBoundTo(_abilityAuthority))
            {
                throw new InvalidOperationException(
                    "Ability projectile authority binding changed.");
            }
            var healthStat = _content.Resolve(BuiltInWorldPackIds.Health);
            // The floor comes from the active pack's health stat definition, while the handle used
            // to read each actor's health is resolved from content.
            var minimumHealth = _activePack.GetStat(BuiltInWorldPackIds.Health).Minimum;
            var targets = new List<IxdeZaAbilityProjectileTarget>();
            var actors = _abilityAuthority.CaptureActors();
            for (var index = 0; index < actors.Count; index++)
            {
                var actor = actors[index];
                // An actor with no health resource, or with health at or below the floor, is not a
                // target. With a floor of 0, an actor at 0 health is skipped and one at 1 is kept.
                if (!actor.TryGetResource(healthStat, out var health) || health <= minimumHealth)
                {
                    continue;
                }

                // The actor's revision is captured with its position, and each impact passes that
                // same revision back to the authority.
                targets.Add(new IxdeZaAbilityProjectileTarget(
                    actor.AbilityState.Actor,
                    new Vector3(
                        (float)actor.Position.X,
                        (float)actor.Position.Y,
                        (float)actor.Position.Z),
                    actor.AbilityState.Revision));
            }

            // Projectiles are tested against the captured targets plus the bystander collision
            // from SpellBystanderCollision.
            var impacts = _abilityProjectiles.AdvanceTo(
                serverTick,
                targets,
                SpellBystanderCollision());
            for (var index = 0; index < impacts.Count; index++)
            {
                var impact = impacts[index];
                // Each impact is settled by the authority, and its step goes through the same
                // presentation path as direct casts, so struck actors also get mastery, follow-up
                // projectiles and effects.
                var struck = _abilityAuthority.ExecuteProjectileImpact(
                    impact.Projectile,
                    impact.Target.Actor,
                    impact.Target.Revision,
                    impact.ServerTick);
                PresentAbilityStep(struck);
            }

            // Runs after all impacts have been settled, including ticks that produced no impact.
            LandSpellsOnBystanders();
        }

        /// <summary>
        /// True when the collider, or any of its parents, carries a creature actor view or the
        /// first-person controller.
        /// </summary>
        private static bool IsOfflineAbilityActorCollider(Collider collider)
        {
            return collider != null
                && (collider.GetComponentInParent<IsekaiCreatureActorView>() != null
                    || collider.GetComponentInParent<VoxelPlayFirstPersonController>() != null);
        }

        /// <summary>
        /// Befriends the targeted Forest Sprite. The guild gameplay authority
        /// decides whether the bond forms.
        /// </summary>
        public bool TryFormForestSpriteBond()
        {
            // Pending creative publication and unavailable identity gameplay each reject before
            // any target is read.
            if (RejectPendingCreativePublication())
            {
                return false;
            }

            var progression = Progression;
            if (RejectUnavailableIdentityCreatureGameplay())
            {
                return false;
            }

            var target = _creatureScene != null ? _creatureScene.CurrentTarget : null;
            // Any missing piece (readiness, guild gameplay, progression or a current target) gets
            // the same rejection message.
            if (!IsReady || _guildGameplay == null || progression == null || target == null)
            {
                SetRejectedStatus("Hãy hướng tâm ngắm vào Forest Sprite đã trấn an để kết bạn.");
                return false;
            }

            // The progression revision read above is passed along with the target's entity id.
            var result = _guildGameplay.FormForestSpriteBond(
                _actor,
                progression.Revision,
                target.EntityId);
            if (result.Status != IsekaiGuildActionStatus.Accepted)
            {
                // Any status other than Accepted is rejected, and the status name is appended to
                // the message.
                SetRejectedStatus("Không thể kết bạn: " + result.Status + ".");
                return false;
            }

            // The affinity amount in this message is a literal and is not read from the result.
            return CompleteAcceptedAction(
                "Đã kết bạn với Forest Sprite; affinity +" + 25 + ".");
        }

        /// <summary>
        /// Uses the same two rejection gates as the bond action, then runs the action on the
        /// current target. Returns false when there is no creature scene or no target, or when
        /// execution fails.
        /// </summary>
        private bool TrySubmitTargetAction(ContentKey actionKey)
        {
            if (RejectPendingCreativePublication())
            {
                return false;
            }

            if (RejectUnavailableIdentityCreatureGameplay())
            {
                return false;
            }

            var target = _creatureScene != null ? _creatureScene.CurrentTarget : null;
            return target != null
                && _creatureScene.TryExecute(target.EntityId, actionKey, out _);
        }

        /// <summary>
        /// Every successful entry into the scene mutation is paired with an exit in the finally,
        /// covering early returns and exceptions from the core.
        /// </summary>
        private bool TryInteractOrPlantCrop(VoxelChunk chunk, int voxelIndex, VoxelHitInfo hit)
        {
            if (!TryEnterTemplateRootSceneMutation())
            {
                return false;
            }

            try
            {
                return TryInteractOrPlantCropCore(chunk, voxelIndex, hit);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        /// <summary>
        /// Maps a voxel to its world x/z column and tests it against four column sets; a null set
        /// counts as not containing the column.
        /// </summary>
        private bool IsLaidRoadColumn(VoxelChunk chunk, int voxelIndex)
        {
            if (chunk == null || environment == null)
            {
                return false;
            }

            var position = (Vector3)environment.GetVoxelPosition(chunk, voxelIndex);
            // Flooring, not rounding, picks the column. A voxel at (12.5, 5.5, -3.5) falls in
            // column (12, -4).
            var column = new Vector2Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.z));
            return (_villageRoadColumns != null && _villageRoadColumns.Contains(column))
                || (_villagePathColumns != null && _villagePathColumns.Contains(column))
                || (_trailCells != null && _trailCells.Contains(column))
                || (_kingdomRoadKeepOut != null && _kingdomRoadKeepOut.Contains(column));
        }

        /// <summary>
        /// With a crop tracked at the hit address, a mature crop is harvested and any other stage
        /// is tended. With no crop there, the selected hotbar seed is sown on the block above. A
        /// mature crop whose harvest is refused leaves this block and continues into the sowing
        /// path below.
        /// </summary>
        private bool TryInteractOrPlantCropCore(VoxelChunk chunk, int voxelIndex, VoxelHitInfo hit)
        {
            if (_farmingAuthority == null || !TryGetAddress(chunk, voxelIndex, out var address))
            {
                return false;
            }

            if (_farmingAuthority.TryGetCrop(address, out var crop))
            {
                // A first tend returns feedback instead of a harvest, so its
                // clink belongs to the block that was struck.
                var tendCue = _blockAudio != null
                    ? _blockAudio.CaptureHit(_backend, address)
                    : default;
                if (crop.Stage == CropStage.Mature)
                {
                    // The current ability tick is narrowed to uint, the same way for every farming
                    // call in this file.
                    var harvest = _farmingAuthority.TryHarvest(_actor, address, (uint)CurrentAbilityTick, out var quantity, out var harvestedQuality);
                    if (harvest.IsAccepted)
                    {
                        _blockAudio?.Play(tendCue);
                        // The harvest goes straight into the inventory; it
                        // drops as a pickup only when it cannot be added.
                        var hasProduce = _activePack.TryGetCrop(crop.Crop, out var awardedProduce)
                            && quantity > 0;
                        if (hasProduce
                            && _inventory != null
                            && _itemCatalog.TryGet(awardedProduce.Output, out var awardedEntry)
                            && _inventories.TryAdd(
                                _actor,
                                _inventory.Revision,
                                new ItemStack(awardedProduce.Output, (ushort)quantity),
                                awardedEntry.MaximumStack,
                                out var awardedInventory,
                                out _))
                        {
                            // The inventory only changes when every condition holds: produce
                            // exists, an inventory is present, the catalog knows the item and
                            // TryAdd succeeds.
                            ApplyInventory(awardedInventory);
                        }
                        else if (hasProduce && _drops != null)
                        {
                            // A fresh entity id is allocated per drop. The drop is placed at the
                            // crop's address, and its view at the voxel's world position.
                            var dropEntity = _entityIds.Allocate();
                            _drops.Spawn(
                                dropEntity,
                                new ItemStack(awardedProduce.Output, (ushort)quantity),
                                address);
                            SpawnDropView(
                                dropEntity,
                                (Vector3)environment.GetVoxelPosition(chunk, voxelIndex));
                        }

                        // A null produce definition counts as one-off.
                        var regrows = awardedProduce != null && awardedProduce.RegrowsAfterHarvest;
                        var cropKey = _content.GetDeclaration(crop.Crop).Key;
                        // A regrowing bush hands back a seed only every third pick.
                        var seedText = hasProduce
                            && (!regrows || (++_pickedSeedCount) % 3 == 0)
                            ? ReturnHarvestSeed(awardedProduce)
                            : string.Empty;
                        // Straw text is requested only when produce was awarded.
                        var strawText = hasProduce ? GiveHarvestStraw(cropKey, address) : string.Empty;
                        // The harvest is always settled back to Sprouting, and the result is
                        // ignored. What the crop looks like afterwards is decided by re-reading
                        // its state below.
                        _farmingAuthority.TrySettleHarvest(
                            _actor,
                            address,
                            (uint)CurrentAbilityTick,
                            CropStage.Sprouting);
                        // A ripe stage of a staged species is solid and reaches;
                        // a finished one-off crop removes itself.
                        var harvestedVoxel = VoxelValue.Empty;
                        // Only a regrowing crop whose settled stage has a ripe look that resolves
                        // gets a solid voxel. Every other case writes an empty voxel.
                        if (regrows
                            && _farmingAuthority.TryGetCrop(address, out var settledCrop)
                            && IsekaiFarmContent.TryGetStageLook(cropKey, (byte)settledCrop.Stage, out var ripeKey)
                            && _content.TryResolve(ripeKey, out var ripeVoxel))
                        {
                            harvestedVoxel = new VoxelValue(ripeVoxel);
                        }
                        else
                        {
                            // A one-off crop leaves prepared soil that is kept only
                            // on tilled ground; a regrowing bush without a ripe look
                            // stops being tracked.
                            if (!regrows
                                && _farmingAuthority.TryGetCrop(address, out var keptCrop)
                                && keptCrop.Stage == CropStage.Prepared
                                && (FarmLayout == null
                                    || !FarmLayout.TryStepBelow(address, out var tendedBelow)
                                    || !VoxelCallers.TryRead(tendedBelow, out var tendedSurface)
                                    || !_content.TryResolve(IsekaiFarmContent.TilledSoilVoxel, out var tendedTilled)
                                    || tendedSurface.Content != tendedTilled))
                            {
                                _farmingAuthority.TryRemoveCrop(address);
                            }
                            else if (regrows)
                            {
                                // A regrowing crop without a resolvable ripe look is removed here,
                                // even though its cell was already emptied.
                                _farmingAuthority.TryRemoveCrop(address);
                            }
                        }
                        // The chunk write comes first, then its accepted revision, so the
                        // environment coordinator reacts to the committed voxel.
                        VoxelCallers.Commit(address.Chunk, new[] { new VoxelWrite(address, harvestedVoxel) });
                        _chunkRevisions.CommitAccepted(address.Chunk);
                        // A false from ApplyEnvironmentalWrites ends the method with false. That
                        // skips feedback, mastery, status and resowing, while the harvest,
                        // inventory change and voxel write above remain done.
                        if (_environmentCoordinator != null
                            && _environmentCoordinator.OnVoxelChanged(address, out var harvestWrites, (uint)CurrentAbilityTick)
                            && !ApplyEnvironmentalWrites(harvestWrites))
                        {
                            return false;
                        }

                        _playerUi?.ShowInteractionFeedback(
                            BuiltInLocalizationKeys.SubmissionAccepted,
                            IxdeZaUiMessageSeverity.Notice);
                        var mastery = AwardHarvestMastery(crop, harvest, quantity);
                        // This label set says "thường" for a normal grade, unlike GradeName below,
                        // which says "loại thường".
                        var quality = harvestedQuality == CropQuality.Excellent
                            ? "thượng phẩm"
                            : harvestedQuality == CropQuality.Improved
                                ? "loại tốt"
                                : "thường";
                        var gained = regrows
                            ? "Hái được {0} quả ({1}); bụi cây sẽ ra quả lại."
                            : "Thu hoạch được {0} nông sản ({1}).";
                        // The straw, seed and mastery texts are appended straight after the base
                        // sentence with no separator.
                        var accepted = CompleteAcceptedAction(
                            string.Format(
                                gained + "{2}{3}{4}",
                                quantity,
                                quality,
                                strawText,
                                seedText,
                                mastery));
                        // Only one-off crops trigger a village field resow; regrowing bushes stay
                        // in place.
                        if (!regrows)
                        {
                            ResowVillageField(address);
                        }

                        NoteHarvestForSummoning();
                        return accepted;
                    }
                }
                else
                {
                    // The tended state replaces the local crop, so the status description below
                    // reflects any quality change from the care.
                    var cueText = TendCrop(address, crop, out crop);
                    _blockAudio?.PlayHit(tendCue);
                    // With no growth authority the report is the default value, and DescribeCrop
                    // reads that default.
                    var cueReport = _cropGrowthAuthority != null
                        ? _cropGrowthAuthority.EvaluateConditions(crop)
                        : default;
                    _playerUi?.ShowInteractionFeedback(
                        BuiltInLocalizationKeys.SubmissionAccepted,
                        IxdeZaUiMessageSeverity.Notice);
                    _statusMessage = DescribeCrop(crop, cueReport) + cueText;
                    // Tending always reports success, whether or not the care action was accepted.
                    return true;
                }
            }

            // Sowing needs an inventory and a non-empty selected hotbar slot; both misses return
            // false so other handlers can act.
            if (_inventory == null)
            {
                return false;
            }

            var selected = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            if (selected.IsEmpty)
            {
                return false;
            }

            // An equipped hoe retills any dug ground instead of planting.
            if (TryTillWithShovel(address, selected))
            {
                return true;
            }

            // The first pack crop whose seed matches the selected item wins; later crops with the
            // same seed are never chosen.
            ResolvedCropDefinition seedCrop;
            {
                seedCrop = null;
                foreach (var candidate in _activePack.Crops)
                {
                    if (candidate.Seed == selected.Item)
                    {
                        seedCrop = candidate;
                        break;
                    }
                }
            }
            if (seedCrop == null)
            {
                return false;
            }

            // The crop goes in the cell above the hit block. A missing environment coordinator, or
            // no cell above, returns false.
            var above = new VoxelAddress();
            if (_environmentCoordinator == null
                || !_environmentCoordinator.DynamicSimulation.Layout.TryStepAbove(address, out above))
            {
                return false;
            }
            // An occupied cell above is a handled rejection, so true is returned: the click is
            // consumed without planting.
            if (VoxelCallers.TryRead(above, out var occupied) && !occupied.IsEmpty)
            {
                SetRejectedStatus("Không gian bên trên đã có khối cản trở.");
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Notice);
                return true;
            }
            // An unreadable or empty hit block is not a handled case and returns false.
            if (!VoxelCallers.TryRead(address, out var below) || below.IsEmpty)
            {
                return false;
            }

            // The soil rule applies only when the crop names a valid required block. The message
            // differs when that block is the tilled soil voxel.
            if (seedCrop.RequiredSoilBlock.IsValid && below.Content != seedCrop.RequiredSoilBlock)
            {
                SetRejectedStatus(_content.TryResolve(IsekaiFarmContent.TilledSoilVoxel, out var tilledVoxel)
                    && seedCrop.RequiredSoilBlock == tilledVoxel
                    ? "Hạt này chỉ gieo được trên đất xới. Cầm Cuốc (hoặc Xẻng), nhấp phải vào đất hoặc cỏ để xới luống trước rồi gieo lên trên."
                    : "Hạt này chỉ mọc trên " + DisplayNameOfVoxel(seedCrop.RequiredSoilBlock) + ". Đặt khối đó xuống đất rồi gieo lên trên.");
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Notice);
                return true;
            }

            // A sapling roots only in tree ground and never on a laid road,
            // village path, trail or kept-out road column.
            if (IsSaplingCrop(seedCrop.Crop))
            {
                // A sapling is rejected when its ground key is not tree ground, or when the column
                // is a road, path, trail or kept-out road column.
                if (!IsekaiFarmContent.IsTreeGround(
                        _content.GetDeclaration(below.Content).Key)
                    || IsLaidRoadColumn(chunk, voxelIndex))
                {
                    SetRejectedStatus("Cây non chỉ trồng được trên đất hoặc cỏ, không trồng trên đường, nền lát hay khối đặt.");
                    _playerUi?.ShowInteractionFeedback(
                        BuiltInLocalizationKeys.SubmissionRejected,
                        IxdeZaUiMessageSeverity.Notice);
                    return true;
                }
            }

            // Soil is prepared only where no crop is tracked yet. A failed preparation rejects
            // with the authority's own message before any planting.
            if (!_farmingAuthority.TryGetCrop(above, out _))
            {
                var prepared = _farmingAuthority.TryPrepareSoil(
                    _actor,
                    above,
                    (uint)CurrentAbilityTick,
                    default,
                    below.Content);
                if (!prepared.IsAccepted)
                {
                    SetRejectedStatus(prepared.Message);
                    _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Notice);
                    return true;
                }
            }

            // Sense the sow the way Break and Place sense a well-aimed hit.
            var sowCue = _blockAudio != null
                ? _blockAudio.CaptureHit(_backend, address)
                : default;
            // The hit block's content is passed as the soil, matching the soil preparation call.
            var planted = _farmingAuthority.TryPlant(
                _actor,
                above,
                selected.Item,
                (uint)CurrentAbilityTick,
                default,
                below.Content);
            if (!planted.IsAccepted)
            {
                SetRejectedStatus(planted.Message);
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Notice);
                return true;
            }

            // The seed is removed only after an accepted plant. If removal fails, the crop stays
            // planted and the inventory is left as it was.
            if (_inventories.TryRemoveFromSlot(
                _actor,
                _inventory.Revision,
                _inventory.SelectedHotbarSlot,
                selected.Item,
                1,
                out var removed,
                out _))
            {
                ApplyInventory(removed);
            }

            // A staged crop shows its young sprout from its first moment; a
            // one-off seed keeps its warm seedling.
            var stageVoxel = ContentHandle.Invalid;
            // The stage look for the Seed stage is preferred, with the spirit herb voxel as
            // fallback; a sapling's wooden look then overrides both.
            if (IsekaiFarmContent.TryGetStageLook(_content.GetDeclaration(seedCrop.Crop).Key, (byte)CropStage.Seed, out var sproutKey)
                && _activePack.Content.TryResolve(sproutKey, out var sproutHandle)
                && sproutHandle.IsValid)
            {
                stageVoxel = sproutHandle;
            }
            else if (_activePack.Content.TryResolve(BuiltInWorldPackIds.SpiritHerbVoxel, out var seedling) && seedling.IsValid)
            {
                stageVoxel = seedling;
            }

            // A sown sapling is the tree's first wooden stage.
            if (IsSaplingCrop(seedCrop.Crop) && TryGetSaplingLook(out var wood))
            {
                stageVoxel = wood;
            }

            // When no look resolves, no voxel is written and the crop exists only in the farming
            // authority.
            if (stageVoxel.IsValid)
            {
                VoxelCallers.Commit(above.Chunk, new[] { new VoxelWrite(above, new VoxelValue(stageVoxel)) });
                _chunkRevisions.CommitAccepted(above.Chunk);
                // The coordinator is non-null here because a null coordinator already returned
                // false at the step-above check.
                if (_environmentCoordinator.OnVoxelChanged(above, out var stageWrites, (uint)CurrentAbilityTick)
                    && !ApplyEnvironmentalWrites(stageWrites))
                {
                    return false;
                }
            }

            _blockAudio?.Play(sowCue);

            _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Notice);
            // The estimate includes the soil's growth bonus and the crop's pace.
            const int paceDenominator = 3;
            // Without a growth authority, or without a crop read back above, the soil pace is 1.
            var soilPace = _cropGrowthAuthority != null
                && _farmingAuthority.TryGetCrop(above, out var plantedCrop)
                ? _cropGrowthAuthority.SoilGrowthFactor(plantedCrop)
                : 1f;
            var cropPace = _cropGrowthAuthority != null
                ? _cropGrowthAuthority.PaceOf(seedCrop.Crop)
                : 1f;
            // Garden crops get soil pace × 1.25 × crop pace; saplings use the soil pace alone.
            // With soil 1.2 and crop pace 1, a garden crop's factor is 1.5.
            var paceFactor = IsSaplingCrop(seedCrop.Crop)
                ? soilPace // a sapling stage is not a garden crop: only the soil bonus
                : soilPace * 1.25f * cropPace;
            // StageDurationTicks 1200 gives 1200 × 3 / 20 / 60 = 3, which divided by a factor of
            // 1.5 is 2 minutes. The 0.01 floor keeps a zero or negative factor from dividing by
            // zero; a factor of 0 becomes 300.
            var minutes = (long)seedCrop.StageDurationTicks * paceDenominator / 20f / 60f
                          / Mathf.Max(0.01f, paceFactor);
            // The invariant culture keeps "." as the decimal separator, and {0:0.#} shows at most
            // one decimal, e.g. 2.4.
            return CompleteAcceptedAction(
                IsSaplingCrop(seedCrop.Crop)
                    ? string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "Đã trồng cây non. Cây lớn thành cây phong sau khoảng {0:0.#} phút nếu đủ nắng; tưới thì cây lớn nhanh hơn, để khô thì chậm gấp đôi.",
                        minutes)
                    : string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "Đã gieo. Cây chín sau khoảng {0:0.#} phút nếu đủ nắng và nước; nhấp phải vào cây để tưới và nhổ cỏ mỗi giai đoạn cho vụ được mùa, {1}",
                        minutes,
                        seedCrop.RegrowsAfterHarvest
                            ? "khi quả chín thì nhấp để hái; bụi cây ở lại và ra quả lại."
                            : "khi lúa chín vàng thì nhấp để gặt, được cả rơm. Lúa là cây ruộng nước: cần nước ngay ô bên cạnh, xa nước thì lớn rất chậm."));
        }

        /// <summary>
        /// Cares for an already planted crop in place with its first accepted
        /// care action. Returns feedback to append, or empty.
        /// </summary>
        private string TendCrop(VoxelAddress address, CropState crop, out CropState after)
        {
            // The input state is returned unchanged unless an accepted care is read back from the
            // authority.
            after = crop;
            // A crop with no definition or no accepted care actions gets no care attempt and no
            // feedback.
            if (!_activePack.TryGetCrop(crop.Crop, out var definition)
                || definition.AcceptedCareActions == null
                || definition.AcceptedCareActions.Count == 0)
            {
                return string.Empty;
            }

            // Only the first accepted care action is ever tried.
            var result = _farmingAuthority.TryCare(
                _actor,
                address,
                definition.AcceptedCareActions[0],
                (uint)CurrentAbilityTick);
            if (result.IsAccepted)
            {
                // If the tended crop cannot be read back, the quality in the message comes from
                // the pre-care state.
                if (_farmingAuthority.TryGetCrop(address, out var tended))
                {
                    after = tended;
                }

                return " Đã tưới nước và nhổ cỏ: vụ này sẽ được " + GradeName(after.Quality) + ".";
            }

            // AlreadyCared gets its own hint; every other refusal returns empty text.
            if (result.Status == FarmingTransactionStatus.AlreadyCared)
            {
                return " Giai đoạn này đã chăm rồi, chờ cây lớn thêm.";
            }

            return string.Empty;
        }

        private string DescribeCrop(CropState crop, CropEnvironmentalReport report)
        {
            // The produce name comes from the crop's output item label, falling back to a generic
            // word when the definition or label is missing.
            var produceName = _activePack.TryGetCrop(crop.Crop, out var definition)
                && BuiltInItemPresentationNames.TryGet(_content.GetDeclaration(definition.Output).Key, localized: true, out var produceLabel)
                ? produceLabel
                : "Cây";
            // Seed, Sprouting and Growing map to 1 to 3; any other stage, mature or not, shows as
            // 4 of 4.
            var stageNumber = crop.Stage == CropStage.Seed
                ? 1
                : crop.Stage == CropStage.Sprouting
                    ? 2
                    : crop.Stage == CropStage.Growing
                        ? 3
                        : 4;
            // An invalid crop handle yields a default key, which then drives the field-crop checks
            // below.
            var cropKey = crop.Crop.IsValid
                ? _content.GetDeclaration(crop.Crop).Key
                : default(ContentKey);
            // Field crops take species-specific stage names; all other crops share one generic set
            // in which anything past Growing reads as ripe.
            var stage = IsekaiFarmContent.IsFieldCrop(cropKey)
                ? CropStageName(cropKey, crop.Stage)
                : crop.Stage == CropStage.Seed
                    ? "mới gieo"
                    : crop.Stage == CropStage.Sprouting
                        ? "đang nảy mầm"
                        : crop.Stage == CropStage.Growing
                            ? "đang lớn, sắp ra hoa"
                            : "đã chín";
            // The soil growth bonus reads off the crop itself.
            var isTilled = _cropGrowthAuthority != null
                && _cropGrowthAuthority.SoilGrowthFactor(crop) > 1f;
            // Checks run in priority order: soil that cannot grow, then missing sunlight, then
            // hydration. Only the first match sets the note.
            var note = !report.CanGrow
                ? IsekaiFarmContent.IsFieldCrop(cropKey)
                    ? "Đất bên dưới không phải đất xới nên cây không lớn."
                    : "Đất bên dưới không hợp nên cây không lớn."
                : !report.HasSunlight
                    ? "Bị che nắng nên lớn rất chậm."
                    : report.IsHydrated
                        ? "Đủ nắng và nước, lớn nhanh."
                        : "Đủ nắng nhưng khô: đặt nước gần (trong 4 ô) hoặc tưới để lớn nhanh hơn.";
            // The tilled-soil remark is added only when the soil factor exceeds 1 and the crop can
            // grow at all.
            if (isTilled && report.CanGrow)
            {
                note += " Đất xới giúp cây lớn nhanh hơn.";
            }

            return produceName + " " + stage + " (giai đoạn " + stageNumber + "/4, " + GradeName(crop.Quality) + "). " + note;
        }

        private static string GradeName(CropQuality quality)
        {
            // Any grade other than Excellent or Improved falls back to the ordinary label.
            return quality == CropQuality.Excellent
                ? "thượng phẩm"
                : quality == CropQuality.Improved
                    ? "loại tốt"
                    : "loại thường";
        }

        /// <summary>
        /// The name comes from the item bound to the voxel, when the block catalog has one and that
        /// item has a localized label.
        /// </summary>
        private string DisplayNameOfVoxel(ContentHandle voxel)
        {
            // The readout surface, like fauna names: the voxel's owning item.
            if (_itemBlockCatalog != null
                && _itemBlockCatalog.TryGetByVoxel(voxel, out var binding)
                && BuiltInItemPresentationNames.TryGet(_content.GetDeclaration(binding.Item).Key, localized: true, out var label))
            {
                return label;
            }

            // Falls back to the voxel's raw content key.
            return _content.GetDeclaration(voxel).Key.Value;
        }
    }
}
