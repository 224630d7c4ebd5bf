/*
 * Builds a fixed catalogue of ContentKey values by parsing "ui/" paths in two namespaces, "ixdeza"
 * and "isekai", and publishes them both as public fields and as two read-only lists. Each key
 * field is produced by one of two private helpers that differ only in the namespace they prepend,
 * so a key's namespace depends on which helper it calls, not on where it sits in the file. All
 * parsing happens in static field initializers, which run in textual order, and the two lists are
 * declared last so that the fields they reference are already assigned. A field joins a list only
 * through the hand-written arrays at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// There is no static constructor, so each key is parsed once, during type initialization, at or
/// before the first access to a static field. If ContentKey.Parse throws for any path, the runtime
/// reports it as a TypeInitializationException and the class stays unusable for the rest of the
/// process, so one bad path breaks every key here, not just its own.
/// </summary>
public static class BuiltInLocalizationKeys
{
    /// <summary>
    /// Returns the same read-only wrapper on every access. A key declared below reaches this list
    /// only if it is also added to the array behind IxdeZaKeyCollection; declaring the field
    /// alone is not enough.
    /// </summary>
    public static IReadOnlyList<ContentKey> IxdeZaKeys => IxdeZaKeyCollection;
    /// <summary>
    /// Like IxdeZaKeys, this only holds keys written into the IsekaiKeyCollection array; adding
    /// a field does not add it here.
    /// </summary>
    public static IReadOnlyList<ContentKey> IsekaiKeys => IsekaiKeyCollection;

    /// <summary>
    /// Puts the path after a fixed namespace and "ui/" prefix, so World("app.title") parses
    /// "ixdeza:ui/app.title". The path is used exactly as written, so changing a dot or slash
    /// in it gives a different key.
    /// </summary>
    private static ContentKey World(string path) => ContentKey.Parse($"ixdeza:ui/{path}");
    /// <summary>
    /// Works like World but under the isekai namespace, so Isekai("crop/rice.name") parses
    /// "isekai:ui/crop/rice.name". Both helpers add "ui/" themselves, so a path that already starts
    /// with "ui/" would end up with it twice.
    /// </summary>
    private static ContentKey Isekai(string path) => ContentKey.Parse($"isekai:ui/{path}");

    /// <summary>
    /// First of the keys built with World. From here to PanelSpells every key uses World except
    /// HudMana and HudGuildWaypoint, and each of these World keys is listed in IxdeZaKeyCollection.
    /// </summary>
    public static readonly ContentKey AppTitle = World("app.title");
    public static readonly ContentKey AppSubtitle = World("app.subtitle");
    /// <summary>
    /// Menu keys keep their declaration order in the IxdeZa list, after AppTitle and AppSubtitle.
    /// MenuNewProfile resolves to "ixdeza:ui/menu.new_profile", with the underscore kept as written
    /// because World does no rewriting.
    /// </summary>
    public static readonly ContentKey MenuContinue = World("menu.continue");
    public static readonly ContentKey MenuOffline = World("menu.offline");
    public static readonly ContentKey MenuMultiplayer = World("menu.multiplayer");
    public static readonly ContentKey MenuNewProfile = World("menu.new_profile");
    public static readonly ContentKey MenuSettings = World("menu.settings");
    public static readonly ContentKey MenuHelp = World("menu.help");
    public static readonly ContentKey MenuQuit = World("menu.quit");
    public static readonly ContentKey MenuNoProfile = World("menu.no_profile");
    /// <summary>
    /// The three loading keys share the "loading." segment, so LoadingWorld becomes
    /// "ixdeza:ui/loading.world".
    /// </summary>
    public static readonly ContentKey LoadingInitializing = World("loading.initializing");
    public static readonly ContentKey LoadingWorld = World("loading.world");
    public static readonly ContentKey LoadingConnecting = World("loading.connecting");
    /// <summary>
    /// Multiplayer keys are listed as one block in declaration order. MultiplayerServerAddress
    /// parses "ixdeza:ui/multiplayer.server_address", so a text search for this key has to use the
    /// snake_case path rather than the field name.
    /// </summary>
    public static readonly ContentKey MultiplayerTitle = World("multiplayer.title");
    public static readonly ContentKey MultiplayerServerAddress = World("multiplayer.server_address");
    public static readonly ContentKey MultiplayerConnect = World("multiplayer.connect");
    public static readonly ContentKey MultiplayerRetry = World("multiplayer.retry");
    public static readonly ContentKey MultiplayerConnectionFailed = World("multiplayer.connection_failed");
    public static readonly ContentKey MultiplayerDisconnected = World("multiplayer.disconnected");
    /// <summary>
    /// Settings keys are spread over several places, both here and in IxdeZaKeyCollection. Title,
    /// Language, UiScale and MasterVolume are listed early and in order, but the other volume,
    /// audio, controls and interface keys sit at the end of the array, so the list order is not the
    /// declaration order.
    /// </summary>
    public static readonly ContentKey SettingsTitle = World("settings.title");
    public static readonly ContentKey SettingsLanguage = World("settings.language");
    public static readonly ContentKey SettingsUiScale = World("settings.ui_scale");
    public static readonly ContentKey SettingsMasterVolume = World("settings.master_volume");
    /// <summary>
    /// SettingsEffectsVolume through SettingsUiVolume, plus the four settings keys after them, come
    /// at the tail of IxdeZaKeyCollection after ActionInteract. Anything that reads the list by
    /// position sees them last.
    /// </summary>
    public static readonly ContentKey SettingsEffectsVolume = World("settings.effects_volume");
    public static readonly ContentKey SettingsEnvironmentVolume = World("settings.environment_volume");
    public static readonly ContentKey SettingsMusicVolume = World("settings.music_volume");
    public static readonly ContentKey SettingsUiVolume = World("settings.ui_volume");
    public static readonly ContentKey SettingsDefaults = World("settings.defaults");
    public static readonly ContentKey SettingsAudio = World("settings.audio");
    public static readonly ContentKey SettingsControls = World("settings.controls");
    public static readonly ContentKey SettingsInterface = World("settings.interface");
    /// <summary>
    /// The portal travel pair is declared among the settings keys, but its path starts with
    /// "portal.". Both entries are the last two items of IxdeZaKeyCollection.
    /// </summary>
    public static readonly ContentKey PortalTravelSuccess = World("portal.travel_success");
    public static readonly ContentKey PortalTravelFailure = World("portal.travel_failure");
    /// <summary>
    /// SettingsMouseSensitivity, SettingsOnboarding and SettingsApply are declared after the portal
    /// keys, yet they are listed directly after SettingsMasterVolume and before the language
    /// entries.
    /// </summary>
    public static readonly ContentKey SettingsMouseSensitivity = World("settings.mouse_sensitivity");
    /// <summary>
    /// Resolves to "ixdeza:ui/settings.onboarding". The Onboarding keys further down are built with
    /// Isekai and live under "isekai:ui/onboarding.", so they do not share this key's namespace.
    /// </summary>
    public static readonly ContentKey SettingsOnboarding = World("settings.onboarding");
    public static readonly ContentKey SettingsApply = World("settings.apply");
    /// <summary>
    /// The language entries share the "settings.language." path with a locale suffix, so a new
    /// language follows the same pattern and must also go into the IxdeZa list.
    /// </summary>
    public static readonly ContentKey LanguageVietnamese = World("settings.language.vi_vn");
    /// <summary>
    /// Its path "settings.language.en_us" extends SettingsLanguage's "settings.language" by one
    /// segment. The two are separate fields parsed from different strings, and the locale suffix is
    /// written in lower case with an underscore.
    /// </summary>
    public static readonly ContentKey LanguageEnglish = World("settings.language.en_us");
    /// <summary>
    /// Help keys here are built with World and listed in declaration order after LanguageEnglish.
    /// HelpMeditate, declared much later, uses Isekai instead and belongs to the other list.
    /// </summary>
    public static readonly ContentKey HelpTitle = World("help.title");
    public static readonly ContentKey HelpMove = World("help.move");
    public static readonly ContentKey HelpLook = World("help.look");
    public static readonly ContentKey HelpInteract = World("help.interact");
    public static readonly ContentKey HelpInventory = World("help.inventory");
    public static readonly ContentKey HelpQuests = World("help.quests");
    public static readonly ContentKey HelpSpells = World("help.spells");
    public static readonly ContentKey HelpPause = World("help.pause");
    public static readonly ContentKey HelpUiPointer = World("help.ui_pointer");
    /// <summary>
    /// Door and portal target and action keys are declared here but listed later in
    /// IxdeZaKeyCollection, after ProgressionEmpty. Their "action." prefix also appears in Isekai
    /// keys such as ActionWeaken, which resolve under "isekai:ui/action." instead.
    /// </summary>
    public static readonly ContentKey TargetDoor = World("target.door");
    public static readonly ContentKey ActionOpenDoor = World("action.open_door");
    public static readonly ContentKey ActionCloseDoor = World("action.close_door");
    public static readonly ContentKey TargetPortal = World("target.portal");
    public static readonly ContentKey ActionEnterPortal = World("action.enter_portal");
    /// <summary>
    /// These two keys have a three-part path, "hud.ability.ready" and "hud.ability.locked". They
    /// are listed after HelpUiPointer, apart from the other World hud keys, which come near the end
    /// of the array.
    /// </summary>
    public static readonly ContentKey HudAbilityReady = World("hud.ability.ready");
    public static readonly ContentKey HudAbilityLocked = World("hud.ability.locked");
    /// <summary>
    /// The common keys form one block in the list, in declaration order. CommonUnavailable parses
    /// "ixdeza:ui/common.unavailable".
    /// </summary>
    public static readonly ContentKey CommonBack = World("common.back");
    public static readonly ContentKey CommonClose = World("common.close");
    public static readonly ContentKey CommonConfirm = World("common.confirm");
    public static readonly ContentKey CommonCancel = World("common.cancel");
    public static readonly ContentKey CommonYes = World("common.yes");
    public static readonly ContentKey CommonNo = World("common.no");
    public static readonly ContentKey CommonUnavailable = World("common.unavailable");
    /// <summary>
    /// Submission keys are listed together after CommonUnavailable. SubmissionNotReady keeps the
    /// underscore in "submission.not_ready".
    /// </summary>
    public static readonly ContentKey SubmissionAccepted = World("submission.accepted");
    public static readonly ContentKey SubmissionRejected = World("submission.rejected");
    public static readonly ContentKey SubmissionNotReady = World("submission.not_ready");
    public static readonly ContentKey SubmissionUnsupported = World("submission.unsupported");
    /// <summary>
    /// PauseSaveAndQuit maps to "pause.save_and_quit", while SaveAndQuitPending further down uses
    /// the shorter "save.quit_pending". Similar field names do not imply similar paths.
    /// </summary>
    public static readonly ContentKey PauseTitle = World("pause.title");
    public static readonly ContentKey PauseResume = World("pause.resume");
    public static readonly ContentKey PauseSaveAndQuit = World("pause.save_and_quit");
    public static readonly ContentKey PauseResetProfile = World("pause.reset_profile");
    public static readonly ContentKey PauseMainMenu = World("pause.main_menu");
    /// <summary>
    /// The two error keys are listed after the pause block. ErrorGeneric becomes
    /// "ixdeza:ui/error.generic".
    /// </summary>
    public static readonly ContentKey ErrorTitle = World("error.title");
    public static readonly ContentKey ErrorGeneric = World("error.generic");
    /// <summary>
    /// The field names put New before Profile, but the paths run the other way:
    /// "profile.new.title", "profile.new.name" and "profile.new.create". Renaming a field changes
    /// nothing that Parse sees.
    /// </summary>
    public static readonly ContentKey NewProfileTitle = World("profile.new.title");
    public static readonly ContentKey NewProfileName = World("profile.new.name");
    public static readonly ContentKey NewProfileCreate = World("profile.new.create");
    /// <summary>
    /// Save keys follow the profile keys in the list. SaveBlockedPendingDrops parses
    /// "ixdeza:ui/save.blocked_pending_drops".
    /// </summary>
    public static readonly ContentKey SaveCompleted = World("save.completed");
    public static readonly ContentKey SaveAndQuitPending = World("save.quit_pending");
    public static readonly ContentKey SaveBlockedPendingDrops = World("save.blocked_pending_drops");
    /// <summary>
    /// Formula action keys live under "formula.action.". The category, port type, diagnostic and
    /// budget keys below use sibling segments under the same "formula." path.
    /// </summary>
    public static readonly ContentKey FormulaActionSave = World("formula.action.save");
    public static readonly ContentKey FormulaActionDelete = World("formula.action.delete");
    public static readonly ContentKey FormulaActionEquip = World("formula.action.equip");
    /// <summary>
    /// Category keys add a ".name" suffix after the category word, so FormulaCategorySelector is
    /// "ixdeza:ui/formula.category.selector.name". The action keys above end at the action word
    /// instead.
    /// </summary>
    public static readonly ContentKey FormulaCategorySelector = World("formula.category.selector.name");
    public static readonly ContentKey FormulaCategoryConstant = World("formula.category.constant.name");
    public static readonly ContentKey FormulaCategoryOperator = World("formula.category.operator.name");
    public static readonly ContentKey FormulaCategoryCondition = World("formula.category.condition.name");
    public static readonly ContentKey FormulaCategoryConnector = World("formula.category.connector.name");
    public static readonly ContentKey FormulaCategoryAction = World("formula.category.action.name");
    public static readonly ContentKey FormulaCategoryEffect = World("formula.category.effect.name");
    /// <summary>
    /// Port type keys follow the same ".name" pattern as the categories. The path segment spells
    /// out the type, for example "scalar_fixed" for FormulaPortTypeScalarFixed.
    /// </summary>
    public static readonly ContentKey FormulaPortTypeBoolean = World("formula.port_type.boolean.name");
    public static readonly ContentKey FormulaPortTypeScalarFixed = World("formula.port_type.scalar_fixed.name");
    public static readonly ContentKey FormulaPortTypeVectorFixed = World("formula.port_type.vector_fixed.name");
    public static readonly ContentKey FormulaPortTypeEntity = World("formula.port_type.entity.name");
    public static readonly ContentKey FormulaPortTypeEntitySet = World("formula.port_type.entity_set.name");
    public static readonly ContentKey FormulaPortTypeVoxel = World("formula.port_type.voxel.name");
    public static readonly ContentKey FormulaPortTypeItem = World("formula.port_type.item.name");
    public static readonly ContentKey FormulaPortTypeResource = World("formula.port_type.resource.name");
    /// <summary>
    /// Diagnostic field names are shorter than their paths: FormulaDiagComplexity is
    /// "formula.diagnostic.complexity_exceeded" and FormulaDiagUnknown is
    /// "formula.diagnostic.unknown_piece". Looking a key up by its text means using the path, not
    /// the field name.
    /// </summary>
    public static readonly ContentKey FormulaDiagComplexity = World("formula.diagnostic.complexity_exceeded");
    public static readonly ContentKey FormulaDiagFootprint = World("formula.diagnostic.footprint_exceeded");
    public static readonly ContentKey FormulaDiagUnknown = World("formula.diagnostic.unknown_piece");
    public static readonly ContentKey FormulaDiagLocked = World("formula.diagnostic.locked_piece");
    public static readonly ContentKey FormulaDiagInvalidLiteral = World("formula.diagnostic.invalid_literal");
    public static readonly ContentKey FormulaDiagUnsafeTarget = World("formula.diagnostic.unsafe_target");
    public static readonly ContentKey FormulaDiagPortMismatch = World("formula.diagnostic.port_type_mismatch");
    public static readonly ContentKey FormulaDiagMissingInput = World("formula.diagnostic.missing_input");
    public static readonly ContentKey FormulaDiagBrokenConnector = World("formula.diagnostic.broken_connector");
    public static readonly ContentKey FormulaDiagDataCycle = World("formula.diagnostic.data_cycle");
    public static readonly ContentKey FormulaDiagActionCycle = World("formula.diagnostic.action_cycle");
    public static readonly ContentKey FormulaDiagUnreachableAction = World("formula.diagnostic.unreachable_action");
    /// <summary>
    /// Budget keys add "maximum_" to the path, so FormulaBudgetReach resolves to
    /// "ixdeza:ui/formula.budget.maximum_reach".
    /// </summary>
    public static readonly ContentKey FormulaBudgetComplexity = World("formula.budget.maximum_complexity");
    public static readonly ContentKey FormulaBudgetPotency = World("formula.budget.maximum_potency");
    public static readonly ContentKey FormulaBudgetReach = World("formula.budget.maximum_reach");
    /// <summary>
    /// FormulaPrereqUnmet sits directly under "formula." as "formula.prerequisite_unmet", not under
    /// a diagnostic or budget segment. It closes the formula block in the list, just before the
    /// progression keys.
    /// </summary>
    public static readonly ContentKey FormulaPrereqUnmet = World("formula.prerequisite_unmet");
    /// <summary>
    /// Progression keys are listed as one block in declaration order. ProgressionPanelTitle has a
    /// two-part tail, "progression.panel.title", while the others use a single segment after
    /// "progression.".
    /// </summary>
    public static readonly ContentKey ProgressionPanelTitle = World("progression.panel.title");
    public static readonly ContentKey ProgressionRevision = World("progression.revision");
    public static readonly ContentKey ProgressionUnspentPoints = World("progression.unspent_points");
    /// <summary>
    /// These three guild keys differ only in the final word: "guild_availability",
    /// "guild_available" and "guild_unavailable". Each is a separate parse and a separate list
    /// entry.
    /// </summary>
    public static readonly ContentKey ProgressionGuildAvailability = World("progression.guild_availability");
    public static readonly ContentKey ProgressionGuildAvailable = World("progression.guild_available");
    public static readonly ContentKey ProgressionGuildUnavailable = World("progression.guild_unavailable");
    public static readonly ContentKey ProgressionAttributes = World("progression.attributes");
    public static readonly ContentKey ProgressionMasteries = World("progression.masteries");
    public static readonly ContentKey ProgressionKnowledge = World("progression.knowledge");
    public static readonly ContentKey ProgressionTitles = World("progression.titles");
    public static readonly ContentKey ProgressionUnmetPrerequisites = World("progression.unmet_prerequisites");
    public static readonly ContentKey ProgressionAllocate = World("progression.allocate");
    public static readonly ContentKey ProgressionRetrain = World("progression.retrain");
    public static readonly ContentKey ProgressionGuildOnlyExplanation = World("progression.guild_only_explanation");
    public static readonly ContentKey ProgressionRank = World("progression.rank");
    public static readonly ContentKey ProgressionExperience = World("progression.experience");
    public static readonly ContentKey ProgressionLevel = World("progression.level");
    public static readonly ContentKey ProgressionNextThreshold = World("progression.next_threshold");
    public static readonly ContentKey ProgressionMaximumLevel = World("progression.maximum_level");
    public static readonly ContentKey ProgressionSource = World("progression.source");
    /// <summary>
    /// ProgressionRequiredKey and ProgressionRequired differ only by the "_key" suffix in their
    /// paths, "progression.required_key" and "progression.required".
    /// </summary>
    public static readonly ContentKey ProgressionRequiredKey = World("progression.required_key");
    public static readonly ContentKey ProgressionRequired = World("progression.required");
    public static readonly ContentKey ProgressionCurrent = World("progression.current");
    public static readonly ContentKey ProgressionKnowledgeKind = World("progression.knowledge_kind");
    public static readonly ContentKey ProgressionTitleKind = World("progression.title_kind");
    public static readonly ContentKey ProgressionMasteryKind = World("progression.mastery_kind");
    public static readonly ContentKey ProgressionEmpty = World("progression.empty");
    /// <summary>
    /// HudHealth is built with World, but HudMana just after it uses Isekai, so the hud keys are
    /// split across both namespaces and both lists.
    /// </summary>
    public static readonly ContentKey HudHealth = World("hud.health");
    /// <summary>
    /// Sits among the hud keys but uses Isekai, so its full key is "isekai:ui/hud.mana" and it
    /// belongs in the Isekai list, not the IxdeZa one.
    /// </summary>
    public static readonly ContentKey HudMana = Isekai("hud.mana");
    /// <summary>
    /// HudObjective goes back to World. It is listed with HudHealth, HudTarget and the other World
    /// hud keys after ActionEnterPortal in IxdeZaKeyCollection.
    /// </summary>
    public static readonly ContentKey HudObjective = World("hud.objective");
    /// <summary>
    /// Built with Isekai between two World keys, it resolves to "isekai:ui/hud.guild_waypoint". It
    /// is listed second in IsekaiKeyCollection, after HudMana.
    /// </summary>
    public static readonly ContentKey HudGuildWaypoint = Isekai("hud.guild_waypoint");
    public static readonly ContentKey HudTarget = World("hud.target");
    public static readonly ContentKey HudNoTarget = World("hud.no_target");
    public static readonly ContentKey HudActions = World("hud.actions");
    public static readonly ContentKey HudItems = World("hud.items");
    /// <summary>
    /// The panel keys end the run of World keys. In IxdeZaKeyCollection, PanelSpells is followed by
    /// ActionInteract, which is declared far below.
    /// </summary>
    public static readonly ContentKey PanelInventory = World("panel.inventory");
    public static readonly ContentKey PanelCrafting = World("panel.crafting");
    public static readonly ContentKey PanelQuests = World("panel.quests");
    public static readonly ContentKey PanelSpells = World("panel.spells");
    /// <summary>
    /// From here on most keys use Isekai. The exception is ActionInteract below, which stays in the
    /// ixdeza namespace.
    /// </summary>
    public static readonly ContentKey GuildFirstCommissionTitle = Isekai("quest.guild_first_commission.title");
    /// <summary>
    /// Quest keys nest the quest name as a path segment, so GuildFirstCommissionSummary is
    /// "isekai:ui/quest.guild_first_commission.summary". Its siblings differ only in the last
    /// segment.
    /// </summary>
    public static readonly ContentKey GuildFirstCommissionSummary = Isekai("quest.guild_first_commission.summary");

    public static readonly ContentKey GuildFirstCommissionGather = Isekai("quest.guild_first_commission.gather");

    public static readonly ContentKey GuildFirstCommissionCraft = Isekai("quest.guild_first_commission.craft");

    /// <summary>
    /// Resolve, TurnIn and Complete continue the same prefix. The turn-in variants declared later
    /// also extend it, ending in "turn_in_locked" and "turn_in_too_far".
    /// </summary>
    public static readonly ContentKey GuildFirstCommissionResolve = Isekai("quest.guild_first_commission.resolve");

    public static readonly ContentKey GuildFirstCommissionTurnIn = Isekai("quest.guild_first_commission.turn_in");

    public static readonly ContentKey GuildFirstCommissionComplete = Isekai("quest.guild_first_commission.complete");

    /// <summary>
    /// Outcome keys add one more level, "outcome.defeat" and "outcome.pacify", under the quest
    /// prefix, yet their field names start with QuestOutcome rather than GuildFirstCommission.
    /// </summary>
    public static readonly ContentKey QuestOutcomeDefeat = Isekai("quest.guild_first_commission.outcome.defeat");

    public static readonly ContentKey QuestOutcomePacify = Isekai("quest.guild_first_commission.outcome.pacify");

    /// <summary>
    /// Craft keys use "craft.guild_ward." plus a last segment. ItemGuildWard,
    /// "item.guild_ward.name", is a different path that contains the same ward word.
    /// </summary>
    public static readonly ContentKey CraftGuildWardName = Isekai("craft.guild_ward.name");
    public static readonly ContentKey CraftGuildWardDescription =
        Isekai("craft.guild_ward.description");

    public static readonly ContentKey CraftGuildWardRequirements =
        Isekai("craft.guild_ward.requirements");
    public static readonly ContentKey CraftGuildWardAction = Isekai("craft.guild_ward.action");
    public static readonly ContentKey CraftGuildWardSuccess = Isekai("craft.guild_ward.success");
    public static readonly ContentKey CraftGuildWardMissing = Isekai("craft.guild_ward.missing");
    /// <summary>
    /// Item keys here use dots throughout, as in "item.mossy_earth.name", whereas later items such
    /// as ItemRiceSeed use a slash, "item/rice_seed.name". Both forms reach Parse unchanged.
    /// </summary>
    public static readonly ContentKey ItemMossyEarth = Isekai("item.mossy_earth.name");
    public static readonly ContentKey ItemBambooCulm = Isekai("item.bamboo_culm.name");
    public static readonly ContentKey ItemBambooPlank = Isekai("item.bamboo_plank.name");
    public static readonly ContentKey ItemShrineStone = Isekai("item.shrine_stone.name");
    public static readonly ContentKey ItemShrineTimber = Isekai("item.shrine_timber.name");
    public static readonly ContentKey ItemVermilionLacquer = Isekai("item.vermilion_lacquer.name");
    public static readonly ContentKey ItemRoofTile = Isekai("item.roof_tile.name");
    public static readonly ContentKey ItemPaperWall = Isekai("item.paper_wall.name");
    /// <summary>
    /// ItemSpiritStone is "isekai:ui/item.spirit_stone.name". The spirit herb and spirit ore items
    /// below have a slash after "item", so they differ from this key in separator as well as name.
    /// </summary>
    public static readonly ContentKey ItemSpiritStone = Isekai("item.spirit_stone.name");
    public static readonly ContentKey ItemBambooLeaf = Isekai("item.bamboo_leaf.name");
    public static readonly ContentKey ItemMapleLeaf = Isekai("item.maple_leaf.name");
    public static readonly ContentKey ItemGuildWard = Isekai("item.guild_ward.name");
    /// <summary>
    /// Creature keys in this block use the dot form, "creature.forest_sprite.name". The meadow
    /// slime, goblin scout, lost cat and shadow chimera keys later use "creature/".
    /// </summary>
    public static readonly ContentKey CreatureForestSprite = Isekai("creature.forest_sprite.name");
    public static readonly ContentKey CreatureRoadMimic = Isekai("creature.road_mimic.name");
    /// <summary>
    /// These action keys resolve under "isekai:ui/action.", so ActionWeaken is
    /// "isekai:ui/action.weaken". World-built keys such as ActionOpenDoor share the "action." text
    /// but belong to the ixdeza namespace.
    /// </summary>
    public static readonly ContentKey ActionWeaken = Isekai("action.weaken");
    public static readonly ContentKey ActionDefeat = Isekai("action.defeat");
    public static readonly ContentKey ActionBond = Isekai("action.bond");
    /// <summary>
    /// Its path "action.meditate" is also the prefix of ActionMeditateLockedCommission and
    /// ActionMeditateManaFull, which each add one segment.
    /// </summary>
    public static readonly ContentKey ActionMeditate = Isekai("action.meditate");
    /// <summary>
    /// Uses World while the actions around it use Isekai. It resolves to
    /// "ixdeza:ui/action.interact" and is listed in the IxdeZa collection.
    /// </summary>
    public static readonly ContentKey ActionInteract = World("action.interact");
    /// <summary>
    /// Ability keys come in Name and Description pairs with matching segments, such as
    /// "ability.ember_bolt.name" and "ability.ember_bolt.description". Each pair is listed together
    /// in IsekaiKeyCollection.
    /// </summary>
    public static readonly ContentKey AbilityArcaneWardName = Isekai("ability.arcane_ward.name");
    public static readonly ContentKey AbilityArcaneWardDescription =
        Isekai("ability.arcane_ward.description");
    public static readonly ContentKey AbilityEmberBoltName = Isekai("ability.ember_bolt.name");
    public static readonly ContentKey AbilityEmberBoltDescription =
        Isekai("ability.ember_bolt.description");
    public static readonly ContentKey AbilityFrostBindName = Isekai("ability.frost_bind.name");
    public static readonly ContentKey AbilityFrostBindDescription =
        Isekai("ability.frost_bind.description");
    public static readonly ContentKey AbilityStoneSkinName = Isekai("ability.stone_skin.name");
    public static readonly ContentKey AbilityStoneSkinDescription =
        Isekai("ability.stone_skin.description");
    public static readonly ContentKey AbilityHealingLightName =
        Isekai("ability.healing_light.name");
    public static readonly ContentKey AbilityHealingLightDescription =
        Isekai("ability.healing_light.description");
    public static readonly ContentKey AbilityWindStepName = Isekai("ability.wind_step.name");
    public static readonly ContentKey AbilityWindStepDescription =
        Isekai("ability.wind_step.description");
    /// <summary>
    /// AbilityMeditationDescription uses the segment "meditation", while the action and help keys
    /// nearby use "meditate". The two spellings are different paths.
    /// </summary>
    public static readonly ContentKey AbilityMeditationDescription =
        Isekai("ability.meditation.description");
    /// <summary>
    /// HelpMeditate is built with Isekai, so it is "isekai:ui/help.meditate" and sits in
    /// IsekaiKeyCollection, not with HelpMove and the World help keys.
    /// </summary>
    public static readonly ContentKey HelpMeditate = Isekai("help.meditate");
    /// <summary>
    /// Status keys reuse the ability words, as in "status.frost_bind.name" next to
    /// "ability.frost_bind.name", but the different first segment makes them separate paths.
    /// </summary>
    public static readonly ContentKey StatusArcaneWard = Isekai("status.arcane_ward.name");
    public static readonly ContentKey StatusFrostBind = Isekai("status.frost_bind.name");
    public static readonly ContentKey StatusStoneSkin = Isekai("status.stone_skin.name");

    /// <summary>
    /// Onboarding keys are single-segment under "onboarding." in the isekai namespace. They are
    /// listed in IsekaiKeyCollection in declaration order, from OnboardingMove to
    /// OnboardingComplete.
    /// </summary>
    public static readonly ContentKey OnboardingMove = Isekai("onboarding.move");

    public static readonly ContentKey OnboardingGather = Isekai("onboarding.gather");

    public static readonly ContentKey OnboardingInventory = Isekai("onboarding.inventory");

    public static readonly ContentKey OnboardingCraft = Isekai("onboarding.craft");

    public static readonly ContentKey OnboardingQuest = Isekai("onboarding.quest");

    public static readonly ContentKey OnboardingMonster = Isekai("onboarding.monster");

    public static readonly ContentKey OnboardingAbility = Isekai("onboarding.ability");

    public static readonly ContentKey OnboardingTurnIn = Isekai("onboarding.turn_in");

    public static readonly ContentKey OnboardingComplete = Isekai("onboarding.complete");

    /// <summary>
    /// The keys from here to GuildTurnInTooFar are listed directly after OnboardingComplete, in the
    /// same order as they are declared.
    /// </summary>
    public static readonly ContentKey GuildFirstCommissionSupplyHint =
        Isekai("quest.guild_first_commission.supply_hint");
    public static readonly ContentKey GuildFirstCommissionTurnInLocked =
        Isekai("quest.guild_first_commission.turn_in_locked");
    /// <summary>
    /// CraftGuildWardLocked extends the "craft.guild_ward." prefix used by the craft keys above,
    /// but it is declared and listed apart from them.
    /// </summary>
    public static readonly ContentKey CraftGuildWardLocked = Isekai("craft.guild_ward.locked");
    /// <summary>
    /// Ability state keys use "ability.state." rather than an ability word, so
    /// "ability.state.unlocked" differs in text from the per-ability name and description paths.
    /// </summary>
    public static readonly ContentKey AbilityStateUnlocked = Isekai("ability.state.unlocked");
    public static readonly ContentKey AbilityStateLockedCommission =
        Isekai("ability.state.locked_commission");
    public static readonly ContentKey ActionMeditateLockedCommission =
        Isekai("action.meditate.locked_commission");
    public static readonly ContentKey ActionMeditateManaFull =
        Isekai("action.meditate.mana_full");
    /// <summary>
    /// These two hud keys are built with Isekai, like HudGuildWaypoint, giving
    /// "isekai:ui/hud.guild_turn_in_waypoint" and "isekai:ui/hud.guild_turn_in_prompt".
    /// </summary>
    public static readonly ContentKey HudGuildTurnInWaypoint =
        Isekai("hud.guild_turn_in_waypoint");
    public static readonly ContentKey HudGuildTurnInPrompt =
        Isekai("hud.guild_turn_in_prompt");
    /// <summary>
    /// The field name drops the commission name, but the path keeps it:
    /// "quest.guild_first_commission.turn_in_too_far".
    /// </summary>
    public static readonly ContentKey GuildTurnInTooFar =
        Isekai("quest.guild_first_commission.turn_in_too_far");

    /// <summary>
    /// Mastery keys follow "mastery.&lt;word&gt;.name". MasteryArcane is the one whose path word,
    /// "arcane_formula", differs from its field name.
    /// </summary>
    public static readonly ContentKey MasterySword = Isekai("mastery.sword.name");
    public static readonly ContentKey MasteryBow = Isekai("mastery.bow.name");
    public static readonly ContentKey MasteryArcane = Isekai("mastery.arcane_formula.name");
    public static readonly ContentKey MasteryGathering = Isekai("mastery.gathering.name");
    public static readonly ContentKey MasteryFarming = Isekai("mastery.farming.name");
    public static readonly ContentKey MasteryCrafting = Isekai("mastery.crafting.name");
    public static readonly ContentKey MasteryExploration = Isekai("mastery.exploration.name");
    /// <summary>
    /// KnowledgeGuildLesson's path word is "guild_formula_lesson", longer than the field name.
    /// KnowledgeGuidedShot further down uses the same "knowledge." dot form.
    /// </summary>
    public static readonly ContentKey KnowledgeGuildLesson =
        Isekai("knowledge.guild_formula_lesson.name");
    /// <summary>
    /// TitleMoonfallHelper resolves to "isekai:ui/title.moonfall_helper.name" and is listed
    /// directly after KnowledgeGuildLesson.
    /// </summary>
    public static readonly ContentKey TitleMoonfallHelper =
        Isekai("title.moonfall_helper.name");
    /// <summary>
    /// Attribute keys use "attribute.&lt;word&gt;.name" and are listed in declaration order, before
    /// the formula piece keys.
    /// </summary>
    public static readonly ContentKey AttributeVitality = Isekai("attribute.vitality.name");
    public static readonly ContentKey AttributeTechnique = Isekai("attribute.technique.name");
    public static readonly ContentKey AttributeFocus = Isekai("attribute.focus.name");
    /// <summary>
    /// Formula piece keys start with "formula_piece." with an underscore, unlike the World keys
    /// under "formula.", so PieceSelectCaster is "isekai:ui/formula_piece.select_caster.name".
    /// </summary>
    public static readonly ContentKey PieceSelectCaster = Isekai("formula_piece.select_caster.name");
    public static readonly ContentKey PieceSelectAimedEntity =
        Isekai("formula_piece.select_aimed_entity.name");
    public static readonly ContentKey PieceSelectAimedVoxel =
        Isekai("formula_piece.select_aimed_voxel.name");
    public static readonly ContentKey PieceConstantScalar =
        Isekai("formula_piece.constant_scalar.name");
    public static readonly ContentKey PieceEntityPosition =
        Isekai("formula_piece.entity_position.name");
    public static readonly ContentKey PieceVectorSubtract =
        Isekai("formula_piece.vector_subtract.name");
    public static readonly ContentKey PieceVectorNormalize =
        Isekai("formula_piece.vector_normalize.name");
    public static readonly ContentKey PieceScalarMultiply =
        Isekai("formula_piece.scalar_multiply.name");
    public static readonly ContentKey PieceIsHostile = Isekai("formula_piece.is_hostile.name");
    public static readonly ContentKey PieceIsAlive = Isekai("formula_piece.is_alive.name");
    public static readonly ContentKey PieceHasLineOfSight =
        Isekai("formula_piece.has_line_of_sight.name");
    public static readonly ContentKey PieceSpawnProjectile =
        Isekai("formula_piece.spawn_projectile.name");
    public static readonly ContentKey PieceQueryArea = Isekai("formula_piece.query_area.name");
    public static readonly ContentKey PieceApplyDamage = Isekai("formula_piece.apply_damage.name");
    public static readonly ContentKey PieceApplyHeal = Isekai("formula_piece.apply_heal.name");
    /// <summary>
    /// PieceApplyStatus uses a general word, while the three keys after it name specific statuses
    /// that also have Status and Ability keys above, such as "formula_piece.apply_frost_bind.name".
    /// </summary>
    public static readonly ContentKey PieceApplyStatus =
        Isekai("formula_piece.apply_status.name");
    public static readonly ContentKey PieceApplyFrostBind =
        Isekai("formula_piece.apply_frost_bind.name");
    public static readonly ContentKey PieceApplyArcaneWard =
        Isekai("formula_piece.apply_arcane_ward.name");
    public static readonly ContentKey PieceApplyStoneSkin =
        Isekai("formula_piece.apply_stone_skin.name");
    public static readonly ContentKey PieceApplyKnockback =
        Isekai("formula_piece.apply_knockback.name");
    public static readonly ContentKey PieceDomainAction = Isekai("formula_piece.domain_action.name");
    /// <summary>
    /// Template keys use "template.&lt;word&gt;.name". Several words match ability keys, as in
    /// "template.ember_bolt.name" beside "ability.ember_bolt.name", but the first segment keeps
    /// them apart.
    /// </summary>
    public static readonly ContentKey TemplateArcaneWard = Isekai("template.arcane_ward.name");
    public static readonly ContentKey TemplateEmberBolt = Isekai("template.ember_bolt.name");
    public static readonly ContentKey TemplateFrostBind = Isekai("template.frost_bind.name");
    public static readonly ContentKey TemplateStoneSkin = Isekai("template.stone_skin.name");
    public static readonly ContentKey TemplateHealingLight = Isekai("template.healing_light.name");
    public static readonly ContentKey TemplateWindStep = Isekai("template.wind_step.name");
    public static readonly ContentKey TemplateSwordStrike = Isekai("template.sword_strike.name");
    public static readonly ContentKey TemplateGentleRain = Isekai("template.gentle_rain.name");
    /// <summary>
    /// From here many paths put a slash after the first word, so CropRice resolves to
    /// "isekai:ui/crop/rice.name". The slash is passed through to Parse as written.
    /// </summary>
    public static readonly ContentKey CropRice = Isekai("crop/rice.name");
    public static readonly ContentKey ItemRiceSeed = Isekai("item/rice_seed.name");
    public static readonly ContentKey ItemPolishedRice = Isekai("item/polished_rice.name");
    public static readonly ContentKey GatheringNodeSpiritHerb = Isekai("gathering_node/spirit_herb.name");
    public static readonly ContentKey ItemSpiritHerb = Isekai("item/spirit_herb.name");
    public static readonly ContentKey GatheringNodeSpiritOre = Isekai("gathering_node/spirit_ore.name");
    public static readonly ContentKey ItemSpiritOre = Isekai("item/spirit_ore.name");
    /// <summary>
    /// RecipeHealingSalve and ItemHealingSalve share the word "healing_salve" under different first
    /// segments, "recipe/" and "item/".
    /// </summary>
    public static readonly ContentKey RecipeHealingSalve = Isekai("recipe/healing_salve.name");
    public static readonly ContentKey ItemHealingSalve = Isekai("item/healing_salve.name");
    public static readonly ContentKey ItemCopperCoin = Isekai("item/copper_coin.name");
    /// <summary>
    /// Market paths are not uniform: this one ends in "moonfall_trading_post.name", while
    /// MarketPineRidge and MarketRiverbend end in "_market.name".
    /// </summary>
    public static readonly ContentKey MarketMoonfallTradingPost = Isekai("market/moonfall_trading_post.name");
    /// <summary>
    /// These creature keys use the slash form, "creature/meadow_slime.name", unlike
    /// CreatureForestSprite and CreatureRoadMimic above.
    /// </summary>
    public static readonly ContentKey CreatureMeadowSlime = Isekai("creature/meadow_slime.name");
    public static readonly ContentKey CreatureGoblinScout = Isekai("creature/goblin_scout.name");
    public static readonly ContentKey CreatureLostCat = Isekai("creature/lost_cat.name");
    /// <summary>
    /// The wooden bow and iron arrow items use the slash form. They are listed just before the
    /// knowledge and template keys that follow them here.
    /// </summary>
    public static readonly ContentKey ItemWoodenBow = Isekai("item/wooden_bow.name");
    public static readonly ContentKey ItemIronArrow = Isekai("item/iron_arrow.name");
    /// <summary>
    /// KnowledgeGuidedShot keeps the dot form, "knowledge.guided_shot.name", between slash-form
    /// neighbours. TemplateGuidedShot shares the "guided_shot" word.
    /// </summary>
    public static readonly ContentKey KnowledgeGuidedShot = Isekai("knowledge.guided_shot.name");
    public static readonly ContentKey TemplateHuntersShot = Isekai("template.hunters_shot.name");
    public static readonly ContentKey TemplateGuidedShot = Isekai("template.guided_shot.name");
    public static readonly ContentKey TemplateScoutFlare = Isekai("template.scout_flare.name");
    /// <summary>
    /// Settlement keys use "settlement/&lt;name&gt;.name", so SettlementMoonfall becomes
    /// "isekai:ui/settlement/moonfall.name".
    /// </summary>
    public static readonly ContentKey SettlementMoonfall = Isekai("settlement/moonfall.name");
    public static readonly ContentKey SettlementPineRidge = Isekai("settlement/pine_ridge.name");
    public static readonly ContentKey SettlementRiverbend = Isekai("settlement/riverbend.name");
    public static readonly ContentKey MarketPineRidge = Isekai("market/pine_ridge_market.name");
    public static readonly ContentKey MarketRiverbend = Isekai("market/riverbend_market.name");
    /// <summary>
    /// The dungeon, module, boss, collapse profile and commission keys here have no ".name" suffix:
    /// DungeonWhisperingRuins parses "isekai:ui/dungeon.whispering_ruins".
    /// </summary>
    public static readonly ContentKey DungeonWhisperingRuins = Isekai("dungeon.whispering_ruins");
    /// <summary>
    /// Module keys use "dungeon_module." with an underscore, a different first segment from
    /// "dungeon.". They are listed in declaration order from Entrance to Extraction.
    /// </summary>
    public static readonly ContentKey DungeonModuleEntrance = Isekai("dungeon_module.entrance");
    public static readonly ContentKey DungeonModuleCorridor = Isekai("dungeon_module.corridor");
    public static readonly ContentKey DungeonModuleFloodedHall =
        Isekai("dungeon_module.flooded_hall");
    public static readonly ContentKey DungeonModulePuzzleGate =
        Isekai("dungeon_module.puzzle_gate");
    public static readonly ContentKey DungeonModuleBossArena =
        Isekai("dungeon_module.boss_arena");
    public static readonly ContentKey DungeonModuleExtraction =
        Isekai("dungeon_module.extraction");
    public static readonly ContentKey BossAncientRuinGolem = Isekai("boss.ancient_ruin_golem");
    /// <summary>
    /// The collapse profile keys resolve to "isekai:ui/collapse_profile.standard" and
    /// "isekai:ui/collapse_profile.accelerated".
    /// </summary>
    public static readonly ContentKey CollapseProfileStandard =
        Isekai("collapse_profile.standard");
    public static readonly ContentKey CollapseProfileAccelerated =
        Isekai("collapse_profile.accelerated");
    /// <summary>
    /// CommissionDungeonExpedition is declared here, but its description key comes after
    /// BoardMoonfallCommissions, and the two are separated the same way in the list.
    /// </summary>
    public static readonly ContentKey CommissionDungeonExpedition =
        Isekai("commission.dungeon_expedition");
    /// <summary>
    /// Moonberry keys mirror the rice keys: a "crop/" key, an "item/..._seed.name" key and an
    /// "item/" key for the crop itself.
    /// </summary>
    public static readonly ContentKey CropMoonberry = Isekai("crop/moonberry.name");
    public static readonly ContentKey ItemMoonberrySeed = Isekai("item/moonberry_seed.name");
    public static readonly ContentKey ItemMoonberry = Isekai("item/moonberry.name");
    /// <summary>
    /// GatheringNodeBambooCulm uses "gathering_node/bamboo_culm.name", while ItemBambooCulm above
    /// is "item.bamboo_culm.name", so the same word appears with both separators.
    /// </summary>
    public static readonly ContentKey GatheringNodeBambooCulm =
        Isekai("gathering_node/bamboo_culm.name");
    /// <summary>
    /// "creature/shadow_chimera.name" and BossShadowChimera's "boss.shadow_chimera" share a word
    /// but differ in first segment, separator and suffix.
    /// </summary>
    public static readonly ContentKey CreatureShadowChimera =
        Isekai("creature/shadow_chimera.name");
    /// <summary>
    /// The field name is shorter than the path "dungeon.shadow_crag_depths".
    /// LandmarkShadowCragEntrance uses "landmark.shadow_crag_entrance".
    /// </summary>
    public static readonly ContentKey DungeonShadowCrag =
        Isekai("dungeon.shadow_crag_depths");
    public static readonly ContentKey BossShadowChimera = Isekai("boss.shadow_chimera");
    public static readonly ContentKey LandmarkShadowCragEntrance =
        Isekai("landmark.shadow_crag_entrance");
    /// <summary>
    /// The Moonfall board's heading and objectives take the key the board reads for a content key,
    /// "ns:ui/" with the path's slashes kept and ".name" after it.
    /// </summary>
    public static readonly ContentKey BoardMoonfallCommissions = Isekai("board/moonfall_commissions.name");
    /// <summary>
    /// Description keys extend their commission's path with ".description", as in
    /// "commission.dungeon_expedition.description".
    /// </summary>
    public static readonly ContentKey CommissionDungeonExpeditionDescription =
        Isekai("commission.dungeon_expedition.description");
    /// <summary>
    /// Each Moonfall commission is a pair: the bare "commission.&lt;name&gt;" key and the same path
    /// plus ".description". The two are listed next to each other in IsekaiKeyCollection.
    /// </summary>
    public static readonly ContentKey CommissionMoonfallSlimeCull = Isekai("commission.moonfall_slime_cull");
    public static readonly ContentKey CommissionMoonfallSlimeCullDescription =
        Isekai("commission.moonfall_slime_cull.description");
    public static readonly ContentKey CommissionMoonfallGoblinWatch = Isekai("commission.moonfall_goblin_watch");
    public static readonly ContentKey CommissionMoonfallGoblinWatchDescription =
        Isekai("commission.moonfall_goblin_watch.description");
    public static readonly ContentKey CommissionMoonfallHerbGathering = Isekai("commission.moonfall_herb_gathering");
    public static readonly ContentKey CommissionMoonfallHerbGatheringDescription =
        Isekai("commission.moonfall_herb_gathering.description");
    public static readonly ContentKey CommissionMoonfallRiceHarvest = Isekai("commission.moonfall_rice_harvest");
    public static readonly ContentKey CommissionMoonfallRiceHarvestDescription =
        Isekai("commission.moonfall_rice_harvest.description");
    public static readonly ContentKey CommissionMoonfallSalveSupply = Isekai("commission.moonfall_salve_supply");
    public static readonly ContentKey CommissionMoonfallSalveSupplyDescription =
        Isekai("commission.moonfall_salve_supply.description");
    public static readonly ContentKey CommissionMoonfallLostCat = Isekai("commission.moonfall_lost_cat");
    public static readonly ContentKey CommissionMoonfallLostCatDescription =
        Isekai("commission.moonfall_lost_cat.description");
    /// <summary>
    /// Objective keys have three slash-separated parts, so ObjectiveMoonfallDefeatSlimes parses
    /// "isekai:ui/objective/moonfall_slime_cull/defeat_slimes.name". Its middle part is the same
    /// word as in CommissionMoonfallSlimeCull's "commission.moonfall_slime_cull".
    /// </summary>
    public static readonly ContentKey ObjectiveMoonfallDefeatSlimes =
        Isekai("objective/moonfall_slime_cull/defeat_slimes.name");
    public static readonly ContentKey ObjectiveMoonfallDefeatScouts =
        Isekai("objective/moonfall_goblin_watch/defeat_scouts.name");
    public static readonly ContentKey ObjectiveMoonfallGatherHerbs =
        Isekai("objective/moonfall_herb_gathering/gather_herbs.name");
    public static readonly ContentKey ObjectiveMoonfallHarvestRice =
        Isekai("objective/moonfall_rice_harvest/harvest_rice.name");
    public static readonly ContentKey ObjectiveMoonfallCraftSalves =
        Isekai("objective/moonfall_salve_supply/craft_salves.name");
    /// <summary>
    /// ObjectiveMoonfallReturnCat is the last declared key and also the last entry of
    /// IsekaiKeyCollection.
    /// </summary>
    public static readonly ContentKey ObjectiveMoonfallReturnCat =
        Isekai("objective/moonfall_lost_cat/return_cat.name");

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below every key it lists;
    /// placed above one, the array would capture that key's default value instead of the parsed
    /// key. Array.AsReadOnly wraps the new array and no other reference to it is kept, so the
    /// entries cannot be replaced after initialization. Nothing here checks the array for repeats.
    /// </summary>
    private static readonly ReadOnlyCollection<ContentKey> IxdeZaKeyCollection =
        Array.AsReadOnly(new[]
        {
            AppTitle, AppSubtitle, MenuContinue, MenuOffline, MenuMultiplayer, MenuNewProfile,
            MenuSettings, MenuHelp, MenuQuit, MenuNoProfile, LoadingInitializing, LoadingWorld,
            LoadingConnecting, MultiplayerTitle, MultiplayerServerAddress, MultiplayerConnect,
            MultiplayerRetry, MultiplayerConnectionFailed, MultiplayerDisconnected, SettingsTitle,
            SettingsLanguage, SettingsUiScale, SettingsMasterVolume, SettingsMouseSensitivity,
            SettingsOnboarding, SettingsApply, LanguageVietnamese, LanguageEnglish, HelpTitle, HelpMove,
            HelpLook, HelpInteract, HelpInventory, HelpQuests, HelpSpells, HelpPause,
            HelpUiPointer, HudAbilityReady, HudAbilityLocked,
            CommonBack, CommonClose, CommonConfirm, CommonCancel, CommonYes, CommonNo, CommonUnavailable,
            SubmissionAccepted, SubmissionRejected, SubmissionNotReady, SubmissionUnsupported,
            PauseTitle, PauseResume, PauseSaveAndQuit, PauseResetProfile, PauseMainMenu,
            ErrorTitle, ErrorGeneric, NewProfileTitle, NewProfileName, NewProfileCreate,
            SaveCompleted, SaveAndQuitPending, SaveBlockedPendingDrops, FormulaActionSave, FormulaActionDelete,
            FormulaActionEquip, FormulaCategorySelector, FormulaCategoryConstant,
            FormulaCategoryOperator, FormulaCategoryCondition, FormulaCategoryConnector,
            FormulaCategoryAction, FormulaCategoryEffect, FormulaPortTypeBoolean,
            FormulaPortTypeScalarFixed, FormulaPortTypeVectorFixed, FormulaPortTypeEntity,
            FormulaPortTypeEntitySet, FormulaPortTypeVoxel, FormulaPortTypeItem,
            FormulaPortTypeResource,
            FormulaDiagComplexity, FormulaDiagFootprint, FormulaDiagUnknown, FormulaDiagLocked,
            FormulaDiagInvalidLiteral, FormulaDiagUnsafeTarget, FormulaDiagPortMismatch,
            FormulaDiagMissingInput, FormulaDiagBrokenConnector, FormulaDiagDataCycle,
            FormulaDiagActionCycle, FormulaDiagUnreachableAction, FormulaBudgetComplexity,
            FormulaBudgetPotency, FormulaBudgetReach, FormulaPrereqUnmet,
            ProgressionPanelTitle, ProgressionRevision, ProgressionUnspentPoints,
            ProgressionGuildAvailability, ProgressionGuildAvailable, ProgressionGuildUnavailable,
            ProgressionAttributes, ProgressionMasteries, ProgressionKnowledge,
            ProgressionTitles, ProgressionUnmetPrerequisites, ProgressionAllocate,
            ProgressionRetrain, ProgressionGuildOnlyExplanation, ProgressionRank,
            ProgressionExperience, ProgressionLevel, ProgressionNextThreshold,
            ProgressionMaximumLevel, ProgressionSource, ProgressionRequiredKey,
            ProgressionRequired, ProgressionCurrent, ProgressionKnowledgeKind,
            ProgressionTitleKind, ProgressionMasteryKind, ProgressionEmpty,
            TargetDoor, ActionOpenDoor, ActionCloseDoor,
            TargetPortal, ActionEnterPortal, HudHealth, HudObjective, HudTarget,
            HudNoTarget, HudActions, HudItems, PanelInventory, PanelCrafting, PanelQuests,
            PanelSpells, ActionInteract, SettingsEffectsVolume, SettingsEnvironmentVolume,
            SettingsMusicVolume, SettingsUiVolume, SettingsDefaults, SettingsAudio,
            SettingsControls, SettingsInterface, PortalTravelSuccess, PortalTravelFailure
        });

    /// <summary>
    /// Must come after every field it lists, for the same initialization order reason as
    /// IxdeZaKeyCollection. Only keys built with Isekai are gathered here, and new ones must be
    /// added by hand.
    /// </summary>
    private static readonly ReadOnlyCollection<ContentKey> IsekaiKeyCollection =
        Array.AsReadOnly(new[]
        {
            HudMana, HudGuildWaypoint, GuildFirstCommissionTitle,
            GuildFirstCommissionSummary, GuildFirstCommissionGather, GuildFirstCommissionCraft,
            GuildFirstCommissionResolve, GuildFirstCommissionTurnIn,
            GuildFirstCommissionComplete, QuestOutcomeDefeat, QuestOutcomePacify,
            CraftGuildWardName, CraftGuildWardDescription, CraftGuildWardRequirements,
            CraftGuildWardAction, CraftGuildWardSuccess, CraftGuildWardMissing, ItemMossyEarth,
            ItemBambooCulm, ItemBambooPlank, ItemShrineStone, ItemShrineTimber,
            ItemVermilionLacquer, ItemRoofTile, ItemPaperWall, ItemSpiritStone,
            ItemBambooLeaf, ItemMapleLeaf, ItemGuildWard, CreatureForestSprite,
            CreatureRoadMimic, ActionWeaken, ActionDefeat, ActionBond, ActionMeditate,
            AbilityArcaneWardName, AbilityArcaneWardDescription, AbilityEmberBoltName,
            AbilityEmberBoltDescription, AbilityFrostBindName, AbilityFrostBindDescription,
            AbilityStoneSkinName, AbilityStoneSkinDescription, AbilityHealingLightName,
            AbilityHealingLightDescription, AbilityWindStepName, AbilityWindStepDescription,
            AbilityMeditationDescription, HelpMeditate, StatusArcaneWard, StatusFrostBind,
            StatusStoneSkin, OnboardingMove, OnboardingGather, OnboardingInventory,
            OnboardingCraft, OnboardingQuest, OnboardingMonster, OnboardingAbility,
            OnboardingTurnIn, OnboardingComplete, GuildFirstCommissionSupplyHint,
            GuildFirstCommissionTurnInLocked, CraftGuildWardLocked, AbilityStateUnlocked,
            AbilityStateLockedCommission, ActionMeditateLockedCommission,
            ActionMeditateManaFull, HudGuildTurnInWaypoint, HudGuildTurnInPrompt,
            GuildTurnInTooFar, MasterySword,
            MasteryBow, MasteryArcane, MasteryGathering, MasteryFarming, MasteryCrafting,
            MasteryExploration, KnowledgeGuildLesson, TitleMoonfallHelper, AttributeVitality,
            AttributeTechnique, AttributeFocus, PieceSelectCaster,
            PieceSelectAimedEntity, PieceSelectAimedVoxel, PieceConstantScalar,
            PieceEntityPosition, PieceVectorSubtract, PieceVectorNormalize, PieceScalarMultiply,
            PieceIsHostile, PieceIsAlive, PieceHasLineOfSight, PieceSpawnProjectile,
            PieceQueryArea, PieceApplyDamage, PieceApplyHeal, PieceApplyStatus,
            PieceApplyFrostBind, PieceApplyArcaneWard, PieceApplyStoneSkin,
            PieceApplyKnockback, PieceDomainAction, TemplateArcaneWard,
            TemplateEmberBolt, TemplateFrostBind, TemplateStoneSkin, TemplateHealingLight,
            TemplateWindStep, TemplateSwordStrike, TemplateGentleRain, CropRice, ItemRiceSeed,
            ItemPolishedRice, GatheringNodeSpiritHerb, ItemSpiritHerb,
            GatheringNodeSpiritOre, ItemSpiritOre, RecipeHealingSalve, ItemHealingSalve,
            ItemCopperCoin, MarketMoonfallTradingPost, CreatureMeadowSlime, CreatureGoblinScout,
            CreatureLostCat, ItemWoodenBow, ItemIronArrow, KnowledgeGuidedShot,
            TemplateHuntersShot, TemplateGuidedShot, TemplateScoutFlare, SettlementMoonfall,
            SettlementPineRidge, SettlementRiverbend, MarketPineRidge, MarketRiverbend,
            DungeonWhisperingRuins, DungeonModuleEntrance, DungeonModuleCorridor,
            DungeonModuleFloodedHall, DungeonModulePuzzleGate, DungeonModuleBossArena,
            DungeonModuleExtraction, BossAncientRuinGolem, CollapseProfileStandard,
            CollapseProfileAccelerated, CommissionDungeonExpedition, CropMoonberry,
            ItemMoonberrySeed, ItemMoonberry, GatheringNodeBambooCulm, CreatureShadowChimera,
            DungeonShadowCrag, BossShadowChimera, LandmarkShadowCragEntrance,
            BoardMoonfallCommissions, CommissionDungeonExpeditionDescription,
            CommissionMoonfallSlimeCull, CommissionMoonfallSlimeCullDescription,
            CommissionMoonfallGoblinWatch, CommissionMoonfallGoblinWatchDescription,
            CommissionMoonfallHerbGathering, CommissionMoonfallHerbGatheringDescription,
            CommissionMoonfallRiceHarvest, CommissionMoonfallRiceHarvestDescription,
            CommissionMoonfallSalveSupply, CommissionMoonfallSalveSupplyDescription,
            CommissionMoonfallLostCat, CommissionMoonfallLostCatDescription,
            ObjectiveMoonfallDefeatSlimes, ObjectiveMoonfallDefeatScouts,
            ObjectiveMoonfallGatherHerbs, ObjectiveMoonfallHarvestRice,
            ObjectiveMoonfallCraftSalves, ObjectiveMoonfallReturnCat
        });
}
