/*
 * Places and aims the player's spells, turns projectile world hits into damage on wildlife and
 * figures, presents accepted casts with sound, light and a sigil, holds a memory reservation while
 * timed projectile authority is staged, and runs timed work at nearby crafting stations. Bystander
 * hits pass through three steps: SpellBystanderCollision hands out a wrapping query with an
 * emptied Met list, LandSpellsOnBystanders pairs drained world hits with those meetings into a
 * queue, and ServiceSpellBystanders applies and empties that queue. Custody is one reservation
 * ticket shared by the begin, ensure, adopt and release steps, guarded by
 * _hasStagedProjectileCustodyTicket. Station lookups share a throttled distance cache keyed by
 * station content.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Vfx;
using Object = UnityEngine.Object;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {

        /// <summary>
        /// Returns the world point spells leave from. In first person it sits ahead of the camera
        /// by TalkAimRadius, shifted right by CineMoveEase and 0.25 down; in third person, or with
        /// no camera, it is built from the body instead.
        /// </summary>
        private Vector3 PlayerSpellHand()
        {
            Camera spell = SpellCamera;
            // Falls back to this component's transform when no controller exists, so every later
            // step has a usable position and forward.
            Transform self = controller != null ? controller.transform : transform;
            if (spell != null && !ThirdPersonView)
            {
                Transform camera = spell.transform;
                return camera.position + camera.forward * TalkAimRadius
                    + camera.right * CineMoveEase - camera.up * 0.25f;
            }
            // Body-relative placement: start at the feet (or body position) raised by
            // OpeningWalkSeconds, then move along the flattened gaze by TalkAimRadius and 0.32 to
            // the right.
            Vector3 gaze = spell != null ? spell.transform.forward : self.forward;
            Vector3 flat = new Vector3(gaze.x, 0, gaze.z);
            // A gaze almost straight up or down flattens to near zero length, and normalizing that
            // would give a meaningless direction, so the body's forward is used instead.
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : self.forward;
            // Cross(up, forward) yields the horizontal right-hand vector, so a positive side
            // offset moves the hand to the player's right.
            Vector3 side = Vector3.Cross(Vector3.up, flat);
            Vector3 shoulder = (_avatar != null ? _avatar.Feet() : self.position)
                + Vector3.up * OpeningWalkSeconds;
            return shoulder + flat * TalkAimRadius + side * 0.32f;
        }


        /// <summary>
        /// Points from the spell hand to the aim point. When the two are closer than 0.5 units
        /// (squared length 0.25) the difference is too short to trust, so the camera, controller or
        /// own forward is returned, in that order.
        /// </summary>
        private Vector3 PlayerAimDirection()
        {
            Vector3 bearing = PlayerAimPoint() - PlayerSpellHand();
            return bearing.sqrMagnitude > 0.25f
                ? bearing.normalized
                : (SpellCamera != null ? SpellCamera.transform.forward
                    : controller != null ? controller.transform.forward
                    : transform.forward);
        }

        /// <summary>
        /// Horizontal looking direction, unit length whenever the view has any horizontal part.
        /// </summary>
        private Vector3 PlayerViewHeading()
        {
            Camera spell = SpellCamera;
            Vector3 mind = spell != null ? spell.transform.forward
                : controller != null ? controller.transform.forward
                : transform.forward;
            Vector3 flat = new Vector3(mind.x, 0, mind.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                return flat.normalized;
            }
            // Reached when the view faces straight up or down; this fallback is flattened but not
            // normalized, so it can be shorter than one if the controller is tilted.
            Vector3 fallback = controller != null
                ? controller.transform.forward
                : transform.forward;
            return new Vector3(fallback.x, 0, fallback.z);
        }

        /// <summary>
        /// Finds the voxel under the screen centre within 20 units, ignoring the player collider
        /// and using the controller's crosshair layer mask. Returns false with a default address
        /// when camera, environment or controller is missing, or when nothing is hit.
        /// </summary>
        private bool TryGetAimedVoxel(out VoxelAddress address)
        {
            address = default;
            Camera camera = SpellCamera;
            if (camera == null || environment == null || controller == null)
            {
                return false;
            }
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f));
            VoxelHitInfo hit;
            bool found = environment.RayCast(
                ray.origin,
                ray.direction,
                out hit,
                20f,
                0,
                ColliderTypes.IgnorePlayer,
                controller.crosshairHitLayerMask,
                false,
                false,
                IgnoreWaterOption.None);
            // A hit without a chunk is not treated as a world voxel.
            if (!found || hit.chunk == null)
            {
                return false;
            }
            // Flooring the hit voxel's centre gives its integer corner, e.g. centre (4.5, 10.5,
            // -2.5) becomes (4, 10, -3).
            address = StructureWorldAddress(
                (int)Math.Floor(hit.voxelCenter.x),
                (int)Math.Floor(hit.voxelCenter.y),
                (int)Math.Floor(hit.voxelCenter.z));
            return true;
        }

        /// <summary>
        /// Counts every queued hit ServiceSpellBystanders processes, including ones that landed on
        /// nothing because the animal was already dead and no figure was attached.
        /// </summary>
        public int SpellBystanderHits { get; private set; }

        /// <summary>
        /// Gives the projectile system a collision query wrapped in SpellBystanderQuery. The
        /// wrapper is rebuilt only when the underlying query object changed, and its Met list is
        /// emptied on every call so LandSpellsOnBystanders compares hits against meetings from this
        /// pass alone. Returns null when no collision query exists.
        /// </summary>
        private IIxdeZaAbilityProjectileCollisionQuery SpellBystanderCollision()
        {
            if (_abilityProjectileCollision == null)
            {
                return null;
            }
            if (_spellBystanderQuery == null
                || !ReferenceEquals(_spellBystanderQuery.Inner, _abilityProjectileCollision))
            {
                _spellBystanderQuery = new SpellBystanderQuery(this, _abilityProjectileCollision);
            }
            _spellBystanderQuery.Met.Clear();
            return _spellBystanderQuery;
        }

        /// <summary>
        /// Pairs the projectile world hits with recorded meetings. Only hits whose effect source is
        /// the player's actor count, and a hit matches a meeting whose point lies within 0.02 units
        /// of the hit position; the first match wins, so each hit queues at most one bystander.
        /// </summary>
        private void LandSpellsOnBystanders()
        {
            if (_abilityProjectiles == null || _spellBystanderQuery == null)
            {
                return;
            }
            _spellWorldHits.Clear();
            // The list is cleared first so it holds only what this drain adds.
            _abilityProjectiles.DrainWorldHits(_spellWorldHits);
            foreach (IxdeZaAbilityProjectilePose hit in _spellWorldHits)
            {
                if (hit.Effect == null || hit.Effect.SourceActor != _actor)
                {
                    continue;
                }
                foreach (SpellBystanderQuery.Meeting met in _spellBystanderQuery.Met)
                {
                    // Compares squared distances to avoid a square root; 0.02 squared is 0.0004.
                    if ((met.Point - hit.Position).sqrMagnitude > 0.02f * 0.02f)
                    {
                        continue;
                    }
                    _spellBystanderHits.Add((hit, met.Animal, met.Figure));
                    break;
                }
            }
            // Meetings left unmatched are discarded so they cannot pair with hits from a later
            // pass.
            _spellBystanderQuery.Met.Clear();
        }

        /// <summary>
        /// Applies queued hits. Living wildlife gets points scaled down from the spell damage plus
        /// a stagger; otherwise a figure takes the full damage through HurtFigure. When an entry
        /// has both, the living animal is chosen; the queue is emptied at the end.
        /// </summary>
        private void ServiceSpellBystanders()
        {
            if (_spellBystanderHits.Count == 0)
            {
                return;
            }
            for (int index = 0; index < _spellBystanderHits.Count; index++)
            {
                (IxdeZaAbilityProjectilePose hit,
                    IxdeZaWildlife.Animal animal,
                    IxdeZaFigure figure) = _spellBystanderHits[index];
                int damage = SpellDamageOf(hit.Effect);
                SpellBystanderHits++;
                if (animal != null && _wildlife != null && !animal.Dead)
                {
                    // Wildlife takes a third of the damage, rounded, but at least one point: 10
                    // damage gives round(3.33) = 3, and 1 damage gives round(0.33) = 0, raised to
                    // 1.
                    int points = Mathf.Max(1, Mathf.RoundToInt(damage / 3f));
                    _statusMessage = _wildlife.Land(
                        animal,
                        hit.Direction,
                        points,
                        StockCameraRise,
                        MeleeSwingRule.Stagger(points, true),
                        out bool broke);
                    // When Land reports broke, a yellow combat callout is shown on the player UI.
                    if (broke)
                    {
                        _playerUi?.ShowCombatCallout(
                            "Phá thế!",
                            new Color32(255, 214, 90, 255));
                    }
                    NoteMusicCombat();
                    Debug.Log(
                        "IXDEZA_SPELL_BYSTANDER wild=" + animal.Species.Model
                        + " points=" + points + " dead=" + animal.Dead);
                }
                else if (figure != null)
                {
                    IsekaiFigureCombat.Outcome outcome = HurtFigure(
                        figure,
                        damage,
                        hit.Position,
                        byPlayer: true);
                    Debug.Log(
                        "IXDEZA_SPELL_BYSTANDER person="
                        + figure.Placement?.Name
                        + " damage=" + damage + " outcome=" + outcome);
                }
            }
            _spellBystanderHits.Clear();
        }

        /// <summary>
        /// Finds an effect's damage: its own magnitude if it is a positive Damage effect, else the
        /// first positive Damage magnitude among its direct children. A null effect, no pack, an
        /// unknown effect or no damage found all give UnnamedSpellDamage. Children of children are
        /// not searched.
        /// </summary>
        private int SpellDamageOf(AbilityEffectRuntimeEvent effect)
        {
            if (effect == null || _activePack == null)
            {
                return UnnamedSpellDamage;
            }
            ResolvedAbilityEffectDefinition resolved;
            if (_activePack.TryGetAbilityEffect(effect.Effect, out resolved))
            {
                if (resolved.Family == AbilityEffectFamily.Damage && resolved.Magnitude > 0)
                {
                    return resolved.Magnitude;
                }
                foreach (ContentHandle child in resolved.ChildEffects)
                {
                    ResolvedAbilityEffectDefinition inner;
                    if (_activePack.TryGetAbilityEffect(child, out inner)
                        && inner.Family == AbilityEffectFamily.Damage
                        && inner.Magnitude > 0)
                    {
                        return inner.Magnitude;
                    }
                }
            }
            return UnnamedSpellDamage;
        }

        public IxdeZaSpellAudio SpellAudio { get { return _spellAudio; } }

        /// <summary>
        /// Plays a spell sound, optionally at a position. In batch mode nothing plays and no
        /// component is added; otherwise the audio component is created on first use and reused
        /// afterwards.
        /// </summary>
        private void PlaySpellAudio(
            IxdeZaSpellSound.Element element,
            IxdeZaSpellSound.Phase phase,
            Vector3? at = null)
        {
            if (Application.isBatchMode)
            {
                return;
            }
            if (_spellAudio == null)
            {
                _spellAudio = gameObject.AddComponent<IxdeZaSpellAudio>();
            }
            _spellAudio.Play(element, phase, at);
        }

        /// <summary>
        /// Same lazy-component pattern for a brief light at the spell position, also skipped when
        /// the VFX system is turned off; the colour comes from the element.
        /// </summary>
        private void FlashSpellLight(
            IxdeZaSpellSound.Element element,
            Vector3 at,
            float strength)
        {
            if (Application.isBatchMode || !VfxSystem.Enabled)
            {
                return;
            }
            if (_spellLights == null)
            {
                _spellLights = gameObject.AddComponent<IxdeZaSpellLights>();
            }
            _spellLights.Flash(
                at,
                IxdeZaSpellLights.ColourOf(element),
                strength);
        }

        /// <summary>
        /// Presents every authority step, but sound, stone ring and sigil follow only for accepted
        /// requests. The hero trial cast is noted even in batch mode, because that call comes
        /// before the batch and empty-effects checks.
        /// </summary>
        private void PresentPlayerCast(AbilityAuthorityStep step)
        {
            PresentAbilityStep(step);
            if (step == null || step.Request == null
                || step.Request.Result.Status != AbilityResultStatus.Accepted)
            {
                return;
            }
            NoteHeroTrialCast();
            if (Application.isBatchMode || step.Request.Effects.Count == 0)
            {
                return;
            }
            // The first effect decides the element for the whole cast.
            AbilityEffectRuntimeEvent lead = step.Request.Effects[0];
            IxdeZaSpellSound.Element element = SpellElementOf(lead.Effect, lead.Family, lead.Invocation);
            PlaySpellAudio(element, IxdeZaSpellSound.Phase.Cast, controller != null ? controller.transform.position : (Vector3?)null);
            // Stone is the only element that also calls RaiseStoneRing.
            if (element == IxdeZaSpellSound.Element.Stone)
            {
                RaiseStoneRing();
            }
            Vector3 feet;
            Quaternion facing;
            VfxEffect sigil;
            // The sigil plays at the actor's feet and facing only when VFX is on, the feet lookup
            // succeeds and a preset exists under the element's sigil name.
            if (VfxSystem.Enabled
                && TryGetAbilityVfxFeet(_actor, out feet, out facing)
                && VfxPresets.TryGet(VfxPresets.SigilFor(element.ToString()), out sigil))
            {
                VfxSystem.Shared.Play(sigil, feet, facing);
            }
        }

        /// <summary>
        /// Derives the element from the effect's VFX set, preferring travel, then pulse, impact and
        /// cast visuals; the first present supplies the id. Without a set or any visual,
        /// Restoration maps to Light, Movement to Wind and every other family to Arcane.
        /// </summary>
        private IxdeZaSpellSound.Element SpellElementOf(
            ContentHandle effect,
            AbilityEffectFamily family,
            AbilityInvocation? invocation)
        {
            AbilityVfxSet set;
            if (TryGetAbilityVfx(effect, family, invocation, out set))
            {
                VfxEffect look = set.Travel ?? set.Pulse ?? set.Impact ?? set.Cast;
                if (look != null)
                {
                    return IxdeZaSpellSound.FromEffectId(look.id);
                }
            }
            switch (family)
            {
                case AbilityEffectFamily.Restoration:
                    return IxdeZaSpellSound.Element.Light;
                case AbilityEffectFamily.Movement:
                    return IxdeZaSpellSound.Element.Wind;
                default:
                    return IxdeZaSpellSound.Element.Arcane;
            }
        }

        /// <summary>
        /// True when the aimed actor is the player, when there is no creature scene, or when the
        /// target is not a creature actor in it; a null snapshot is false. A known creature is
        /// therefore never a friendly heal target.
        /// </summary>
        private bool IsFriendlyHealTarget(AbilityActorRuntimeSnapshot aimed)
        {
            if (aimed == null)
            {
                return false;
            }
            EntityId target = aimed.AbilityState.Actor;
            IsekaiCreatureActorView figure;
            return target == _actor
                || _creatureScene == null
                || !_creatureScene.TryGetActor(target, out figure);
        }

        /// <summary>
        /// True only for an authored ability found in the active pack that lists at least one
        /// Restoration effect; any other invocation returns false.
        /// </summary>
        private bool HealsTarget(AbilityExecutionPlan plan)
        {
            ResolvedAbilityDefinition ability;
            if (plan == null || !plan.Invocation.IsAuthored || _activePack == null
                || !_activePack.TryGetAbility(plan.Invocation.AuthoredAbility, out ability))
            {
                return false;
            }
            for (int index = 0; index < ability.Effects.Count; index++)
            {
                ResolvedAbilityEffectDefinition effect;
                if (_activePack.TryGetAbilityEffect(ability.Effects[index], out effect)
                    && effect.Family == AbilityEffectFamily.Restoration)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Size of the single reservation taken from a memory account while projectile custody is
        /// staged; both the begin and ensure paths reserve this amount.
        /// </summary>
        internal static long QuoteStagedProjectileCustodyMetadata()
        {
            return 8L;
        }

        /// <summary>
        /// Sets the account later used by EnsureOwnedStagedProjectileCustody. Passing the same
        /// account while a ticket is held is allowed; a different one throws, because the ticket
        /// must go back to the account that issued it.
        /// </summary>
        internal void SetOwnedStagedProjectileCustodyAccount(CoreMemoryAccount account)
        {
            if (_hasStagedProjectileCustodyTicket
                && !ReferenceEquals(_stagedProjectileCustodyAccount, account))
            {
                throw new InvalidOperationException(
                    "Cannot rebind staged projectile custody account while a reservation is active.");
            }
            _ownedStagedCustodyAccount = account;
        }

        /// <summary>
        /// Reserves custody up front for a load. A null account does nothing; a second begin while
        /// a ticket exists throws, as does a failed reservation. _stagedCustodyLoadPreReserved
        /// marks the reservation as taken by the load.
        /// </summary>
        private void BeginStagedProjectileCustodyLoad(CoreMemoryAccount account)
        {
            if (account == null)
            {
                return;
            }
            if (_hasStagedProjectileCustodyTicket)
            {
                throw new InvalidOperationException(
                    "Staged projectile custody reservation is already active.");
            }
            CoreMemoryAccount.Reservation ticket;
            CoreMemoryStatus status = account.TryReserve(
                QuoteStagedProjectileCustodyMetadata(),
                out ticket);
            if (status != CoreMemoryStatus.Success)
            {
                throw new InvalidOperationException(
                    "Owned staged projectile custody is unavailable: " + status);
            }
            _stagedProjectileCustodyAccount = account;
            _stagedProjectileCustodyTicket = ticket;
            _hasStagedProjectileCustodyTicket = true;
            _stagedCustodyLoadPreReserved = true;
        }

        /// <summary>
        /// Ends the load's claim. The ticket is released only if no staged authority, world query
        /// or active authority exists; otherwise it stays held until adoption or a later release.
        /// </summary>
        private void EndStagedProjectileCustodyLoad()
        {
            _stagedCustodyLoadPreReserved = false;
            if (_stagedTimedProjectileAuthority == null
                && _timedProjectileWorldQuery == null
                && _timedProjectileAuthority == null)
            {
                ReleaseOwnedStagedProjectileCustody();
            }
        }

        /// <summary>
        /// Takes a reservation lazily and returns true only if this call took it; an existing
        /// ticket returns false. Without a set account it returns false unless owned capture was
        /// requested, in which case the account comes from the capture host's profile storage.
        /// Failing to bind or reserve throws.
        /// </summary>
        private bool EnsureOwnedStagedProjectileCustody()
        {
            if (_hasStagedProjectileCustodyTicket)
            {
                return false;
            }
            CoreMemoryAccount account = _ownedStagedCustodyAccount;
            if (account == null)
            {
                if (!_ownedProjectileCaptureRequested)
                {
                    return false;
                }
                CoreMemoryStatus bindStatus = IxdeZaCoreCaptureHost.TryGetProfileStorage(
                    EffectiveCaptureProfile,
                    _coreCaptureContext,
                    out account,
                    out _);
                if (bindStatus != CoreMemoryStatus.Success)
                {
                    throw new InvalidOperationException(
                        "Owned staged projectile custody account is unavailable: " + bindStatus);
                }
            }
            CoreMemoryAccount.Reservation ticket;
            CoreMemoryStatus status = account.TryReserve(
                QuoteStagedProjectileCustodyMetadata(),
                out ticket);
            if (status != CoreMemoryStatus.Success)
            {
                throw new InvalidOperationException(
                    "Owned staged projectile custody is unavailable: " + status);
            }
            _stagedProjectileCustodyAccount = account;
            _stagedProjectileCustodyTicket = ticket;
            _hasStagedProjectileCustodyTicket = true;
            return true;
        }

        /// <summary>
        /// Throws when the held ticket's account reports that the caller is not on its owner
        /// thread; with no ticket there is nothing to check. action only fills the message.
        /// </summary>
        private void RequireOwnedStagedCustodyOwnerThread(string action)
        {
            if (_hasStagedProjectileCustodyTicket
                && _stagedProjectileCustodyAccount != null
                && !_stagedProjectileCustodyAccount.IsOwnerThread)
            {
                throw new InvalidOperationException(
                    "Owned staged projectile custody requires owner thread " + action + ".");
            }
        }

        /// <summary>
        /// Returns the ticket to the account that issued it and clears all three custody fields;
        /// with no ticket it returns quietly. A failed release throws and leaves the fields set, so
        /// the ticket stays recorded.
        /// </summary>
        private void ReleaseOwnedStagedProjectileCustody()
        {
            if (!_hasStagedProjectileCustodyTicket)
            {
                return;
            }
            CoreMemoryStatus status = _stagedProjectileCustodyAccount.TryRelease(
                _stagedProjectileCustodyTicket);
            if (status != CoreMemoryStatus.Success)
            {
                throw new InvalidOperationException(
                    "Owned staged projectile custody release failed: " + status);
            }
            _hasStagedProjectileCustodyTicket = false;
            _stagedProjectileCustodyTicket = default;
            _stagedProjectileCustodyAccount = null;
        }

        /// <summary>
        /// Returns the authority that holds projectile custody, active before staged. Both may be
        /// set only when they are the same object; two different owners throw.
        /// </summary>
        private TimedProjectileItemAuthority RetainedTimedProjectileCustody()
        {
            if (_timedProjectileAuthority != null
                && _stagedTimedProjectileAuthority != null
                && !ReferenceEquals(
                    _timedProjectileAuthority,
                    _stagedTimedProjectileAuthority))
            {
                throw new InvalidOperationException(
                    "Active and staged projectile custody conflict; retain both owners.");
            }
            return _timedProjectileAuthority ?? _stagedTimedProjectileAuthority;
        }

        /// <summary>
        /// Retires the staged authority ahead of a repair, allowed only while it is the staged one
        /// and nothing is active; otherwise InvalidMetadata. After a successful retire and runtime
        /// clear, PendingWorldCleanup means a staged authority, world query, detonation output or
        /// projectile IO still remains; Success means all are gone.
        /// </summary>
        private CoreMemoryStatus RetireValidatedProjectileBeforeRepair(
            TimedProjectileItemAuthority source)
        {
            if (source == null
                || !ReferenceEquals(source, _stagedTimedProjectileAuthority)
                || _timedProjectileAuthority != null)
            {
                return CoreMemoryStatus.InvalidMetadata;
            }
            CoreMemoryStatus retire = source.TryRetire();
            if (retire != CoreMemoryStatus.Success)
            {
                return retire;
            }
            ClearTimedProjectilePersistenceRuntime();
            if (_stagedTimedProjectileAuthority != null
                || _timedProjectileWorldQuery != null
                || _ownedDetonationOutput.IsAssigned
                || _ownedProjectileIO.IsValid)
            {
                return CoreMemoryStatus.PendingWorldCleanup;
            }
            return CoreMemoryStatus.Success;
        }

        /// <summary>
        /// Promotes the staged authority to active. source must be exactly the staged object with
        /// nothing active; a non-null source must be open and bound to the given actors and
        /// inventory, and a null source is allowed only when no world query, readiness or
        /// detonation output exists. Any mismatch throws before state changes.
        /// </summary>
        private void AdoptStagedTimedProjectileAuthority(
            TimedProjectileItemAuthority source,
            AbilityAuthority expectedActors,
            InventoryStore expectedInventory)
        {
            RequireOwnedStagedCustodyOwnerThread("adoption");
            if (!ReferenceEquals(source, _stagedTimedProjectileAuthority)
                || _timedProjectileAuthority != null
                || (source != null
                    && (expectedActors == null
                        || expectedInventory == null
                        || source.IsRetired
                        || !source.IsBoundTo(expectedActors, expectedInventory)))
                || (source == null
                    && (_timedProjectileWorldQuery != null
                        || _timedProjectileReadiness != null
                        || _ownedDetonationOutput.IsAssigned)))
            {
                throw new InvalidOperationException(
                    "Final projectile adoption requires the exact open staged producer and restored stores.");
            }
            // IO and history are prepared first; the custody ticket is released last, after the
            // staged slot has been emptied.
            EnsureV2OwnedIOAndHistoryForAdoptedAuthority(source);
            _timedProjectileAuthority = source;
            _stagedTimedProjectileAuthority = null;
            _stagedCustodyLoadPreReserved = false;
            ReleaseOwnedStagedProjectileCustody();
        }

        /// <summary>
        /// Resumes the startup clock only for the current attempt epoch, while enabled and ready,
        /// so a call carrying an older attempt's epoch does nothing.
        /// </summary>
        private void ResumeStartupAbilityClock(int attemptEpoch)
        {
            if (attemptEpoch == _runtimeAttemptEpoch
                && enabled
                && IsReady)
            {
                _startupAbilityClock.Resume(attemptEpoch, Time.frameCount);
            }
        }

        /// <summary>
        /// Set of station contents that any recipe in the active pack requires, rebuilt when the
        /// pack object changes. Rebuilding sets _nearStationsAt to -10 so the next
        /// RefreshNearStations passes its 0.4 second throttle and rescans.
        /// </summary>
        private HashSet<ContentHandle> StationContents
        {
            get
            {
                if (_stationContents != null && _stationContentsPack == _activePack)
                {
                    return _stationContents;
                }
                _stationContents = new HashSet<ContentHandle>();
                _stationContentsPack = _activePack;
                _nearStationsAt = -10f;
                if (_activePack != null)
                {
                    foreach (ResolvedCraftingRecipeDefinition recipe in _activePack.CraftingRecipes)
                    {
                        if (recipe.RequiredStation.IsValid)
                        {
                            _stationContents.Add(recipe.RequiredStation);
                        }
                    }
                }
                return _stationContents;
            }
        }

        /// <summary>
        /// Number of distinct station kinds found near the player after a refresh, which may be
        /// skipped by the throttle.
        /// </summary>
        public int NearbyStationCount
        {
            get
            {
                RefreshNearStations();
                return _nearStations.Count;
            }
        }

        /// <summary>
        /// Invalid handles return false without scanning; otherwise distance is the closest voxel
        /// centre of that station found by the latest refresh.
        /// </summary>
        private bool TryFindNearStation(ContentHandle station, out float distance)
        {
            distance = 0f;
            if (!station.IsValid)
            {
                return false;
            }
            RefreshNearStations();
            return _nearStations.TryGetValue(station, out distance);
        }

        /// <summary>
        /// Rescans at most every 0.4 seconds of real time, and between scans callers read the
        /// cached map. The map is cleared before the guard checks, so no station contents or a
        /// missing controller or environment leaves it empty.
        /// </summary>
        private void RefreshNearStations()
        {
            if (Time.realtimeSinceStartup - _nearStationsAt < 0.4f)
            {
                return;
            }
            _nearStationsAt = Time.realtimeSinceStartup;
            _nearStations.Clear();
            HashSet<ContentHandle> contents = StationContents;
            if (contents.Count == 0
                || controller == null
                || environment == null
                || !environment.initialized)
            {
                return;
            }
            Vector3 at = controller.transform.position;
            int x = Mathf.FloorToInt(at.x);
            int y = Mathf.FloorToInt(at.y);
            int z = Mathf.FloorToInt(at.z);
            // Scans a box of 11 by 7 by 11 voxels (847 reads) around the player's voxel: five
            // either way horizontally, three vertically.
            for (int dy = -3; dy <= 3; dy++)
            {
                for (int dz = -5; dz <= 5; dz++)
                {
                    for (int dx = -5; dx <= 5; dx++)
                    {
                        VoxelValue value;
                        if (!VoxelCallers.TryRead(
                                StructureWorldAddress(x + dx, y + dy, z + dz),
                                out value)
                            || value.IsEmpty
                            || !contents.Contains(value.Content))
                        {
                            continue;
                        }
                        // Distance is measured to the voxel centre and each content keeps its
                        // smallest, e.g. two benches at 2.1 and 4.7 store 2.1.
                        float distance = Vector3.Distance(
                            at,
                            new Vector3(x + dx + 0.5f, y + dy + 0.5f, z + dz + 0.5f));
                        float best;
                        if (!_nearStations.TryGetValue(value.Content, out best) || distance < best)
                        {
                            _nearStations[value.Content] = distance;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the animation of the nearest voxel of the given station after stopping any
        /// previous one. It scans the same box as RefreshNearStations but compares squared
        /// distances, and does nothing if no such voxel, or no Animation with a clip, is found.
        /// </summary>
        private void StartStationMotion(ContentHandle station)
        {
            StopStationMotion();
            if (controller == null || environment == null)
            {
                return;
            }
            Vector3 at = controller.transform.position;
            int x = Mathf.FloorToInt(at.x);
            int y = Mathf.FloorToInt(at.y);
            int z = Mathf.FloorToInt(at.z);
            float best = float.MaxValue;
            Vector3d spot = default(Vector3d);
            for (int dy = -3; dy <= 3; dy++)
            {
                for (int dz = -5; dz <= 5; dz++)
                {
                    for (int dx = -5; dx <= 5; dx++)
                    {
                        VoxelValue value;
                        if (!VoxelCallers.TryRead(
                                StructureWorldAddress(x + dx, y + dy, z + dz),
                                out value)
                            || value.Content != station)
                        {
                            continue;
                        }
                        float distance = (at
                            - new Vector3(x + dx + 0.5f, y + dy + 0.5f, z + dz + 0.5f))
                            .sqrMagnitude;
                        if (distance >= best)
                        {
                            continue;
                        }
                        best = distance;
                        spot = new Vector3d(x + dx + 0.5, y + dy + 0.5, z + dz + 0.5);
                    }
                }
            }
            // best still at MaxValue means no matching voxel was found in the box.
            if (best == float.MaxValue)
            {
                return;
            }
            GameObject body = environment.GetVoxelGameObject(spot);
            Animation motion = body != null ? body.GetComponentInChildren<Animation>() : null;
            if (motion == null || motion.clip == null)
            {
                return;
            }
            motion.Play(motion.clip.name);
            _stationWorkMotion = motion;
        }

        /// <summary>
        /// Playing, setting time to 0 and sampling applies the clip's first frame before stopping;
        /// Stop alone would leave the last sampled pose on the station.
        /// </summary>
        private void StopStationMotion()
        {
            if (_stationWorkMotion != null && _stationWorkMotion.clip != null)
            {
                string clip = _stationWorkMotion.clip.name;
                _stationWorkMotion.Play(clip);
                _stationWorkMotion[clip].time = 0f;
                _stationWorkMotion.Sample();
                _stationWorkMotion.Stop();
            }
            _stationWorkMotion = null;
        }

        private void ServiceStationSight()
        {
            // The notebook and dialogue panels sit in front of the game without pausing
            // it, so the station stops being a world voxel its crosshair can aim at.
            // Remove the crosshair and the selection outline for as long as one is open,
            // rather than letting the world behind the panel act as a target.
            bool occluded = _playerUi != null
                && (_playerUi.IsStationInView || _playerUi.IsStoryInputCaptured);
            // Acts only when the occluded state differs from the last applied one, so the
            // crosshair is not toggled every frame. A missing environment, camera or controller
            // returns without recording, so the change is applied once they exist.
            if (occluded == _stationSightClear || environment == null
                || environment.cameraMain == null || controller == null)
            {
                return;
            }
            _stationSightClear = occluded;
            Transform crosshair = environment.cameraMain.transform.Find("Crosshair");
            if (crosshair != null)
            {
                // When shown again the crosshair follows the controller's enableCrosshair setting
                // rather than being forced on.
                crosshair.gameObject.SetActive(!occluded && controller.enableCrosshair);
            }
            if (occluded)
            {
                environment.VoxelHighlight(false);
            }
            else
            {
                environment.RefreshVoxelHighlight();
                controller.ForceUpdateCrosshair(2);
            }
        }

        /// <summary>
        /// Timed station work takes precedence; otherwise the bench's remaining value, and 0 when
        /// neither is running.
        /// </summary>
        public int StationWorkRemaining
        {
            get
            {
                if (_stationWork.IsWorking)
                {
                    return _stationWorkRemaining;
                }
                return IsBenchWorkUnderWay ? _benchRemaining : 0;
            }
        }

        public bool IsStationWorkUnderWay
        {
            get { return _stationWork.IsWorking || IsBenchWorkUnderWay; }
        }

        /// <summary>
        /// Stopping bench or station use takes priority and ends the call; only when neither
        /// applies is running timed work cancelled, with its animation reset.
        /// </summary>
        public void StopStationWork()
        {
            if (TryStopBenchInUse() || TryStopStationInUse())
            {
                return;
            }
            if (!_stationWork.IsWorking)
            {
                return;
            }
            _stationWork.Cancel();
            _stationWorkRemaining = 0;
            StopStationMotion();
            SetRejectedStatus("Đã dừng làm. Nguyên liệu còn nguyên.");
            Debug.Log("IXDEZA_STATION work cancelled reason=stopped");
        }

        /// <summary>
        /// With no timed work and a working bench, progress is ticks done over batch ticks clamped
        /// to 0..1, e.g. 30 of 120 gives 0.25, and a zero batch gives 0. Otherwise the timed work
        /// reports progress at the current real time.
        /// </summary>
        public float StationWorkProgress
        {
            get
            {
                WorkstationSnapshot bench;
                if (!_stationWork.IsWorking && TryGetWorkingBench(out bench))
                {
                    return bench.BatchTicks > 0
                        ? Mathf.Clamp01(bench.ProgressTicks / (float)bench.BatchTicks)
                        : 0f;
                }
                return _stationWork.Progress(Time.realtimeSinceStartupAsDouble);
            }
        }

        /// <summary>
        /// Starts timed work at a station after three checks: no work already running, the required
        /// station is inside the scanned box, and the crafting authority accepts the recipe at that
        /// station and distance. Each refusal sets a rejection message and returns false.
        /// </summary>
        private bool StartStationWork(
            ContentHandle recipeHandle,
            ResolvedCraftingRecipeDefinition recipe)
        {
            if (_stationWork.IsWorking)
            {
                SetRejectedStatus("Bạn đang làm dở một món ở bàn.");
                return false;
            }
            float distance;
            if (controller == null
                || !TryFindNearStation(recipe.RequiredStation, out distance))
            {
                SetRejectedStatus(
                    "Không thể chế tạo: công thức này phải làm tại bàn nghề của nó, hãy đứng gần bàn.");
                return false;
            }
            CraftingTransactionResult requirements = _craftingAuthority.CheckRequirements(
                recipeHandle,
                activeStation: recipe.RequiredStation,
                stationDistance: distance);
            if (!requirements.IsAccepted)
            {
                SetRejectedStatus("Không thể chế tạo: " + requirements.Message);
                return false;
            }
            // Duration is 2 seconds plus 1 per difficulty point, negatives counted as 0, capped at
            // StationWorkMaxSeconds: difficulty 3 gives 5 seconds.
            double seconds = Math.Min(
                StationWorkMaxSeconds,
                2d
                    + 1d * Math.Max(0, recipe.Difficulty));
            _stationWork.TryStart(
                recipeHandle,
                Time.realtimeSinceStartupAsDouble,
                seconds);
            StartStationMotion(recipe.RequiredStation);
            _stationWorkAt = controller.transform.position;
            _stationWorkNoteAt = 0f;
            Debug.Log(
                "IXDEZA_STATION work started recipe="
                + _content.GetDeclaration(recipeHandle).Key
                + " seconds=" + seconds.ToString("F1"));
            return CompleteAcceptedAction(
                "Bắt đầu làm tại bàn, mất " + seconds.ToString("F0")
                + " giây. Rời bàn thì dừng, nguyên liệu còn nguyên.");
        }

    }
}
