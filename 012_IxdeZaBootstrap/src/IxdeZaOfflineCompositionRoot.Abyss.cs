/*
 * Guards and context for full-column replay, biome material capture, ability visual effects,
 * per-slot skill styles and the abyss layer of the floating-islands kingdom. BindAbilityVfx
 * installs PresentAbilityVfx as the presentation hook. That hook and ServiceAbilityVfx both
 * resolve effects through TryGetAbilityVfx, which tries the formula style path (backed by the
 * _skillVfxStyles cache) before the pack table. ServiceAbilityVfx matches projectile poses against
 * _abilityVfxFlights on each call. ServiceAbyss runs the ground painter, abyss weight,
 * post-processing, ambience and the demon route, whose step and crystal count live in one village
 * ground record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Bootstrap.Vfx;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Precondition check before replay: if any enrollment owner, mutation depth, source
        /// posting or update, pending source request, or held template or ability mutation
        /// ownership is present, it throws. Only a fully idle root and scene window passes.
        /// </summary>
        internal void RequireDetachedFullColumnWindow()
        {
            if (_templateAgentEnrollmentOwner != null
                || _templateRootSceneMutationDepth != 0
                || _offlineAgentEnrollmentMutationDepth != 0
                || _templateSourcePosting
                || _templateRootUpdateExecuting
                || _templateSourceRequest != null
                || (_templateAuthority != null && _templateAuthority.HasHeldMutationOwnership)
                || (_abilityAuthority != null && _abilityAuthority.HasHeldMutationOwnership))
            {
                throw new InvalidOperationException("Full-column replay requires a detached root authority and scene window.");
            }
        }

        /// <summary>
        /// Gathers what a replay needs: a re-check delegate, the generation preset named by the
        /// admitted provenance's template key, and the root's content registry.
        /// </summary>
        internal void GetFullColumnContext(
            out Action current,
            out VoxelPlay4WorldGenerationPreset preset,
            out FrozenContentRegistry content)
        {
            // Any background save is drained before readiness and provenance are read.
            DrainBackgroundSave();
            // A root that is not ready, has no identity session, or has no admitted generation
            // provenance is rejected with an exception.
            if (!IsReady
                || _identitySession == null
                || !_identitySession.TryGetAdmittedGenerationProvenance(out WorldGenerationProvenance provenance))
            {
                throw new InvalidOperationException("Full-column replay requires admitted native provenance.");
            }

            RequirePlainNativeModelContext(provenance);
            // The delegate captures the provenance from this call. Later checks therefore test the
            // same provenance, and throw if the root has stopped being ready.
            current = () =>
            {
                if (!IsReady)
                {
                    throw new InvalidOperationException("Full-column replay root is no longer ready.");
                }

                RequirePlainNativeModelContext(provenance);
            };

            // By this point the current delegate is already assigned, but a missing preset still
            // throws and the caller receives nothing.
            if (!IxdeZaWorldSelection.WorldContentRegistry.TryGetPreset(provenance.TemplateKey, out preset))
            {
                throw new InvalidOperationException("Full-column preset unavailable.");
            }

            // Hands out the root's own registry reference rather than a snapshot.
            content = _content;
        }

        /// <summary>
        /// The three capture variants pass the same environment, pack bindings, content and budget.
        /// They differ only in the expected profile: none, a sky-island profile, or a strata
        /// profile.
        /// </summary>
        internal NativeRootBiomeMaterialInputs CaptureSelectedMaterialFence(NativeStorageBudget budget, FrozenContentRegistry content)
        {
            return NativeRootBiomeMaterialInputs.Capture(Environment, _packBindings, content, budget);
        }

        internal NativeRootBiomeMaterialInputs CaptureSelectedMaterialFenceWithSky(
            NativeStorageBudget budget,
            FrozenContentRegistry content,
            VoxelPlay4SkyIslandProfile expectedProfile)
        {
            return NativeRootBiomeMaterialInputs.CaptureWithSky(Environment, _packBindings, content, budget, expectedProfile);
        }

        internal NativeRootBiomeMaterialInputs CaptureSelectedMaterialFenceWithStrata(
            NativeStorageBudget budget,
            FrozenContentRegistry content,
            VoxelPlay4StrataProfile expectedProfile)
        {
            return NativeRootBiomeMaterialInputs.CaptureWithStrata(Environment, _packBindings, content, budget, expectedProfile);
        }

        /// <summary>
        /// Batch mode gets no visual binding at all. Otherwise the shared VFX system is given the
        /// voxel solidity and light queries, and ability presentation is routed to
        /// PresentAbilityVfx.
        /// </summary>
        private void BindAbilityVfx()
        {
            if (UnityEngine.Application.isBatchMode)
            {
                return;
            }

            if (_voxelVfx != null)
            {
                VfxSystem.Shared.SetWorld(_voxelVfx.IsSolidAt, _voxelVfx.LightAt);
            }

            if (_abilityPresentation != null)
            {
                _abilityPresentation.ExternalVisual = PresentAbilityVfx;
            }
        }

        /// <summary>
        /// Loaded lazily on first use (with a null argument) and then reused for the life of the
        /// root.
        /// </summary>
        private IxdeZaSkillVfxStore SkillVfxStore => _skillVfxStore ??= IxdeZaSkillVfxStore.Load(null);

        /// <summary>Custom skill styles are kept per world slot, or under "offline" when no slot is known.</summary>
        private string SkillVfxScope => !string.IsNullOrEmpty(_lastInteractiveWorldSlot) ? _lastInteractiveWorldSlot : "offline";

        /// <summary>
        /// A style stored for the draft's id under the current scope wins and is reported as
        /// custom. Otherwise a style is derived from the blueprint and custom stays false. A null
        /// or invalid draft always derives.
        /// </summary>
        internal VfxSkillStyle CaptureSkillVfxStyle(AbilityFormulaBlueprint draft, out bool custom)
        {
            custom = false;
            if (draft != null
                && draft.Id.IsValid
                && SkillVfxStore.TryGet(SkillVfxScope, draft.Id.Value, out VfxSkillStyle stored))
            {
                custom = true;
                return stored;
            }

            return DeriveSkillVfxStyle(draft);
        }

        /// <summary>
        /// Drafts that are null or lack a valid id are ignored. A null style is passed on to the
        /// store as null.
        /// </summary>
        internal void SaveSkillVfxStyle(AbilityFormulaBlueprint draft, VfxSkillStyle style)
        {
            if (draft == null || !draft.Id.IsValid)
            {
                return;
            }

            SkillVfxStore.Set(SkillVfxScope, draft.Id.Value, style?.Clamped());
            // Cached styles are keyed by formula id and revision, so they could still hold the
            // replaced style; clearing forces the next lookup back to the store.
            _skillVfxStyles.Clear();
        }

        /// <summary>
        /// The derivation asks this resolver for content keys. The resolver returns null when there
        /// is no content, when the handle is invalid, or when the declaration lookup throws.
        /// </summary>
        private VfxSkillStyle DeriveSkillVfxStyle(AbilityFormulaBlueprint blueprint)
        {
            return IsekaiSkillVfxStyles.Derive(blueprint, handle =>
            {
                if (_content == null || !handle.IsValid)
                {
                    return null;
                }

                try
                {
                    return _content.GetDeclaration(handle).Key;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Only non-authored invocations with a valid formula id take this path. The order is:
        /// cached entry, then the live draft from the formula authority, then a stored style for
        /// the id. A null result fails and is not cached.
        /// </summary>
        private bool TryGetFormulaVfxStyle(AbilityInvocation invocation, out VfxSkillStyle style, out bool custom)
        {
            style = null;
            custom = false;
            if (invocation.IsAuthored || !invocation.FormulaId.IsValid)
            {
                return false;
            }

            (AbilityFormulaId, uint) key = (invocation.FormulaId, invocation.FormulaRevision);
            if (_skillVfxStyles.TryGetValue(key, out (VfxSkillStyle, bool) cached))
            {
                style = cached.Item1;
                custom = cached.Item2;
                return true;
            }

            AbilityFormulaBlueprint draft = null;
            if (_formulaAuthority != null)
            {
                // Only the draft output of TryGetDraft is used here.
                _formulaAuthority.TryGetDraft(invocation.FormulaId, out _, out _, out draft);
            }

            if (draft != null)
            {
                style = CaptureSkillVfxStyle(draft, out custom);
            }
            else if (SkillVfxStore.TryGet(SkillVfxScope, invocation.FormulaId.Value, out VfxSkillStyle stored))
            {
                style = stored;
                // A style read straight from the store counts as custom whenever it is non-null.
                custom = style != null;
            }
            else
            {
                return false;
            }

            if (style == null)
            {
                return false;
            }

            // Rather than evicting single entries, the whole cache is dropped once it holds more
            // than StructureClearanceMaxRise entries; the new entry is then added.
            if (_skillVfxStyles.Count > StructureClearanceMaxRise)
            {
                _skillVfxStyles.Clear();
            }

            _skillVfxStyles[key] = (style, custom);
            return true;
        }

        /// <summary>
        /// Heal, Buff, Area and Ward map directly. Every other family is judged by the effect key's
        /// text: containing "ward", "skin" or "shield" (case-sensitive) gives Ward, anything else
        /// Hit. For example, a key with "shield" in it gives Ward, and "fire" gives Hit.
        /// </summary>
        private static VfxPulseKind PulseKindOf(AbilityEffectFamily family, ContentKey key)
        {
            switch (family)
            {
                case AbilityEffectFamily.Heal:
                    return VfxPulseKind.Heal;
                case AbilityEffectFamily.Buff:
                    return VfxPulseKind.Buff;
                case AbilityEffectFamily.Area:
                    return VfxPulseKind.Burst;
                case AbilityEffectFamily.Ward:
                    return VfxPulseKind.Ward;
                default:
                    string name = key.ToString();
                    return name.Contains("ward") || name.Contains("skin") || name.Contains("shield")
                        ? VfxPulseKind.Ward
                        : VfxPulseKind.Hit;
            }
        }

        /// <summary>
        /// The effects for one ability effect: a formula's own style wins when it
        /// is custom, unlisted or a projectile; otherwise the pack's table, with
        /// unlisted projectiles falling back to the default projectile.
        /// </summary>
        private bool TryGetAbilityVfx(ContentHandle effect, AbilityEffectFamily family, AbilityInvocation? invocation, out AbilityVfxSet set)
        {
            // With no content registry or an invalid handle, there are no visuals.
            set = default;
            if (_content == null || !effect.IsValid)
            {
                return false;
            }

            ContentKey key;
            try
            {
                // A declaration lookup that throws is treated as "no visuals" rather than
                // surfacing the exception.
                key = _content.GetDeclaration(effect).Key;
            }
            catch (Exception)
            {
                return false;
            }

            bool listed = IsekaiAbilityVfxTable.TryGet(key, out IsekaiAbilityVfxTable.Entry entry);
            // Example: a listed non-projectile effect whose formula style is not custom skips this
            // branch and uses the table; the same effect with a custom style is composed here.
            if (invocation.HasValue
                && TryGetFormulaVfxStyle(invocation.Value, out VfxSkillStyle style, out bool custom)
                && (custom || !listed || family == AbilityEffectFamily.Projectile))
            {
                // Movement effects that reach the formula path get no visuals. They return false
                // here instead of falling back to the table.
                if (family == AbilityEffectFamily.Movement)
                {
                    return false;
                }

                VfxSkillEffects composed = VfxSkillComposer.Compose(style);
                // Projectiles take the composed cast, travel and impact parts with no pulse. Other
                // families take only a pulse, whose kind comes from PulseKindOf.
                set = family == AbilityEffectFamily.Projectile
                    ? new AbilityVfxSet(composed.Cast, composed.Travel, composed.Impact, null)
                    : new AbilityVfxSet(null, null, null, composed.Pulse(PulseKindOf(family, key)));
                return true;
            }

            // An unlisted non-projectile has nothing to show. An unlisted projectile uses the
            // table's default projectile entry.
            if (!listed)
            {
                if (family != AbilityEffectFamily.Projectile)
                {
                    return false;
                }

                entry = IsekaiAbilityVfxTable.DefaultProjectile;
            }

            // Any entry id missing from VfxPresets becomes a null slot in the set.
            set = new AbilityVfxSet(
                AbilityVfxPreset(entry.Cast),
                AbilityVfxPreset(entry.Travel),
                AbilityVfxPreset(entry.Impact),
                AbilityVfxPreset(entry.Pulse));
            return true;
        }

        private static VfxEffect AbilityVfxPreset(string id)
        {
            return VfxPresets.TryGet(id, out VfxEffect effect) ? effect : null;
        }

        /// <summary>
        /// Returns whether the visual was handled. The invocation context applies only while
        /// _abyssVfxPresenting refers to this same effect; otherwise resolution runs without a
        /// formula style.
        /// </summary>
        private bool PresentAbilityVfx(IsekaiAbilityPresentationEvent presented)
        {
            AbilityInvocation? invocation = _abilityVfxPresenting != null && _abilityVfxPresenting.Effect == presented.Effect
                ? _abilityVfxPresenting.Invocation
                : (AbilityInvocation?)null;
            if (!VfxSystem.Enabled || !TryGetAbilityVfx(presented.Effect, presented.Family, invocation, out AbilityVfxSet vfx))
            {
                return false;
            }

            // Projectiles are drawn in flight by ServiceAbilityVfx.
            if (presented.Family == AbilityEffectFamily.Projectile)
            {
                // No effect is played here. Reporting true when a travel effect exists tells the
                // caller the visual is covered by the flight pass.
                return vfx.Travel != null;
            }

            if (vfx.Pulse == null)
            {
                return false;
            }

            // The pulse lands on the affected entity, or on the source actor when no affected
            // entity is valid.
            EntityId target = presented.AffectedEntity.IsValid ? presented.AffectedEntity : presented.SourceActor;
            if (!TryGetAbilityVfxFeet(target, out Vector3 feet, out Quaternion facing))
            {
                return false;
            }

            float scale = 1f;
            if (presented.Family == AbilityEffectFamily.Area
                && _abilityVfxPresenting != null
                && _abilityVfxPresenting.RadiusMillimeters > 0u)
            {
                // Example: a 1600 mm radius gives scale 2. A 400 mm radius gives 0.5, which is
                // clamped up to 0.6. A 4000 mm radius gives 5, which is clamped down to 4.
                scale = Mathf.Clamp(_abilityVfxPresenting.RadiusMillimeters / 800f, 0.6f, 4f);
            }

            // Sound follows only a play that returned a valid handle, and is placed one unit above
            // the feet.
            bool played = VfxSystem.Shared.Play(vfx.Pulse, feet, facing, scale, null).IsValid;
            if (played)
            {
                PlaySpellAudio(IxdeZaSpellSound.FromEffectId(vfx.Pulse.id), IxdeZaSpellSound.Phase.Pulse, feet + Vector3.up);
            }

            return played;
        }

        /// <summary>
        /// The local player is resolved through the controller and camera; other actors through the
        /// creature scene. Anything else fails.
        /// </summary>
        private bool TryGetAbilityVfxFeet(EntityId actor, out Vector3 feet, out Quaternion facing)
        {
            feet = default;
            facing = Quaternion.identity;
            if (actor == _actor && controller != null)
            {
                feet = controller.transform.position;
                Camera camera = environment != null && environment.cameraMain != null
                    ? environment.cameraMain
                    : Camera.main;
                // The camera falls back from the environment's main camera to Camera.main, then to
                // the controller's own forward vector.
                Vector3 forward = camera != null ? camera.transform.forward : controller.transform.forward;
                forward.y = 0f;
                // A view straight up or down flattens to almost zero length, so facing stays at
                // identity.
                if (forward.sqrMagnitude > 0.0001f)
                {
                    facing = Quaternion.LookRotation(forward.normalized);
                }

                CharacterController body = controller.GetComponent<CharacterController>();
                // The transform position is lowered to the feet by half the CharacterController
                // height, for example 0.9 for a height of 1.8, or by 0.9 when no such component is
                // found.
                feet.y -= body is not null ? body.height * 0.5f : 0.9f;
                return true;
            }

            if (_creatureScene != null && _creatureScene.TryGetActor(actor, out IsekaiCreatureActorView view))
            {
                feet = view.transform.position;
                // Creatures keep only their yaw, so pulses stay upright.
                facing = Quaternion.Euler(0f, view.transform.eulerAngles.y, 0f);
                return true;
            }

            return false;
        }

        private void ServiceAbilityVfx()
        {
            // Returns at once when there are no flights and no active projectiles, before any
            // scratch collection is touched.
            if (_abilityVfxFlights.Count == 0
                && (_abilityProjectiles == null || _abilityProjectiles.ActiveCount == 0))
            {
                return;
            }

            if (UnityEngine.Application.isBatchMode)
            {
                return;
            }

            VfxSystem vfx = VfxSystem.Shared;
            float now = Time.time;
            // The scratch collections are reused across calls and must be emptied before they are
            // refilled from the projectile tracker.
            _abilityVfxPoses.Clear();
            _abilityVfxEnds.Clear();
            _abilityVfxSeen.Clear();
            _abilityProjectiles?.CopyActivePoses(_abilityVfxPoses);
            _abilityProjectiles?.DrainEndedPoses(_abilityVfxEnds);

            foreach (IxdeZaAbilityProjectilePose pose in _abilityVfxPoses)
            {
                // Every effect with an active pose is marked seen; the final pass uses this set to
                // find orphaned flights.
                _abilityVfxSeen.Add(pose.Effect);
                Quaternion rotation = pose.Direction.sqrMagnitude > 1e-06f
                    ? Quaternion.LookRotation(pose.Direction)
                    : Quaternion.identity;
                if (!_abilityVfxFlights.TryGetValue(pose.Effect, out AbilityVfxFlight flight))
                {
                    // Effects with no travel visual get no flight record, so they are resolved
                    // again on each later call while their pose stays active.
                    if (!TryGetAbilityVfx(pose.Effect.Effect, pose.Effect.Family, pose.Effect.Invocation, out AbilityVfxSet set)
                        || set.Travel == null)
                    {
                        continue;
                    }

                    if (set.Cast != null)
                    {
                        // The cast burst plays once, at launch, scaled by StockCameraRise.
                        vfx.Play(set.Cast, pose.Position, rotation, StockCameraRise, null);
                    }

                    flight = new AbilityVfxFlight
                    {
                        Handle = vfx.Play(set.Travel, pose.Position, rotation, 1f, null),
                        Pose = pose.Position,
                        Direction = pose.Direction,
                        Speed = pose.Speed,
                        PoseTime = now,
                        Impact = set.Impact,
                        Element = IxdeZaSpellSound.FromEffectId(set.Travel.id),
                    };
                    PlaySpellAudio(flight.Element, IxdeZaSpellSound.Phase.Launch, pose.Position);
                    _abilityVfxFlights[pose.Effect] = flight;
                }
                else if (pose.Position != flight.Pose)
                {
                    flight.Pose = pose.Position;
                    flight.Direction = pose.Direction;
                    flight.PoseTime = now;
                }

                // Carry the trail forward between simulation poses.
                float elapsed = Mathf.Min(now - flight.PoseTime, BenchItemFootprint);
                vfx.SetPose(flight.Handle, flight.Pose + flight.Direction * (flight.Speed * elapsed), rotation);
            }

            foreach (IxdeZaAbilityProjectilePose ended in _abilityVfxEnds)
            {
                // Ended poses for effects that never got a flight are skipped.
                if (!_abilityVfxFlights.Remove(ended.Effect, out AbilityVfxFlight flight))
                {
                    continue;
                }

                vfx.Stop(flight.Handle);
                // The finish effect faces back along the reverse of the travel direction.
                Quaternion rotation = ended.Direction.sqrMagnitude > 1e-06f
                    ? Quaternion.LookRotation(-ended.Direction)
                    : Quaternion.identity;
                bool expired = ended.End == IxdeZaAbilityProjectileEnd.Expired;
                // An expired projectile plays the "fizzle" preset and fizzle sound, with no light.
                // Any other end plays the flight's stored impact and flashes light.
                VfxEffect finish = expired ? AbilityVfxPreset("fizzle") : flight.Impact;
                if (finish != null)
                {
                    vfx.Play(finish, ended.Position, rotation, 1f, null);
                }

                PlaySpellAudio(
                    flight.Element,
                    expired ? IxdeZaSpellSound.Phase.Fizzle : IxdeZaSpellSound.Phase.Impact,
                    ended.Position);
                if (!expired)
                {
                    // The light sits 0.4 units back from the end point along the normalized
                    // direction, on the side the projectile came from.
                    FlashSpellLight(flight.Element, ended.Position - ended.Direction.normalized * 0.4f, 1f);
                }
            }

            // Flights whose projectile vanished without an end pose are stopped too.
            _abilityVfxGone.Clear();
            // Keys are gathered into a separate list first, because removing from the dictionary
            // while enumerating it would throw.
            foreach (KeyValuePair<AbilityEffectRuntimeEvent, AbilityVfxFlight> entry in _abilityVfxFlights)
            {
                if (!_abilityVfxSeen.Contains(entry.Key))
                {
                    _abilityVfxGone.Add(entry.Key);
                }
            }

            foreach (AbilityEffectRuntimeEvent gone in _abilityVfxGone)
            {
                vfx.Stop(_abilityVfxFlights[gone].Handle);
                _abilityVfxFlights.Remove(gone);
            }
        }

        /// <summary>
        /// Abyss presence at the player's feet, for the renderer's atmosphere.
        /// 0 outside the floating islands or while travel holds the player.
        /// </summary>
        public float AbyssWeight => _abyssWeight;

        /// <summary>True while an abyss vision kind is active.</summary>
        public bool IsAbyssVisionActive => _visionKind != 0;

        /// <summary>The abyss ground painter, or null when none is bound.</summary>
        public IxdeZaAbyssGround AbyssGround => _abyssGround;

        /// <summary>
        /// The demon route's current step. The record rides in the village
        /// ground records, so the route persists with the save. A missing record
        /// reads as the first step; <see cref="HasDemonRouteRecord"/> tells the
        /// two apart.
        /// </summary>
        public IsekaiDemonRoute.Step DemonRouteStep
        {
            get
            {
                // The stored index is clamped to 0..5 before the cast; for example, a stored 9
                // reads as step 5.
                return _villageGroundRecords.TryGetValue(DemonRouteRecordKey, out StructurePlacementSaveState route)
                    ? (IsekaiDemonRoute.Step)Mathf.Clamp(route.Anchor.LocalIndex, 0, 5)
                    : IsekaiDemonRoute.Step.FindGate;
            }
        }

        /// <summary>The crystals brought back so far, kept in the route record's chunk X. Reads 0 until the route has a record.</summary>
        public int DemonRouteCrystals
        {
            get
            {
                // A negative stored X reads as zero crystals.
                return _villageGroundRecords.TryGetValue(DemonRouteRecordKey, out StructurePlacementSaveState route) ? Mathf.Max(0, route.Anchor.Chunk.X) : 0;
            }
        }

        private bool HasDemonRouteRecord => _villageGroundRecords.ContainsKey(DemonRouteRecordKey);

        /// <summary>
        /// One writer for the route record, so callers need not repeat the
        /// anchor layout: the step rides in the local index, the crystal count
        /// in the chunk X.
        /// </summary>
        private void SetDemonRouteStep(IsekaiDemonRoute.Step step, int crystals)
        {
            // Overwrites any earlier record under the route key. Only the chunk X and the local
            // index carry data; chunk Y and Z are always zero.
            _villageGroundRecords[DemonRouteRecordKey] = new StructurePlacementSaveState(
                DemonRouteRecordKey,
                new VoxelAddress(new ChunkCoord(crystals, 0, 0), (int)step),
                false);
            Debug.Log("IXDEZA_DEMON_ROUTE step=" + step + " crystals=" + crystals);
        }

        /// <summary>
        /// The abyss folk, rolled from the world seed and rolled again only when
        /// that seed changes, so the name and greetings hold.
        /// </summary>
        public IsekaiDemonFolk.Folk AbyssFolk
        {
            get
            {
                // An unknown seed counts as 0. The folk is cached and rolled again only when the
                // seed differs from the one used last time.
                uint seed = _identityGenerationSeed ?? 0;
                if (_abyssFolk == null || _abyssFolkSeed != seed)
                {
                    _abyssFolk = IsekaiDemonFolk.Roll(seed);
                    _abyssFolkSeed = seed;
                }

                return _abyssFolk;
            }
        }

        /// <summary>The rolled folk as a still figure with its label and greetings.</summary>
        private WorldFigurePlacement AbyssFolkPlacement()
        {
            // Reads AbyssFolk, so the figure follows the current seed's folk.
            IsekaiDemonFolk.Folk folk = AbyssFolk;
            return new WorldFigurePlacement(
                folk.Character,
                WorldFigureConduct.Still,
                new (float, float)[] { (-8f, -18f) },
                WorldSettleTimeoutSeconds,
                IsekaiDemonRoute.FolkSpeaker,
                IsekaiDemonFolk.Label(folk),
                folk.Greetings,
                OpeningWalkSeconds,
                3f);
        }

        private string DemonRouteSpeakerName(ContentKey speaker)
        {
            // Speaker names resolve against the current folk, so they match the placed figure.
            return IsekaiDemonRoute.SpeakerName(speaker, AbyssFolk);
        }

        /// <summary>
        /// The order on each call is: UI hook, ground painter, weight, atmosphere, vision pulse,
        /// post-processing, ambience, then the demon route. The weight is non-zero only in the
        /// floating-islands dimension with a controller and no travel hold or veil.
        /// </summary>
        private void ServiceAbyss()
        {
            HookDemonRouteUi();
            bool kingdom = ActiveDimension == BuiltInWorldPackIds.FloatingIslandsDimension;
            ServiceAbyssGround(kingdom);

            float weight = 0f;
            if (kingdom
                && controller != null
                && !IsTravelArrivalHeld
                && !_travelVeilActive)
            {
                Vector3 feet = controller.transform.position;
                weight = IsekaiAbyss.Weight(feet.x, feet.z);
                // The crystal keeper runs only where the weight is positive and is throttled on
                // unscaled time, so a paused game still advances it.
                if (_abyssGround != null
                    && environment != null
                    && Time.unscaledTime >= _abyssKeeperAt
                    && weight > 0f)
                {
                    // Keep the crystals around the player, at most every half second.
                    _abyssKeeperAt = Time.unscaledTime + 0.5f;
                    _abyssGround.KeepCrystals(environment, feet.x, feet.z, AbyssKeeperReach);
                }
            }

            // Outside the kingdom the weight is zero, so leaving it zeroes the atmosphere and
            // grade on the same call.
            _abyssWeight = weight;
            if (_atmosphere != null)
            {
                _atmosphere.AbyssWeight = weight;
            }

            float pulse = ServiceAbyssVision();
            // Example: a full weight of 1 gives a grade of 0.9.
            IxdeZaPostProcessing.AbyssGrade = weight * 0.9f;
            IxdeZaPostProcessing.AbyssPulse = pulse;
            ServiceAbyssAmbience(weight, pulse);

            if (kingdom)
            {
                ServiceDemonRoute();
            }
        }

        /// <summary>
        /// The abyss ambience, driven by the abyss weight and the vision pulse.
        /// Once both stay quiet for four seconds the ambience object is destroyed.
        /// </summary>
        private void ServiceAbyssAmbience(float weight, float pulse)
        {
            // Below 0.001 for both inputs counts as quiet; any louder call resets the timer.
            if (weight <= 0.001f && pulse <= 0.001f)
            {
                if (_abyssAmbience == null)
                {
                    return;
                }

                _abyssAmbience.Weight = 0f;
                _abyssAmbience.Vision = 0f;
                // A negative value marks "not quiet". The first quiet call stamps the time, and
                // the object is destroyed after more than 4 s of unscaled quiet.
                if (_abyssQuietSince < 0f)
                {
                    _abyssQuietSince = Time.unscaledTime;
                }

                if (Time.unscaledTime - _abyssQuietSince > 4f)
                {
                    UnityEngine.Object.Destroy(_abyssAmbience.gameObject);
                    _abyssAmbience = null;
                }

                return;
            }

            _abyssQuietSince = -1f;
            // The ambience is created lazily as a child of this root. Its camera source is read on
            // demand, so later camera changes are followed.
            if (_abyssAmbience == null)
            {
                GameObject go = new GameObject("IxdeZa Abyss Ambience");
                go.transform.SetParent(transform, false);
                _abyssAmbience = go.AddComponent<IxdeZaAbyssAmbience>();
                _abyssAmbience.CameraSource = () =>
                    environment != null && environment.cameraMain != null
                        ? environment.cameraMain
                        : Camera.main;
            }

            _abyssAmbience.Weight = weight;
            _abyssAmbience.Vision = pulse;
            // Density drops to zero whenever voxel VFX is disabled.
            _abyssAmbience.Density = IxdeZaVoxelVfx.Enabled ? IxdeZaVoxelVfx.Density : 0f;

            // The ambience dims with the daylight read from the sun's direction.
            float day = environment != null && environment.sun != null
                ? IxdeZaAtmosphereMix.Daylight(environment.sun.transform.forward)
                : 1f;
            // The light ranges from 0.35 at full night to 1.0 at full day.
            _abyssAmbience.Light = 0.35f + 0.65f * day;
        }

        private void ServiceAbyssGround(bool kingdom)
        {
            VoxelGeneratedWriteOverlay overlay = _backend != null ? _backend.GeneratedWrites : null;
            // Leaving the kingdom, or losing the overlay, detaches the painter from the old
            // overlay and forgets it. The painter object itself is kept.
            if (!kingdom || overlay == null)
            {
                if (_abyssOverlay != null)
                {
                    _abyssOverlay.GroundPainter = null;
                }

                _abyssOverlay = null;
                return;
            }

            // Same overlay with our painter still connected: nothing to rebuild.
            if (ReferenceEquals(overlay, _abyssOverlay) && overlay.GroundPainter != null)
            {
                return;
            }

            // A new overlay also gets a freshly created painter.
            if (_abyssGround == null || !ReferenceEquals(overlay, _abyssOverlay))
            {
                _abyssGround = CreateAbyssGround();
                // Returning here leaves the painter unconnected, so the next call tries creating
                // it again.
                if (_abyssGround == null)
                {
                    return;
                }
            }

            // The painter is unhooked from a previous, different overlay before it is attached to
            // the new one.
            if (_abyssOverlay != null && !ReferenceEquals(overlay, _abyssOverlay))
            {
                _abyssOverlay.GroundPainter = null;
            }

            _abyssOverlay = overlay;
            overlay.GroundPainter = _abyssGround.Paint;

            // Chunks generated before the painter existed are repainted now;
            // later chunks take the overlay's own call.
            int repainted = PaintMadeAbyssChunks();
            Debug.Log("IXDEZA_ABYSS ground painter on, chunks made before it repainted=" + repainted);
        }

        /// <summary>
        /// The abyss ground painter, or null when no voxel is bound for the
        /// crust or the painter is switched off by diagnostics.
        /// </summary>
        private IxdeZaAbyssGround CreateAbyssGround()
        {
            // One slot per surface voxel id. Ids with no bound voxel stay null until the fallback
            // below.
            VoxelDefinition[] ground = new VoxelDefinition[IsekaiAbyss.SurfaceVoxels.Length];
            for (int i = 0; i < ground.Length; i++)
            {
                ground[i] = AbyssVoxel(IsekaiAbyss.SurfaceVoxels[i]);
            }

            // Slot 0 is the crust; the other slots fall back to it.
            if (ground[0] == null)
            {
                Debug.LogWarning("IXDEZA_ABYSS no voxel bound for "
                    + IsekaiAbyss.CrustVoxel
                    + ": the waste keeps the kingdom's ground");
                return null;
            }

            // Every empty non-crust slot borrows the crust voxel, so the painter never receives a
            // null slot.
            for (int i = 1; i < ground.Length; i++)
            {
                if (ground[i] == null)
                {
                    ground[i] = ground[0];
                }
            }

            Debug.Log("IXDEZA_ABYSS diag off=" + IxdeZaAbyssDiagnostics.Summary);

            // nopaint: the painter stays off entirely.
            if (IxdeZaAbyssDiagnostics.Off("nopaint"))
            {
                return null;
            }

            // flatground: slots 0 and 3 take deep rock, every other slot ash.
            if (IxdeZaAbyssDiagnostics.Off("flatground"))
            {
                VoxelDefinition ash = AbyssVoxel(IsekaiAbyss.AshVoxel);
                VoxelDefinition deep = AbyssVoxel(IsekaiAbyss.DeepRockVoxel);
                // A missing ash or deep rock voxel leaves the slot as it was, keeping the crust
                // fallback.
                for (int i = 0; i < ground.Length; i++)
                {
                    ground[i] = i == 0 || i == 3
                        ? (deep ?? ground[i])
                        : (ash ?? ground[i]);
                }
            }

            // An unknown seed uses 0, so crystal columns stay stable for the same seed.
            uint seed = _identityGenerationSeed ?? 0;
            return new IxdeZaAbyssGround(
                ground,
                AbyssVoxel(IsekaiAbyss.DeepRockVoxel),
                AbyssVoxel(IsekaiAbyss.AshVoxel),
                AbyssVoxel(IsekaiAbyss.BlackRockVoxel),
                AbyssVoxel(IsekaiAbyss.CrystalVoxel),
                IsekaiAbyss.CrystalColumns(seed));
        }
    }
}
