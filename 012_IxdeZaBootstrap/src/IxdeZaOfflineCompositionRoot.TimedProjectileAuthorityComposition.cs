/*
 * Ties the hero appraisal, the hero-trial quest and the projectile combat paths to the composition
 * root's shared state. When the appraisal ends, the appraisal UI is torn down, the trial step
 * moves on, the outcome spells go into empty slots and announcements are queued. The capture
 * profile read from the command line decides whether the inventory store, the ability authority
 * and the timed-projectile authority are built directly or through the owned capture host. The two
 * item-use entry points turn the aim into sequenced commands and apply the inventory that comes
 * back. The last group stages and adopts a timed-projectile authority, and it requires any earlier
 * projectile custody to be cleared first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.UI;
using IxdeZa.Vfx;
using UnityEngine;
namespace IxdeZa.Bootstrap
{
public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IxdeZa.Core.Presentation.IHotbarView
{
        private void FinishAppraisal()
        {
            // Teardown happens before the step check, so the appraisal box and its cached state
            // are always cleared, even when the trial has already left Inactive and nothing else
            // is granted.
            if (_appraisalBox!=null) Destroy(_appraisalBox);
            _appraisalBox=null; _appraisalLines=null; _appraisalVerdict=null; _appraisalShownAt=-1;
            // The step guard makes a repeated finish a no-op for rewards. Only a trial still at
            // Inactive is judged, ending either in Rejected or in ChooseSpellDomain.
            if (HeroTrialStep!=IsekaiHeroTrialContent.Step.Inactive) return;
            if (!_appraisalHero) { AnnounceSystem("Phán định hoàn tất: không phải Anh hùng.", true); SetHeroTrialStep(IsekaiHeroTrialContent.Step.Rejected); return; }
            // The step is set before the spells are equipped and the announcements are made.
            SetHeroTrialStep(IsekaiHeroTrialContent.Step.ChooseSpellDomain);
            EquipOutcomeSpellsIntoEmptySlots(SavedSummoningOutcome());
            AnnounceSystem("Phán định hoàn tất: ANH HÙNG. Danh hiệu đã ghi vào bảng Nhân vật.", false);
            AnnounceSystem("Đã mở khóa: Bảng phép. Ba phép đầu tiên đã gắn vào ô "+HeroTrialKeys().Slots+"; Thạch giáp ở trang II ("+HeroTrialKeys().Page+").", false);
            AnnounceSystem("Đã thức tỉnh: Ma nhãn ("+MagicEyeKeyLabel+"). Thấy rõ trong đêm và nhìn xuyên vách.", false);
            AnnounceSystem("Đã thức tỉnh: Địa phá ("+EarthRendKeyLabel+"). Phá vỡ vĩnh viễn khối trong tâm ngắm.", false);
            QueueHeroTrialDialogue(IsekaiHeroTrialContent.CreateVerdictDialogue(HeroTrialKeys()), null);
        }
        private void PlayHeroVerdictVfx()
        {
            // Each missing prerequisite makes this return silently: VFX off, no controller, no
            // feet pose for the actor, or no "hero_verdict" preset.
            if (!VfxSystem.Enabled || controller==null) return;
            if (!TryGetAbilityVfxFeet(_actor, out Vector3 p, out Quaternion r)) return;
            if (VfxPresets.TryGet("hero_verdict", out VfxEffect fx))
                VfxSystem.Shared.Play(fx, p, r, 1f);
        }
        /// <summary>
        /// Spell i goes only into slot i, for at most six slots. A slot is filled only if it is
        /// empty, the spell resolves in the active pack and the ability is already unlocked. For
        /// example, with three spells and slot 1 occupied, only slots 0 and 2 are set.
        /// </summary>
        private void EquipOutcomeSpellsIntoEmptySlots(ContentKey outcome)
        {
            if (!outcome.IsValid || _formulaLoadoutStore==null || _abilityAuthority==null
                || _activePack==null || !_actor.IsValid) return;
            var spells = IsekaiSummoningContent.OutcomeSpells(outcome);
            // The unlocked-ability snapshot is taken once, before the loop. Abilities unlocked
            // during the loop are not seen.
            if (!_abilityAuthority.TryGetActor(_actor, out AbilityActorRuntimeSnapshot runtime)) return;
            for (int i=0;i<spells.Count && i<6;i++)
            {
                // The loadout is read again on each pass, so TrySetEntry gets the revision left by
                // the previous write. If the loadout has vanished, the whole fill stops.
                if (!_formulaLoadoutStore.TryGet(_actor, out var loadout)) return;
                if (loadout.TryGetEntry((byte)i, out _)) continue;
                if (!_activePack.TryResolveAbility(spells[i], out ContentHandle ability)) continue;
                if (!ContainsHandle(runtime.UnlockedAbilities, ability)) continue;
                bool set=_formulaLoadoutStore.TrySetEntry(_actor, loadout.Revision, (byte)i,
                    AbilityInvocation.Authored(ability), out _);
                // Every attempt is logged, including those where set is false.
                Debug.Log("IXDEZA_SPELL_SLOTS slot="+i+" spell="+spells[i]+" set="+set);
            }
        }
        private void EnsureHeroTrialQuestSource()
        {
            // The field doubles as the registration guard, so the source is added to the quest
            // list at most once.
            if (_heroTrialQuestSource!=null) return;
            _heroTrialQuestSource=HeroTrialQuests; AddQuestSource(_heroTrialQuestSource);
        }
        private IEnumerable<IxdeZaQuestUiEntry> HeroTrialQuests()
        {
            // With story quests off, or without the trial's ground record, an empty sequence is
            // returned and the quest does not appear.
            if (!StoryQuestsApply || !_villageGroundRecords.ContainsKey(HeroTrialRecordKey)) return Array.Empty<IxdeZaQuestUiEntry>();
            IsekaiHeroTrialContent.Step step=HeroTrialStep; IsekaiHeroTrialContent.Keys keys=HeroTrialKeys();
            // At Inactive the player counts as a hero by default. After that, hero status is
            // computed again from the captured appraisal facts on every call.
            bool hero=step==IsekaiHeroTrialContent.Step.Inactive
                || IsekaiHeroTrialContent.IsHero(CaptureAppraisalFacts());
            var core=IsekaiHeroTrialContent.QuestSteps(step,keys,hero); var ui=new IxdeZaQuestStepUi[core.Count];
            for(int i=0;i<core.Count;i++) ui[i]=new IxdeZaQuestStepUi(core[i].Text,core[i].Done);
            // This relies on the enum's numeric order: Rejected and every step numbered after it
            // count as finished.
            bool done=(int)step>=(int)IsekaiHeroTrialContent.Step.Rejected;
            // The location hint is blank once the quest is done or while the player is in the
            // floating-islands dimension.
            string where=done||ActiveDimension==BuiltInWorldPackIds.FloatingIslandsDimension?string.Empty:"Ở Vương quốc Thượng Khung";
            // The result is the shared single-element scratch array, overwritten on every call.
            // Rewards are attached only for a hero.
            _heroTrialQuestScratch[0]=new IxdeZaQuestUiEntry("isekai_hero_trial",IxdeZaQuestKind.Knight,
                "Phán định Anh hùng","Đức vua muốn biết kẻ bước ra từ vòng triệu hồi có thật là Anh hùng không. Bảng trạng thái sẽ phán định; nếu đúng, Bảng phép mở ra và ngươi phải chứng tỏ mình dùng được phép, rồi tự viết lấy một phép.",
                ui,"Chương 2 · Điện Triệu hồi",where,hero?IsekaiHeroTrialContent.QuestRewards:null,done,null,null,true); return _heroTrialQuestScratch;
        }
        /// <summary>
        /// An explicitly selected profile wins. Otherwise a capture request alone implies OwnedV1,
        /// and no request means None.
        /// </summary>
        private CoreCaptureProfile EffectiveCaptureProfile
            => _coreCaptureProfile==CoreCaptureProfile.None
                ? (_ownedProjectileCaptureRequested ? CoreCaptureProfile.OwnedV1 : CoreCaptureProfile.None)
                : _coreCaptureProfile;
        /// <summary>
        /// Must run before the Create* factories below, which read _ownedProjectileCaptureRequested
        /// and _coreCaptureContext.
        /// </summary>
        private void PrepareOwnedProjectileCaptureProfile()
        {
            var args=System.Environment.GetCommandLineArgs();
            // A malformed selector in the process command-line arguments throws here. It does not
            // quietly fall back to the uncaptured path.
            if(IxdeZaCoreCaptureHost.TrySelectProfile(args,out _coreCaptureProfile)!=CoreMemoryStatus.Ok)
                throw new InvalidOperationException("Invalid owned projectile capture selector.");
            _ownedProjectileCaptureRequested=_coreCaptureProfile!=CoreCaptureProfile.None;
            // The cleanup acknowledgement is reset whenever a profile is selected again.
            _projectileCleanupAck=default;
            // The capture context is initialised only when some profile was chosen. Failing to
            // initialise it is fatal.
            if(_ownedProjectileCaptureRequested && IxdeZaCoreCaptureHost.TryInitializeProfile(
                _coreCaptureProfile,out _coreCaptureContext)!=CoreMemoryStatus.Ok)
                throw new InvalidOperationException("Owned projectile capture profile is unavailable.");
        }
        private InventoryStore CreateInventoryStore()
        {
            // Without capture this is a plain store. With capture, EngineDomainV2 goes through the
            // profile-scoped factory and its context, and any other profile uses the generic one.
            // A non-Ok status throws and includes the status.
            if(!_ownedProjectileCaptureRequested) return new InventoryStore();
            var profile=EffectiveCaptureProfile;
            var status=profile==CoreCaptureProfile.EngineDomainV2
                ? IxdeZaCoreCaptureHost.TryCreateProfileInventoryStore(profile,in _coreCaptureContext,out var store)
                : IxdeZaCoreCaptureHost.TryCreateInventoryStore(out store);
            if(status!=CoreMemoryStatus.Ok)
                throw new InvalidOperationException(
                    "Owned Inventory constructor controls are unavailable: "+status);
            return store;
        }
        private AbilityAuthority CreateAbilityAuthority(IAbilityWorldQuery worldQuery=null,
            AbilityFormulaAuthority formulas=null)
        {
            // Same three-way choice as the inventory store. The pack, the world query and the
            // formulas are passed unchanged down every branch.
            if(!_ownedProjectileCaptureRequested) return new AbilityAuthority(_activePack,worldQuery,formulas);
            var profile=EffectiveCaptureProfile;
            var status=profile==CoreCaptureProfile.EngineDomainV2
                ? IxdeZaCoreCaptureHost.TryCreateProfileAbilityAuthority(profile,in _coreCaptureContext,
                    _activePack,worldQuery,formulas,out var authority)
                : IxdeZaCoreCaptureHost.TryCreateAbilityAuthority(_activePack,worldQuery,
                    formulas,out authority);
            if(status!=CoreMemoryStatus.Ok)
                throw new InvalidOperationException(
                    "Owned Authority constructor controls are unavailable: "+status);
            return authority;
        }
	    public IxdeZaItemUseInput.EntityUseStatus TryUseSelectedHitscan(Vector3 aim)
	    {
	        // Unsupported means the system is not ready or the selected stack is not a hitscan
	        // ranged item. Rejected means it is one, but this shot was refused.
	        if(!IsReady||_hitscanHandler==null||_inventory==null)return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
	        var selected=_inventory.GetSlot(_inventory.SelectedHotbarSlot);
	        if(selected.IsEmpty||!BuiltInNativeItemDefinitions.TryGetRangedItem(_content.GetDeclaration(selected.Item).Key,out var item)
	            ||item.Kind!=BuiltInNativeItemDefinitions.RangedKind.Hitscan)return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
	        // A failed position sync and a sequence of 0 are both refused. Zero is never sent as a
	        // shot sequence.
	        if(!SynchronizeLocalAbilityPosition(null)||_nextHitscanSequence==0)
	        {SetRejectedStatus("Chưa thể xác định người bắn.");return IxdeZaItemUseInput.EntityUseStatus.Rejected;}
	        var timestamp=CurrentAbilityTick;
	        // Pending ability decisions up to the current tick are advanced and presented first,
	        // so the shot is judged against up-to-date ability state.
	        foreach(var decision in _abilityAuthority.AdvanceTo(timestamp)) PresentAbilityDecision(decision);
	        // Post-increment, so the command carries the current number and the next shot gets one
	        // more. The number is used up even if the shot is rejected.
	        var sequence=_nextHitscanSequence++;
	        var command=new HitscanItemCommand(new AbilityVector(aim.x,aim.y,aim.z),_inventory.Revision,
	            _inventory.SelectedHotbarSlot,sequence);
	        var decision2=_hitscanHandler.Execute(sequence,_commandContext,command,timestamp);
	        if(decision2.Shot==null||decision2.Shot.Status!=HitscanItemStatus.Accepted)
	        {
	            // The shot's own message is preferred. When the handler produced no shot at all,
	            // the command-level message is shown.
	            SetRejectedStatus(decision2.Shot?.Message??decision2.Command.Message);
	            return IxdeZaItemUseInput.EntityUseStatus.Rejected;
	        }
	        // The returned inventory is applied before any kill is credited.
	        ApplyInventory(decision2.Shot.Inventory);
	        // The creature is defeated only for a lethal hit on a creature with a valid target,
	        // and the local actor is credited.
	        if(decision2.Shot.Hit.Kind==HitscanHitKind.Creature&&decision2.Shot.IsLethal
	            &&decision2.Shot.Hit.Target.IsValid)TryDefeatCreature(decision2.Shot.Hit.Target,_actor);
	        CompleteAcceptedAction(decision2.Shot.Hit.Kind==HitscanHitKind.Creature
	            ?"Bắn trúng, gây "+decision2.Shot.ActualDamage+" sát thương."
	            :decision2.Shot.Hit.Kind==HitscanHitKind.Block?"Đạn trúng vật cản.":"Bắn trượt.");
	        return IxdeZaItemUseInput.EntityUseStatus.Accepted;
	    }
	    public IxdeZaItemUseInput.EntityUseStatus TryUseSelectedTimedProjectile(Vector3 aim)
	    {
	        if(!IsReady||_timedProjectileAuthority==null||_inventory==null)
	            return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
	        var selected=_inventory.GetSlot(_inventory.SelectedHotbarSlot);
	        if(selected.IsEmpty||!BuiltInNativeItemDefinitions.TryGetRangedItem(
	            _content.GetDeclaration(selected.Item).Key,out var item)
	            ||item.Kind!=BuiltInNativeItemDefinitions.RangedKind.TimedProjectile)
	            return IxdeZaItemUseInput.EntityUseStatus.Unsupported;
	        // The local counter is re-synced with the authority's last sequence. MaxValue forces
	        // 0, which the check below rejects. A nonzero counter that is not ahead is bumped past
	        // it, so last=7 and next=5 gives next=8. A counter that is already 0 stays 0 and is
	        // rejected.
	        var lastSequence=_timedProjectileAuthority.GetLastSequence(_actor);
	        if(lastSequence==ulong.MaxValue) _nextTimedProjectileSequence=0;
	        else if(_nextTimedProjectileSequence!=0&&_nextTimedProjectileSequence<=lastSequence)
	            _nextTimedProjectileSequence=lastSequence+1;
	        if(!SynchronizeLocalAbilityPosition(null)||_nextTimedProjectileSequence==0)
	        {SetRejectedStatus("Chưa thể xác định vị trí ném."); return IxdeZaItemUseInput.EntityUseStatus.Rejected;}
	        var timestamp=CurrentAbilityTick;
	        foreach(var decision in _abilityAuthority.AdvanceTo(timestamp)) PresentAbilityDecision(decision);
	        // The missing-chunk marker is cleared before launching, so a ChunkUnavailable result
	        // refers to this launch only.
	        _timedProjectileWorldQuery?.ClearMissingChunk();
	        // A valid owned I/O bank takes the launch through the captured path. Otherwise the
	        // authority's managed Execute is used below.
	        if(_ownedProjectileIO.IsValid)
	        {
	            var owned=new TimedProjectileLaunchInput(new AbilityVector(aim.x,aim.y,aim.z),
	                _inventory.Revision,_inventory.SelectedHotbarSlot,_nextTimedProjectileSequence++);
	            bool accepted=_ownedProjectileIO.TryExecuteLaunch(_timedProjectileAuthority,_actor,
	                ref owned,timestamp,out TimedProjectileLaunchOutput result);
	            // Queued launch outputs are drained and discarded until none are left or a read
	            // fails.
	            while(_ownedProjectileIO.TryTakeLaunchOutput(out bool ownedPresentationValid,
	                out TimedProjectileLaunchOutput ownedPresentation)==CoreMemoryStatus.Ok
	                  &&ownedPresentationValid)
	            {
	            }
	            if(!accepted)
	            {
	                // A missing chunk still rejects the throw, but it also asks for the chunk, so
	                // a later attempt can succeed.
	                if(result.Status==TimedProjectileItemStatus.ChunkUnavailable)
	                    _timedProjectileReadiness?.TryRequestMissingChunk();
	                SetRejectedStatus("Không thể ném vật phẩm: "+result.Status+".");
	                return IxdeZaItemUseInput.EntityUseStatus.Rejected;
	            }
	            // The owned path refreshes the UI inventory from the store's snapshot of the
	            // actor. If there is no snapshot, the local inventory is left as it was.
	            if(_inventories!=null&&_inventories.TryGetSnapshot(_actor,out var ownedSnapshot))
	            {
	                ApplyInventory(ownedSnapshot);
	            }
	            CompleteAcceptedAction("Đã ném vật phẩm.");
	            return IxdeZaItemUseInput.EntityUseStatus.Accepted;
	        }
	        // The managed path also uses up a sequence number on every attempt, whether accepted
	        // or not, and takes the new inventory straight from the result.
	        var result2=_timedProjectileAuthority.Execute(_actor,new TimedProjectileItemRequest(
	            new AbilityVector(aim.x,aim.y,aim.z),_inventory.Revision,_inventory.SelectedHotbarSlot,
	            _nextTimedProjectileSequence++),timestamp);
	        if(result2.Status!=TimedProjectileItemStatus.Accepted)
	        {
	            if(result2.Status==TimedProjectileItemStatus.ChunkUnavailable) _timedProjectileReadiness?.TryRequestMissingChunk();
	            SetRejectedStatus(result2.Message); return IxdeZaItemUseInput.EntityUseStatus.Rejected;
	        }
	        ApplyInventory(result2.Inventory);
	        CompleteAcceptedAction("Đã ném vật phẩm.");
	        return IxdeZaItemUseInput.EntityUseStatus.Accepted;
	    }
        private void RequireProjectileCustodyClearedBeforeReplacement()
        {
            // Every projectile-related field must already be empty: no authorities, query,
            // readiness or presentation, no assigned detonation output, the owned I/O absent or
            // retired, no committed detonations, and any staged custody ticket pre-reserved for
            // load.
            bool cleared=_timedProjectileAuthority==null && _stagedTimedProjectileAuthority==null
                && _timedProjectileWorldQuery==null && _timedProjectileReadiness==null
                && _timedProjectilePresentation==null && !_ownedDetonationOutput.IsAssigned && (!_ownedProjectileIO.IsValid || _ownedProjectileIO.IsRetired)
                && _committedProjectileDetonations.Count==0
                && (!_hasStagedProjectileCustodyTicket || _stagedCustodyLoadPreReserved);
            if(!cleared)throw new InvalidOperationException("Projectile custody must be explicitly cleared before replacement.");
        }
        private void ComposeTimedProjectilePersistenceRuntime()
        {
            // Clearing comes first, because creation reaches TryCollectTimedProjectileDefinitions,
            // which throws unless custody is already empty.
            ClearTimedProjectilePersistenceRuntime();
            RefreshTimedProjectileTargetPolicy();
            var candidate=CreateTimedProjectileAuthority(_inventories,_abilityAuthority);
            AdoptStagedTimedProjectileAuthority(candidate,_abilityAuthority,_inventories);
        }
        private bool TryCollectTimedProjectileDefinitions(InventoryStore inventories,AbilityAuthority abilities,
            out List<TimedProjectileItemDefinition> definitions)
        {
            // The out value is null on every false return.
            definitions=null;
            // The custody guard runs before the input checks, so even a call that would return
            // false throws while custody is still held.
            RequireProjectileCustodyClearedBeforeReplacement();
            if(_activePack?.CombatProfile==null||inventories==null||abilities==null)return false;
            var list=new List<TimedProjectileItemDefinition>();
            foreach(var row in BuiltInNativeItemDefinitions.RangedItems)
            {
                if(row.Kind!=BuiltInNativeItemDefinitions.RangedKind.TimedProjectile
                    ||!_content.TryResolve(row.ItemKey,out ContentHandle handle))continue;
                // Cooldown and fuse seconds become ticks at 20 per second, rounded up, with a
                // minimum of 1. A cooldown of 0.52 s gives 10.4, rounded up to 11. A fuse of 0 s
                // gives 1.
                list.Add(new TimedProjectileItemDefinition(handle,row.Damage,row.Radius,row.LaunchSpeed,row.Gravity,
                    row.CollisionRadius,(uint)Math.Max(1d,Math.Ceiling(row.CooldownSeconds*20)),
                    (uint)Math.Max(1d,Math.Ceiling(row.FuseSeconds*20))));
            }
            // No usable definitions counts as failure, not as an empty authority.
            if(list.Count==0)return false;
            definitions=list;return true;
        }
        private TimedProjectileItemAuthority CreateOwnedTimedProjectileAuthority(InventoryStore inventories,
            AbilityAuthority abilities,TimedProjectileRawRetirementFactory ownedConstructor)
        {
            // Returns null when no definitions can be collected. Any other failure throws.
            if(ownedConstructor==null)throw new ArgumentNullException(nameof(ownedConstructor));
            if(!TryCollectTimedProjectileDefinitions(inventories,abilities,out var definitions))return null;
            // Records whether this call allocated the staged custody, so the cleanup in the
            // finally block releases only what this call took.
            bool ownedCustodyAllocated=EnsureOwnedStagedProjectileCustody();
            bool committed=false;
            try
            {
                if(_ownedProjectileCaptureRequested)
                {
                    // Any earlier detonation output is closed before a new one is prepared into
                    // the same field.
                    CloseOwnedDetonationOutput();
                    var outputStatus=EffectiveCaptureProfile==CoreCaptureProfile.EngineDomainV2
                        ? IxdeZaCoreCaptureHost.TryPrepareProfileDetonationOutput(
                            EffectiveCaptureProfile,in _coreCaptureContext,_content,
                            TimedProjectileOutputCapacity,out _ownedDetonationOutput)
                        : IxdeZaCoreCaptureHost.TryPrepareDetonationOutput(
                            _content,TimedProjectileOutputCapacity,out _ownedDetonationOutput);
                    if(outputStatus!=CoreMemoryStatus.Ok)
                        throw new InvalidOperationException("Owned projectile output capacity is unavailable.");
                }
                PrepareTimedProjectileQueryContext();
                // The constructor gets the pack's health profile, the collected definitions and
                // the query context prepared just above.
                var status=ownedConstructor(_activePack,inventories,abilities,_activePack.CombatProfile.Health,definitions,
                    _timedProjectileWorldQuery,out var raw,TimedProjectileOutputCapacity,AbilityTicksPerSecond,256);
                if(status!=CoreMemoryStatus.Ok)throw new InvalidOperationException(
                    "Owned projectile raw metadata is unavailable: "+status);
                // Once the raw authority is staged, committed is set and the finally block no
                // longer cleans up. A later bind failure throws but leaves the staged authority in
                // place.
                _stagedTimedProjectileAuthority=raw;
                committed=true;
                if(_ownedProjectileCaptureRequested)
                {
                    // The producer is bound only after staging, so the output is tied to the
                    // authority that now owns it.
                    var bindStatus=_ownedDetonationOutput.TryBindProducer(raw);
                    if(bindStatus!=CoreMemoryStatus.Ok)throw new InvalidOperationException(
                        "Owned projectile output producer binding failed.");
                }
                return raw;
            }
            finally
            {
                // Any failure before staging removes the half-built prefix: output, query context
                // and possibly the custody.
                if(!committed)CleanupUnpublishedStagedProjectilePrefix(ownedCustodyAllocated);
            }
        }
        private int CountTimedProjectileDefinitions()
        {
            // Same filter as the definition collector, but with no custody guard and no
            // allocation. A null _content counts as zero.
            int count=0;
            foreach(var row in BuiltInNativeItemDefinitions.RangedItems)
                if(row.Kind==BuiltInNativeItemDefinitions.RangedKind.TimedProjectile
                   && _content!=null && _content.TryResolve(row.ItemKey,out _))
                    count++;
            return count;
        }
        private TimedProjectileItemAuthority CreateV2TimedProjectileAuthority(InventoryStore inventories,
            AbilityAuthority abilities,List<TimedProjectileItemDefinition> definitions)
        {
            // The I/O banks must exist before the authority is created, because it is given
            // _ownedProjectileIO.Input and the definition count. definitions must be non-null
            // here.
            PrepareV2OwnedIO(definitions);
            var status=IxdeZaCoreCaptureHost.TryCreateTimedProjectileAuthorityWithOwnedInput(
                EffectiveCaptureProfile,in _coreCaptureContext,_activePack,inventories,abilities,
                _activePack.CombatProfile.Health,_ownedProjectileIO.Input,definitions.Count,
                _timedProjectileWorldQuery,out var authority,TimedProjectileOutputCapacity,
                AbilityTicksPerSecond,256);
            if(status!=CoreMemoryStatus.Ok)
                throw new InvalidOperationException("Owned V2 projectile authority is unavailable: "+status);
            return authority;
        }
        private void PrepareV2OwnedIO(List<TimedProjectileItemDefinition> definitions)
        {
            // An existing live bank is reused as it is, and the definitions passed in are then
            // ignored.
            if(_ownedProjectileIO.IsValid && !_ownedProjectileIO.IsRetired)return;
            // A null list yields a bank sized for zero definitions, with nothing registered.
            int count=Math.Max(0,definitions?.Count??0);
            var status=IxdeZaCoreCaptureHost.TryCreateTimedProjectileIO(EffectiveCaptureProfile,
                in _coreCaptureContext,count,TimedProjectileOutputCapacity,
                TimedProjectileOutputCapacity,TimedProjectileOutputCapacity,
                TimedProjectileOutputCapacity,out var io);
            if(status!=CoreMemoryStatus.Ok)
                throw new InvalidOperationException("Owned V2 projectile I/O banks are unavailable: "+status);
            // The bank is stored before registration, so a failed registration throws with the
            // partly filled bank still assigned.
            _ownedProjectileIO=io;
            if(definitions!=null)
                foreach(var source in definitions){
                    // Each definition is copied into a local because the registration call takes
                    // it by ref.
                    var definition=source; status=_ownedProjectileIO.TryAddDefinition(ref definition);
                    if(status!=CoreMemoryStatus.Ok)
                        throw new InvalidOperationException("Owned V2 projectile definition registration failed: "+status);
                }
        }
        private void EnsureV2OwnedIOAndHistoryForAdoptedAuthority(TimedProjectileItemAuthority source)
        {
            // Applies only to EngineDomainV2 with a non-null authority. Any other profile leaves
            // the I/O and history untouched.
            if(EffectiveCaptureProfile!=CoreCaptureProfile.EngineDomainV2 || source==null)return;
            _projectileCleanupAck=default;
            if(!_ownedProjectileIO.IsValid || _ownedProjectileIO.IsRetired)
            {
                // If the definitions for adoption cannot be collected, an empty list is used, so
                // the bank is still created, with no definitions.
                if(!TryCollectTimedProjectileDefinitionsForAdoption(out var definitions))definitions=new List<TimedProjectileItemDefinition>();
                PrepareV2OwnedIO(definitions);
            }
            // Use history is prepared at most once per owned root. If the profile storage lookup
            // fails, this step is skipped silently.
            if(!_ownedProjectileUseHistoryRootOwned
               && IxdeZaCoreCaptureHost.TryGetProfileStorage(EffectiveCaptureProfile,
                   in _coreCaptureContext,out var account,out var pool)==CoreMemoryStatus.Ok)
            {
                var status=source.TryPrepareOwnedUseHistory(account,TimedProjectileOutputCapacity);
                // AlreadyExists is tolerated but does not set the ownership flag, so the next
                // adoption will try the preparation again.
                if(status==CoreMemoryStatus.Ok)_ownedProjectileUseHistoryRootOwned=true;
                else if(status!=CoreMemoryStatus.AlreadyExists)
                    throw new InvalidOperationException(
                        "Owned V2 projectile use-history preparation failed: "+status);
            }
        }
}
}
