/*
 * Runs conversations with townsfolk and keeps the crowd of figures around the player up to date.
 * The dialogue choice list for the figure being talked to is built from registered topic sources,
 * followed by the fixed chat, service and farewell entries. Service choices go to handlers that
 * read survival needs and restore resources through the ability authority, with per-figure
 * cooldowns stored in _talkServedAt. Each frame, ServiceFigureTalk closes a conversation whose
 * figure has left, or else updates the talk hint. ServiceFigures decides when to clear and respawn
 * the figures and sets each figure's facing, hold, gesture and lighting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap;

public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IxdeZa.Core.Presentation.IHotbarView
{
    /// <summary>
    /// Builds the choice list in a fixed order: topic-source entries first, then chat, then the
    /// optional service entry, and farewell last. Does nothing unless both a talk view and a talk
    /// figure are present.
    /// </summary>
    private void SetTalkChoices()
    {
        if (_talkView == null || _talkFigure == null) return;
        var choices = new List<IxdeZaDialogueChoice>();
        foreach (var source in _talkTopicSources)
        {
            // Each source is called with the current figure, and a source that returns null adds
            // nothing.
            var topics = source(_talkFigure);
            if (topics == null) continue;
            foreach (var topic in topics)
            {
                var chosen = topic;
                // The figure is copied into a local so that the callback acts on the figure the
                // list was built for, not on whatever _talkFigure holds when the choice is
                // clicked, which may be null after CloseTalk.
                var figure = _talkFigure;
                choices.Add(new IxdeZaDialogueChoice(chosen.Label, chosen.Kind, () => chosen.Run?.Invoke(figure)));
            }
        }
        choices.Add(new IxdeZaDialogueChoice("Trò chuyện", IxdeZaDialogueChoiceKind.Critical, TalkChat));
        // The service entry appears only when the profile has a service; Sell is styled as Gold
        // and every other service as Caution.
        if (_talkProfile.Service != IsekaiFigureService.None)
            choices.Add(new IxdeZaDialogueChoice(_talkProfile.ServiceLabel,
                _talkProfile.Service == IsekaiFigureService.Sell
                    ? IxdeZaDialogueChoiceKind.Gold
                    : IxdeZaDialogueChoiceKind.Caution,
                TalkService));
        choices.Add(new IxdeZaDialogueChoice("Tạm biệt", IxdeZaDialogueChoiceKind.Quest, CloseTalk));
        // The count is stored so TalkChoiceCount can report it without asking the view.
        _talkChoiceCount = choices.Count;
        _talkView.SetChoices(choices);
    }
    public void AddTalkTopics(Func<IxdeZaFigure, IEnumerable<IxdeZaTalkTopic>> source)
    {
        // Null sources and sources already registered are ignored; duplicates are found by
        // delegate equality, the same equality RemoveTalkTopics relies on.
        if (source != null && !_talkTopicSources.Contains(source)) _talkTopicSources.Add(source);
    }
    public void RemoveTalkTopics(Func<IxdeZaFigure, IEnumerable<IxdeZaTalkTopic>> source)
    {
        _talkTopicSources.Remove(source);
    }
    public void RefreshTalkChoices() { SetTalkChoices(); }
    /// <summary>
    /// Reports 0 while no conversation view is open, even if a stale count remains.
    /// </summary>
    public int TalkChoiceCount => _talkView != null ? _talkChoiceCount : 0;
    /// <summary>
    /// Calling this twice is harmless because the first call nulls _talkBox. All talk state is
    /// cleared before EndConversationView runs, which is why the box is kept in a local.
    /// </summary>
    public void CloseTalk()
    {
        if (_talkBox == null) return;
        Debug.Log("IXDEZA_TALK closed");
        var box = _talkBox;
        _talkBox = null;
        _talkView = null;
        _talkChoiceCount = 0;
        // Releases the figure's Talking flag so ServiceFigures stops turning it toward the player.
        if (_talkFigure != null) _talkFigure.Talking = false;
        _talkFigure = null;
        _talkProfile = null;
        EndConversationView(box);
    }
    public void SayInTalk(string line)
    {
        // The line is still logged when no view is open.
        if (_talkView != null) _talkView.ShowLine(line, false);
        Debug.Log("IXDEZA_TALK line=" + line);
    }
    /// <summary>
    /// Asks for up to four lines, advancing _talkTurn on each attempt, and stops at the first one
    /// that differs from the line currently shown by TalkLine. If all four match, the same line is
    /// shown again.
    /// </summary>
    public void TalkChat()
    {
        if (_talkFigure == null) return;
        var shown = TalkLine;
        var line = shown;
        for (var attempts = 0; attempts < 4 && line == shown; attempts++)
            line = IsekaiFigureTalk.Chat(_talkFigure.Placement, _talkProfile, ++_talkTurn);
        SayInTalk(line);
    }
    public void TalkService()
    {
        if (_talkFigure == null || _talkProfile == null) return;
        switch (_talkProfile.Service)
        {
            case IsekaiFigureService.Lodging: TalkLodging(); break;
            case IsekaiFigureService.Heal: TalkHealing(); break;
            case IsekaiFigureService.Meal: TalkMeal(); break;
            case IsekaiFigureService.Sell: TalkTrade(); break;
            // _talkCraftTurn advances on every craft request, so repeated clicks step through the
            // craft lines.
            case IsekaiFigureService.Craft: SayInTalk(IsekaiFigureTalk.CraftLine(_talkProfile, _talkCraftTurn++)); break;
            case IsekaiFigureService.Directions: SayInTalk(DirectionsLine()); break;
            case IsekaiFigureService.Lore:
                var lore = _talkProfile.Lore;
                SayInTalk(lore.Length == 0 ? _talkProfile.Chat[0] : lore[_talkLoreTurn++ % lore.Length]);
                break;
        }
    }
    /// <summary>
    /// The key joins service, character, name (empty when null) and the x,z of the first route
    /// point. Two figures of the same character that start at different spots therefore keep
    /// separate cooldowns.
    /// </summary>
    private string TalkServedKey(string service)
    {
        var p = _talkFigure.Placement;
        return service + "/" + p.Character + "/" + (p.Name ?? string.Empty) + "/" + p.Route[0].x + "," + p.Route[0].z;
    }
    /// <summary>
    /// Returns true and says the busy line when less than the given number of seconds have passed
    /// since MarkTalkServed stored a time for this key. The check uses realtimeSinceStartup, which
    /// Time.timeScale does not slow.
    /// </summary>
    private bool TalkCoolingDown(string service, float seconds, string busyLine)
    {
        var key = TalkServedKey(service);
        if (_talkServedAt.TryGetValue(key, out var last) && Time.realtimeSinceStartup - last < seconds)
        {
            SayInTalk(busyLine);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Called only after a service has been given, so a refused or cooling-down request does not
    /// restart the timer.
    /// </summary>
    private void MarkTalkServed(string service) { _talkServedAt[TalkServedKey(service)] = Time.realtimeSinceStartup; }
    /// <summary>
    /// Fails when there is no needs authority, the actor is invalid, or the actor has no state.
    /// Profile may already be set when the final snapshot call fails.
    /// </summary>
    private bool TryGetTalkNeeds(out SurvivalNeedsSnapshot needs, out SurvivalNeedsProfile profile)
    {
        needs = default;
        profile = null;
        if (_survivalNeedsAuthority == null || !_actor.IsValid) return false;
        if (!_survivalNeedsAuthority.TryGetActorState(_actor, out var state)) return false;
        profile = state.Profile;
        return _survivalNeedsAuthority.TryGetNeedsSnapshot(_actor, out needs);
    }
    private int RestoreTalkResource(ContentHandle resource, int amount)
    {
        // Returns the amount actually applied. It is 0 for a missing authority, an invalid handle,
        // a non-positive amount, a pending creative publication or a rejected delta, so the
        // messages show the real gain.
        if (_abilityAuthority == null || !resource.IsValid || amount <= 0 || HasPendingCreativePublication) return 0;
        return _abilityAuthority.TryApplyResourceDelta(_actor, resource, amount, out _, out var applied) ? applied : 0;
    }
    private ContentHandle TalkHealthResource(SurvivalNeedsProfile profile)
    {
        // Prefers the survival profile's health resource, then the active pack's combat health.
        // Otherwise it returns a default handle, which RestoreTalkResource turns into 0.
        if (profile != null && profile.HasHealth) return profile.HealthResource;
        return _activePack?.CombatProfile == null ? default : _activePack.CombatProfile.Health;
    }
    private void TalkHealing()
    {
        if (!TryGetTalkNeeds(out var needs, out var profile)) { SayInTalk("Để ta xem... người không sao cả."); return; }
        if (needs.CurrentHealth >= needs.MaxHealth) { SayInTalk("Người khỏe như vâm, không cần thuốc đâu."); return; }
        // Deliberately serial treatment: a new dressing cannot stack after the previous dose is gone.
        if (TalkCoolingDown("heal", 90f, "Vừa đắp thuốc xong, để thuốc ngấm đã rồi hẵng quay lại.")) return;
        // Asks for MaxHealth so the figure heals as far as the authority allows. The cooldown is
        // then marked even when restored is 0.
        var restored = RestoreTalkResource(TalkHealthResource(profile), needs.MaxHealth);
        MarkTalkServed("heal");
        SayInTalk("Ngồi yên nào... Xong rồi, vết thương đã được băng lại. (+" + restored + " máu)");
        CompleteAcceptedAction("Đã được chữa thương: +" + restored + " máu.");
        _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted);
    }
    private void TalkMeal()
    {
        if (!TryGetTalkNeeds(out var needs, out var profile)) { SayInTalk("Bếp đang nhóm lửa, lát nữa quay lại nhé."); return; }
        // A need counts only when the profile tracks it and its current value is below its
        // maximum.
        var needsFood = profile.HasHunger && needs.CurrentHunger < needs.MaxHunger;
        var needsWater = profile.HasThirst && needs.CurrentThirst < needs.MaxThirst;
        if (!needsFood && !needsWater) { SayInTalk("Người no căng rồi mà, để bụng tối hẵng ăn."); return; }
        // A bowl of rice is a discrete meal with its own cooldown rather than a free top-up.
        if (TalkCoolingDown("meal", MealCooldownSeconds, "Vừa ăn xong đã đói rồi sao? Đợi bữa sau nhé.")) return;
        // Each short need asks for 40. A player who is hungry but not thirsty gets only the food
        // restore, and the water value stays 0.
        var fed = needsFood ? RestoreTalkResource(profile.HungerResource, 40) : 0;
        var quenched = needsWater ? RestoreTalkResource(profile.ThirstResource, 40) : 0;
        MarkTalkServed("meal");
        SayInTalk("Đây, bát cơm nóng với chén nước chè. Ăn đi cho có sức. (+" + fed + " no, +" + quenched + " nước)");
        CompleteAcceptedAction("Đã ăn một bữa: +" + fed + " no, +" + quenched + " nước.");
        _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted);
    }
    private void TalkLodging()
    {
        // The result is not checked. On failure needs is default and profile is null, so health
        // falls back to the pack's combat health and the daytime amount falls back to 1000.
        TryGetTalkNeeds(out var needs, out var profile);
        var health = TalkHealthResource(profile);
        // Without a day clock the hour is taken as 12, so the night branch below never runs.
        var hour = HasDayClock ? environment.GetTimeOfDay() : 12f;
        // Night means 18:00 or later, or any hour IsNightHour accepts. In that case the talk
        // closes first and FinishInnRest runs with the captured health and needs after the sleep
        // fade, or at once when there is no player UI.
        if (HasDayClock && (hour >= 18f || IsNightHour(hour)))
        {
            CloseTalk();
            _statusMessage = "Bạn thuê một phòng và đi ngủ…";
            Action wake = () => FinishInnRest(health, needs);
            if (_playerUi != null)
                _playerUi.PlaySleepFade("Một đêm yên giấc ở quán trọ…", wake);
            else wake();
            return;
        }
        // Daytime rest has no cooldown and adds only the note for a gain above zero.
        var rested = RestoreTalkResource(health, needs.MaxHealth > 0 ? needs.MaxHealth : 1000);
        SayInTalk("Giờ còn sớm, phòng chưa dọn. Ngồi nghỉ chân đây, uống chén trà cho lại sức đã." +
            (rested > 0 ? " (+" + rested + " máu)" : string.Empty) + " Tối hẵng quay lại thuê phòng.");
        if (rested > 0) CompleteAcceptedAction("Đã nghỉ chân: +" + rested + " máu.");
    }
    private void TalkTrade()
    {
        // Outside the ground dimension the Pine Ridge market is tried first. Every dimension then
        // falls back to the first market in the pack.
        var ground = ActiveDimension == BuiltInWorldPackIds.GroundDimension;
        ResolvedMarketDefinition market = null;
        if (_activePack != null && !ground) _activePack.TryGetMarket(BuiltInWorldPackIds.MarketPineRidge, out market);
        if (market == null && _activePack != null) market = FindFirstMarketOrDefault(_activePack.Markets);
        if (market == null || _playerUi == null) { SayInTalk("Hôm nay chưa bày hàng, mai ghé lại nhé."); return; }
        // The figure's name is read before CloseTalk, because CloseTalk nulls _talkFigure.
        var title = TalkTargetName(_talkFigure);
        var place = ground ? "Chợ làng Bến Giới" : "Chợ Thượng Khung";
        CloseTalk();
        _playerUi.OpenMarket(market.Key, title, place);
    }
    private string DirectionsLine()
    {
        var dim = ActiveDimension;
        // Directions are measured from the controller, or from this object when there is no
        // controller.
        var here = controller != null ? controller.transform.position : transform.position;
        string Way(Vector3 to, string what)
        {
            var d = to - here;
            // Only horizontal distance is used. Under 20 the place is described as nearby;
            // otherwise the distance is rounded to tens, so 137 gives 140. Mathf.RoundToInt rounds
            // halves to even, so 145 also gives 140.
            float dist = Mathf.Sqrt(d.x * d.x + d.z * d.z);
            if (dist < 20f) return what + " ở ngay quanh đây thôi.";
            return what + " ở phía " + IsekaiFigureTalk.Bearing(d.x, d.z) + ", cách chừng " +
                (Mathf.RoundToInt(dist / 10f) * 10) + " bước.";
        }
        // On the floating islands the hall is named only when it is recorded and more than 40
        // away. Next comes the nearest town more than 40 away, and last a fixed route hint. Other
        // dimensions point to the home village when it is known.
        if (dim == BuiltInWorldPackIds.FloatingIslandsDimension)
        {
            if (TryGetRecordedSiteAnchor(dim, IsekaiStructureBlueprints.SummoningHallSite, out var hall)
                && Flat(hall - here) > 40f)
                return Way(hall, "Điện Triệu Hồi, nơi Bệ hạ ngự,");
            // When the hall is right here (or not recorded), send them to the nearest kingdom town.
            if (TryFindNearestKingdomTown(dim, here, out var town, out var townAt)
                && Flat(townAt - here) > 40f)
                return Way(townAt, town.Title);
            return "Đi theo con đường lát đá là tới chợ, quán trọ và lò rèn. Muốn về quê thì chạm vào pha lê kết giới trong Điện.";
        }
        if (TryGetHomeVillageCenter(out var village))
            return Way(village, "Sân đình làng");
        return "Cứ theo đường mòn mà đi, khắc tới nơi có người.";
    }
    private void ServiceFigureTalk()
    {
        // While a conversation is open the hint is left alone. The talk closes once the figure is
        // gone, disabled, too far from the controller, or the controller is missing.
        if (_talkBox != null)
        {
            // The figure walked off or is gone -> close.
            if (_talkFigure == null || !_talkFigure.isActiveAndEnabled ||
                controller == null || (_talkFigure.transform.position - controller.transform.position).sqrMagnitude > SpellAimReach)
                CloseTalk();
            return;
        }
        // With a player UI present this passes null, which hides the hint. The hint appears only
        // when there is no player UI.
        ShowTalkHint(_playerUi != null ? null : _talkTarget);
    }
    private void ShowTalkHint(IxdeZaFigure figure)
    {
        if (figure == null || figure.Placement == null) { HideTalkHint(); return; }
        // The overlay canvas and its label are built once and then reused. Scaling follows a
        // 1280x720 reference, weighted equally between width and height.
        if (_talkHint == null)
        {
            _talkHint = new GameObject("IxdeZa Talk Hint", typeof(Canvas), typeof(CanvasScaler));
            _talkHint.transform.SetParent(transform, false);
            var canvas = _talkHint.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20008;
            var scaler = _talkHint.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;
            var label = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
            label.transform.SetParent(_talkHint.transform, false);
            var rt = (RectTransform)label.transform;
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 118f);
            rt.sizeDelta = new Vector2(640f, StructureSiteMaxSpread);
            _talkHintLabel = label.GetComponent<Text>();
            _talkHintLabel.font = IxdeZaUiTheme.LoadBodyFont();
            _talkHintLabel.fontSize = 17;
            _talkHintLabel.alignment = TextAnchor.MiddleCenter;
            _talkHintLabel.color = IxdeZaUiTheme.TextPrimary;
            _talkHintLabel.raycastTarget = false;
            label.GetComponent<Outline>().effectColor = new Color(0f, 0f, 0f, StockCameraRise);
        }
        if (!_talkHint.activeSelf) _talkHint.SetActive(true);
        // The label text changes only when the target figure changes. HideTalkHint clears
        // _talkHintFigure, so showing the same figure again rewrites the text.
        if (figure == _talkHintFigure) return;
        _talkHintFigure = figure;
        _talkHintLabel.text = "[Chuột phải] Nói chuyện với " + TalkTargetName(figure);
    }
    private void HideTalkHint()
    {
        _talkHintFigure = null;
        if (_talkHint != null && _talkHint.activeSelf) _talkHint.SetActive(false);
    }
    public IReadOnlyList<IxdeZaFigure> Figures => _figures;
    // IsekaiTownsfolk.IsFestivalHour is the pure-data clock truth, read by the reconcile below.
    private bool FestivalHourNow => environment != null && HasDayClock &&
        IsekaiTownsfolk.IsFestivalHour(environment.GetTimeOfDay());
    private void ServiceFigures()
    {
        var dimension = ActiveDimension;
        // A dimension change, a held travel arrival or a missing controller drops every figure and
        // records the dimension. Spawning waits for a later frame.
        if (dimension != _figuresDimension || IsTravelArrivalHeld || controller == null)
        {
            ClearFigures();
            _figuresDimension = dimension;
            return;
        }
        var here = controller.transform.position;
        // The keep's districts stream out around the player as it walks.
        ServiceCitadelDistricts(dimension, here);
        // Walk-away boundary reconcile.
        if (_figures.Count > 0 && Flat(here - _figuresCenter) > FigureFarRange) ClearFigures();
        // Each kingdom town has its own crowd: walking into a different town's district re-stages it.
        if (_figures.Count > 0 && _figuresTown.IsValid &&
            Time.realtimeSinceStartup >= _figuresTownCheckAt)
        {
            // The town check runs at most once per second, and only for crowds tied to a valid
            // town.
            _figuresTownCheckAt = Time.realtimeSinceStartup + 1f;
            if (TryFindNearestKingdomTown(dimension, here, out var town, out _) && town.Site != _figuresTown)
                ClearFigures();
        }
        // Festival hall is a crowded stage: when the clock crosses its boundary, restage it.
        if (_figures.Count > 0 && FestivalHourNow != _figuresFestival &&
            Time.realtimeSinceStartup >= _figureRetryAt)
            ClearFigures();
        if (_figures.Count == 0)
        {
            // _figureRetryAt limits spawn attempts to one per second. The festival restage and the
            // citadel retry share the same timer.
            if (Time.realtimeSinceStartup < _figureRetryAt) return;
            _figureRetryAt = Time.realtimeSinceStartup + 1.0f;
            SpawnFigures(dimension, here);
            if (_figures.Count == 0) return;
        }
        // The hall's citadel figures are retried until they have been added.
        if (!_citadelFiguresAdded && _figuresHall && Time.realtimeSinceStartup >= _figureRetryAt)
        {
            _figureRetryAt = Time.realtimeSinceStartup + 1.0f;
            AddCitadelFigures(dimension);
        }
        // Figures face the main camera when one exists, and otherwise the controller.
        var watch = environment != null && environment.cameraMain != null
            ? environment.cameraMain.transform
            : controller.transform;
        // While any dialog is open the cast is held, the speaking one faces the player, and the
        // speaker gestures per line (bow = bow, anything else = wave).
        var speaking = IsDialogueOpen ? (_dialogueReading == null || _dialogueReading.IsFinished ? default : _dialogueReading.Current.Speaker) : default;
        var cinema = IsDialogueOpen;
        var gesture = IsekaiOpeningContent.Gesture.None;
        // A gesture is chosen once per dialogue line index. Resetting the index to -1 when the
        // dialogue closes lets the first line of the next dialogue gesture again.
        if (cinema && _dialogueReading != null && _dialogueGestureLine != _dialogueReading.Index)
        {
            _dialogueGestureLine = _dialogueReading.Index;
            gesture = IsekaiOpeningContent.GestureAt(_dialogueReading.Sequence.Key, _dialogueReading.Index);
        }
        else if (!cinema) _dialogueGestureLine = -1;
        // Painted faces re-shade against the frame light a couple of times a second.
        var refreshLight = (_figureLightLeft -= Time.deltaTime) <= 0f;
        if (refreshLight) _figureLightLeft = CineMoveEase;
        // NPC greeting words may never cover a message or a control - suppress
        // them while any player UI holds the cursor (chat open, a menu, the book).
        var inputLocked = cinema || (_playerUi != null && _playerUi.InputCaptured);
        // hideGreetings is true only on the frame the lock begins, while GreetingsMuted is still
        // false, so HideGreeting runs once per lock rather than every frame.
        var hideGreetings = inputLocked && !IxdeZaFigure.GreetingsMuted;
        IxdeZaFigure.GreetingsMuted = inputLocked;
        foreach (var figure in _figures)
        {
            if (figure == null) continue;
            if (hideGreetings) figure.HideGreeting();
            figure.Watch = watch;
            // Because && binds tighter than ||, a figure is Talking either as the current dialogue
            // speaker or as the talk target.
            figure.Talking = cinema && speaking.IsValid && figure.Speaker == speaking ||
                // The figure the player is talking to faces them too.
                ReferenceEquals(figure, _talkFigure);
            // Held is set for every figure whose speaker appears anywhere in the open dialogue,
            // not just the one speaking now.
            figure.Held = cinema && figure.Speaker.IsValid && DialogueHasSpeaker(figure.Speaker);
            if (gesture != IsekaiOpeningContent.Gesture.None && figure.Talking)
                figure.Gesture(gesture == IsekaiOpeningContent.Gesture.Bow ? "clip_bow" : "clip_wave", 2.2f);
            if (refreshLight && environment != null && environment.initialized)
            {
                var p = figure.transform.position;
                figure.ApplyLight(environment.GetVoxelLight(new VoxelPlay.Vector3d(p.x, p.y + 1d, p.z)));
            }
        }
    }
    /// <summary>
    /// Horizontal length that ignores height, used for every range check in this part.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    /// <summary>
    /// On the floating islands the summoning hall comes first when within 120. The demon throne is
    /// tried only if the hall added no figures, and the nearest kingdom town only if neither did.
    /// On the ground the village within 120 is used.
    /// </summary>
    private void SpawnFigures(ContentKey dimension, Vector3 here)
    {
        if (dimension == BuiltInWorldPackIds.FloatingIslandsDimension)
        {
            var definition = IsekaiStructureBlueprints.SummoningHall;
            var origin = default(WorldStructureAnchor);
            if (TryGetRecordedSiteAnchor(dimension, IsekaiStructureBlueprints.SummoningHallSite, out var hall) &&
                Flat(here - hall) < 120f && definition.TryGetAnchor("arrival", ref origin))
            {
                // The hall's figures stand at their anchors, relative to the arrival anchor.
                foreach (var (anchor, placement) in IsekaiFigures.SummoningHall())
                {
                    var slot = default(WorldStructureAnchor);
                    if (definition.TryGetAnchor(anchor, ref slot))
                    {
                        // Anchors are placed relative to the arrival anchor, so the arrival anchor
                        // lands on the recorded hall position, raised by one.
                        var world = hall + new Vector3(slot.X - origin.X, slot.Y - origin.Y + 1, slot.Z - origin.Z);
                        var turned = placement.WithFacing((float)slot.YawDegrees);
                        AddFigure(turned, new[] { world });
                    }
                }
                _figuresCenter = hall;
                _figuresHall = true;
                AddCitadelFigures(dimension);
            }
            var throne = IsekaiStructureBlueprints.DemonThrone;
            var o = default(WorldStructureAnchor);
            var seat = default(WorldStructureAnchor);
            if (_figures.Count == 0 && TryGetRecordedSiteAnchor(dimension, IsekaiStructureBlueprints.DemonThroneSite, out var site) &&
                Flat(here - site) < 120f && throne.TryGetAnchor("arrival", ref o) &&
                throne.TryGetAnchor("throne", ref seat))
            {
                // The steward and the abyss folk stand at their route starts, relative to the throne.
                var stand = IsekaiFigures.ThroneSteward();
                var route = stand.Route[0];
                // Each figure's first route point is offset from the throne seat and then moved by
                // NearestStandingSpot.
                AddFigure(stand, new[] { NearestStandingSpot(site + new Vector3(seat.X - o.X + route.x, seat.Y - o.Y + 1, seat.Z - o.Z + route.z)) });
                var figure = AbyssFolkPlacement();
                var at = figure.Route[0];
                AddFigure(figure, new[] { NearestStandingSpot(site + new Vector3(seat.X - o.X + at.x, seat.Y - o.Y + 1, seat.Z - o.Z + at.z)) });
                _figuresCenter = site;
            }
            // Otherwise the people of the nearest kingdom town.
            if (_figures.Count == 0) SpawnKingdomTownFigures(dimension, here);
        }
        else if (dimension == BuiltInWorldPackIds.GroundDimension &&
            TryGetHomeVillageCenter(out var sanDinh) && Flat(here - sanDinh) < 120f)
        {
            // The festival state at spawn time is saved so that ServiceFigures can restage when
            // the clock crosses the boundary.
            _figuresFestival = FestivalHourNow;
            foreach (var placement in IsekaiFigures.HomeVillage(_figuresFestival))
            {
                var route = new Vector3[placement.Route.Length];
                for (var i = 0; i < route.Length; i++)
                {
                    // Route points are relative to the village center minus half a block: a center
                    // x of 100 with a route x of 3 gives 102.5. Height is the generator's ground
                    // plus 10, or the player's height when the generator returns NaN.
                    var x = sanDinh.x - 0.5f + placement.Route[i].x;
                    var z = sanDinh.z - 0.5f + placement.Route[i].z;
                    var gh = GeneratorGroundHeight(x, z);
                    route[i] = new Vector3(x, float.IsNaN(gh) ? here.y : gh + 10f, z);
                }
                var figure = AddFigure(placement, route);
                // Beds and work spots of their own; paddy farmers share the village paddy.
                if (figure != null) GiveHomeBeds(figure, placement, dimension);
                if (figure != null) GiveHomeWorkSpots(figure, placement, dimension);
                // Paddy workers share the single _paddyWork object rather than each getting one.
                if (figure != null && WorksAVillagePaddy(placement)) figure.FieldWork = _paddyWork;
            }
            _figuresCenter = sanDinh;
        }
        // Logs only when at least one figure was spawned.
        if (_figures.Count > 0)
            Debug.Log("IXDEZA_FIGURES spawned dimension=" + dimension +
                " count=" + _figures.Count + " center=" + _figuresCenter);
    }
}
