/*
 * Builds the built-in summoning scenario and answers lookups about it. A choice event sends
 * "accept" to one outcome and splits "refuse" between two outcomes by weight. A quest lists the
 * three outcomes. Five portals lead from the Ground dimension to the floating islands. A travel
 * rule maps each outcome to arrival anchors, and content declarations carry a hash for each
 * outcome and portal. CreatePortals must run first: its list feeds both CreateTravelRule and
 * CreateDeclarations, and CreateQuest's result also goes to CreateDeclarations. The remaining
 * methods are pure key-to-value mappings: outcome to dialogue, outfit and spells, outfit to seal
 * title, and spell or speaker to display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Summoning circle content. The player chooses whether to answer the Heaven Kingdom through
/// an explicit choice event or refuse it and risk an exile / Demon-Lord outcome.
/// </summary>
public static class IsekaiSummoningContent
{
    /// <summary>
    /// Passed to the quest constructor after the faction key, alongside the trailing 0.
    /// </summary>
    private const int ReputationReward = 1;
    /// <summary>
    /// Every portal built by Portal gets this same value right after its target position, so all
    /// arrivals share one facing.
    /// </summary>
    private const double ArrivalYaw = 0D;
    /// <summary>
    /// Shared by all five portals; Portal passes it as the last constructor argument.
    /// </summary>
    private const double ActivationRadius = 1D;

    // Authored refusal distribution: 30 points Demon Lord / 70 points exile.
    public const uint RefuseDemonLordWeight = 30;
    /// <summary>
    /// The two refuse weights sum to 100, so each reads as a percentage: 30 of 100 for the Demon
    /// Lord, 70 of 100 for exile. Changing one without the other changes the total and therefore
    /// both shares.
    /// </summary>
    public const uint RefuseLostWeight = 70;

    /// <summary>
    /// Whether the event layer gives a hero arriving in this world its starting mana.
    /// Kept here next to the summoning contract so the policy (the Ground dimension is not
    /// magic-native) is versioned beside the mechanic it configures.
    /// </summary>
    public static bool HasMana(ContentKey dimension) =>
        !dimension.IsValid || dimension != BuiltInWorldPackIds.GroundDimension;

    /// <summary>
    /// Each key below is parsed once, when the class is initialised. The lookup methods match
    /// incoming keys against these fields with ==, so a caller's key only matches if it equals the
    /// parsed value.
    /// </summary>
    public static readonly ContentKey SummoningQuest =
        ContentKey.Parse("isekai:quest/summoning");

    public static readonly ContentKey AcceptedOutcome = ContentKey.Parse(
        "isekai:quest_outcome/summon_accepted");

    public static readonly ContentKey DemonLordOutcome = ContentKey.Parse(
        "isekai:quest_outcome/summon_demon_lord");

    public static readonly ContentKey LostOutcome = ContentKey.Parse(
        "isekai:quest_outcome/summon_lost");
    /// <summary>
    /// Portal keys; CreatePortals gives each one a target, and CreateTravelRule finds them again by
    /// key through Anchor.
    /// </summary>
    public static readonly ContentKey HeroPortal = ContentKey.Parse("isekai:portal/summon_hero");

    public static readonly ContentKey DemonLordPortal = ContentKey.Parse(
        "isekai:portal/summon_demon_lord");

    public static readonly ContentKey LostWestPortal = ContentKey.Parse(
        "isekai:portal/summon_lost_west");

    public static readonly ContentKey LostEastPortal = ContentKey.Parse(
        "isekai:portal/summon_lost_east");

    public static readonly ContentKey LostSouthPortal = ContentKey.Parse(
        "isekai:portal/summon_lost_south");

    /// <summary>
    /// Identifier of the travel rule built in CreateTravelRule; the outcome keys above pick the
    /// arrival list inside it.
    /// </summary>
    public static readonly ContentKey SummoningRule =
        ContentKey.Parse("isekai:travel_rule/summoning");

    public static readonly ContentKey SummoningEvent =
        ContentKey.Parse("isekai:event/summoning");

    public static readonly ContentKey AcceptChoice = ContentKey.Parse(
        "isekai:choice/summon_accept");

    public static readonly ContentKey RefuseChoice = ContentKey.Parse(
        "isekai:choice/summon_refuse");

    public static readonly ContentKey HeraldSpeaker = ContentKey.Parse(
        "isekai:speaker/herald");

    public static readonly ContentKey KingSpeaker = ContentKey.Parse(
        "isekai:speaker/king");

    public static readonly ContentKey PrincessSpeaker = ContentKey.Parse(
        "isekai:speaker/princess");

    public static readonly ContentKey StewardSpeaker = ContentKey.Parse(
        "isekai:speaker/abyss_steward");

    public static readonly ContentKey SelfSpeaker = ContentKey.Parse(
        "isekai:speaker/self");

    /// <summary>
    /// Sequence keys returned by CreateArrivalDialogue, one per outcome.
    /// </summary>
    public static readonly ContentKey HeroArrivalDialogue = ContentKey.Parse(
        "isekai:dialogue/summon_accepted_arrival");

    public static readonly ContentKey DemonLordArrivalDialogue = ContentKey.Parse(
        "isekai:dialogue/summon_demon_lord_arrival");

    public static readonly ContentKey LostArrivalDialogue = ContentKey.Parse(
        "isekai:dialogue/summon_lost_arrival");

    /// <summary>
    /// The one source position shared by all five portals; only the target spawn position differs
    /// between them.
    /// </summary>
    private static readonly WorldPosition3D SummonSource = new(0, 70, 0);

    /// <summary>
    /// The summoning choice: accepting always leads to the hero outcome, refusing is split
    /// between the Demon-Lord and lost outcomes by the authored weights.
    /// </summary>
    public static WorldChoiceEventDefinition CreateChoiceEvent() => new(
        SummoningEvent,
        new[]
        {
            new WorldChoiceOption(
                AcceptChoice,
                new[] { new WorldChoiceOutcome(AcceptedOutcome, 1U) }),
            new WorldChoiceOption(
                RefuseChoice,
                new[]
                {
                    new WorldChoiceOutcome(DemonLordOutcome, RefuseDemonLordWeight),
                    new WorldChoiceOutcome(LostOutcome, RefuseLostWeight)
                })
        });

    /// <summary>
    /// Event dialogue for the arrival a player chose. The outcome quest and accepted/refused
    /// choice remain separate authored facts.
    /// </summary>
    public static WorldDialogueSequence? CreateArrivalDialogue(ContentKey outcome)
    {
        // Outcomes are tested one at a time. Each match builds a new sequence on every call, made
        // of lines tagged with speaker keys that SpeakerName turns into display names.
        if (outcome == AcceptedOutcome)
        {
            return new(HeroArrivalDialogue, new[]
            {
                new WorldDialogueLine(HeraldSpeaker,
                    "Vòng triệu hồi đã đáp lời! Kính bẩm Bệ hạ, Anh hùng đã tới."),
                new WorldDialogueLine(KingSpeaker,
                    "Hỡi người từ thế giới bên kia, ta là vua của Thượng Khung. " +
                    "Vương quốc này phải treo mình giữa trời, vì đất bên dưới đã rơi vào tay Ma Vương."),
                new WorldDialogueLine(PrincessSpeaker,
                    "Xin thứ lỗi vì đã gọi người mà không hỏi trước. Chúng tôi không còn cách nào khác."),
                new WorldDialogueLine(KingSpeaker,
                    "Hãy nghỉ lại Điện này. Khi nào muốn, khối pha lê kết giới sẽ đưa người về quê nhà, " +
                    "và đường trở lại đây luôn mở."),
                new WorldDialogueLine(PrincessSpeaker,
                    "Xin nhận Ấn ký Ánh sáng cùng tấm áo này. Ai trong vương quốc thấy ấn cũng sẽ biết người là ai.")
            });
        }

        // The Demon Lord arrival uses only the steward and self speakers.
        if (outcome == DemonLordOutcome)
        {
            return new(DemonLordArrivalDialogue, new[]
            {
                new WorldDialogueLine(StewardSpeaker,
                    "Ngài đã tỉnh, thưa Ma Vương. Ngai Vực Ma đã chờ ngài một nghìn năm."),
                new WorldDialogueLine(StewardSpeaker,
                    "Trên kia, vương quốc bay vừa gọi một Anh hùng. Kẻ đó đã từ chối họ. Kẻ đó chính là ngài."),
                new WorldDialogueLine(SelfSpeaker,
                    "Vậy ra từ chối cũng là một câu trả lời."),
                new WorldDialogueLine(StewardSpeaker,
                    "Ấn ký Vực thẳm đã hiện trên tay ngài. Xin khoác lấy bộ áo của ngai này.")
            });
        }

        // The lost arrival has no greeting party, so every line belongs to the self speaker.
        if (outcome == LostOutcome)
        {
            return new(LostArrivalDialogue, new[]
            {
                new WorldDialogueLine(SelfSpeaker,
                    "Không có ai đón. Chỉ có một tấm bia đá cũ và gió."),
                new WorldDialogueLine(SelfSpeaker,
                    "Chữ trên bia đã mòn, nhưng khối pha lê dưới chân nó vẫn còn sáng. " +
                    "Có lẽ nó biết đường về."),
                new WorldDialogueLine(SelfSpeaker,
                    "Tay vừa chạm bia thì một vệt sáng ở lại trên da, hình như một Ấn ký Lữ khách.")
            });
        }

        // Any other key, including a default one, gets no dialogue, so callers must handle null.
        return null;
    }

    /// <summary>Stable outfit item per outcome — the single source of the mapping.</summary>
    public static ContentKey ArrivalOutfit(ContentKey outcome)
    {
        // Each outcome maps to one outfit item, and ArrivalSeal maps that item back to its seal
        // title.
        if (outcome == AcceptedOutcome)
        {
            return BuiltInWorldPackIds.HeroMantleItem;
        }

        if (outcome == DemonLordOutcome)
        {
            return BuiltInWorldPackIds.AbyssRegaliaItem;
        }

        if (outcome == LostOutcome)
        {
            return BuiltInWorldPackIds.WandererCloakItem;
        }

        // An unknown outcome yields the default key. ArrivalSeal then returns null, either through
        // its validity check or because the key matches no outfit.
        return default;
    }

    /// <summary>
    /// Vietnamese seal title for an arrival outfit — the single, deterministic source of
    /// what the HUD shows in arrival text. Mapping is keyed by the item key (not display names
    /// of instances), so a renamed outfit cannot silently make two seals look the same.
    /// </summary>
    public static string? ArrivalSeal(ContentKey outfit)
    {
        // Invalid keys return null before any comparison is made.
        if (!outfit.IsValid)
        {
            return null;
        }

        if (outfit == BuiltInWorldPackIds.HeroMantleItem)
        {
            return "Ấn ký Ánh sáng";
        }

        if (outfit == BuiltInWorldPackIds.AbyssRegaliaItem)
        {
            return "Ấn ký Vực thẳm";
        }

        if (outfit == BuiltInWorldPackIds.WandererCloakItem)
        {
            return "Ấn ký Lữ khách";
        }

        // A valid item that is not one of the three arrival outfits has no seal.
        return null;
    }

    /// <summary>
    /// Reward spells granted on arrival, per outcome — the single source for both the grant
    /// and the HUD text, so the two can never disagree. Every outcome learns at least the
    /// basic starter spell.
    /// </summary>
    public static IReadOnlyList<ContentKey> OutcomeSpells(ContentKey outcome)
    {
        // EmberBoltAbility comes first in every list, including the fallback, so each outcome gets
        // at least that spell. The hero receives four spells, and the other two outcomes receive
        // three each.
        if (outcome == AcceptedOutcome)
        {
            return new[]
            {
                BuiltInWorldPackIds.EmberBoltAbility,
                BuiltInWorldPackIds.WindStepAbility,
                BuiltInWorldPackIds.HealingLightAbility,
                BuiltInWorldPackIds.StoneSkinAbility
            };
        }

        if (outcome == DemonLordOutcome)
        {
            return new[]
            {
                BuiltInWorldPackIds.EmberBoltAbility,
                BuiltInWorldPackIds.FrostBindAbility,
                BuiltInWorldPackIds.StoneSkinAbility
            };
        }

        if (outcome == LostOutcome)
        {
            return new[]
            {
                BuiltInWorldPackIds.EmberBoltAbility,
                BuiltInWorldPackIds.WindStepAbility,
                BuiltInWorldPackIds.StoneSkinAbility
            };
        }

        // The fallback for any other key, so the result is never empty.
        return new[] { BuiltInWorldPackIds.EmberBoltAbility };
    }

    /// <summary>
    /// Player-facing name for a grantable spell — the single source of spell wording, so
    /// callers never show the raw key.
    /// </summary>
    public static string SpellName(ContentKey spell)
    {
        // Covers six ability keys, one more than OutcomeSpells grants, since ArcaneWardAbility is
        // also named here.
        if (spell == BuiltInWorldPackIds.EmberBoltAbility)
        {
            return "Hỏa tinh Tiễn";
        }

        if (spell == BuiltInWorldPackIds.WindStepAbility)
        {
            return "Phong bộ";
        }

        if (spell == BuiltInWorldPackIds.HealingLightAbility)
        {
            return "Ánh sáng Hồi phục";
        }

        if (spell == BuiltInWorldPackIds.FrostBindAbility)
        {
            return "Băng phược";
        }

        if (spell == BuiltInWorldPackIds.StoneSkinAbility)
        {
            return "Thạch giáp";
        }

        if (spell == BuiltInWorldPackIds.ArcaneWardAbility)
        {
            return "Kết giới Huyền thuật";
        }

        // Unknown spell: strip everything up to the last slash of the key.
        int slash = spell.Value?.LastIndexOf('/') ?? -1;
        // The fallback shows the text after the last slash. For example, a value of
        // "isekai:ability/x" has its slash at index 14, so the result is "x". A value with no
        // slash is returned whole.
        return slash < 0 ? spell.Value : spell.Value[(slash + 1)..];
    }

    /// <summary>Display name for a dialogue speaker key (event text must be Vietnamese).</summary>
    public static string? SpeakerName(ContentKey speaker)
    {
        // Covers exactly the five speaker fields; any other key gives null, so callers need their
        // own fallback.
        if (speaker == HeraldSpeaker)
        {
            return "Quan truyền lệnh";
        }
        if (speaker == KingSpeaker)
        {
            return "Vua Thượng Khung";
        }
        if (speaker == PrincessSpeaker)
        {
            return "Công chúa";
        }
        if (speaker == StewardSpeaker)
        {
            return "Quản gia Vực Ma";
        }
        if (speaker == SelfSpeaker)
        {
            return "Bạn";
        }

        return null;
    }

    /// <summary>
    /// All five targets sit at height 2500. The hero and Demon Lord portals differ only in z (30
    /// versus 320), and the three lost portals are spread to west, east and south. Order in this
    /// array sets the order of the portal declarations.
    /// </summary>
    public static IReadOnlyList<WorldPortalDefinition> CreatePortals() => new[]
    {
        Portal(HeroPortal, 0, 2_500, 30),
        Portal(DemonLordPortal, 0, 2_500, 320),

        // "Lost" arrivals are spread over three remote spawn points around the sky world.
        Portal(LostWestPortal, -180, 2_500, -140),
        Portal(LostEastPortal, 220, 2_500, -90),
        Portal(LostSouthPortal, -60, 2_500, -300)
    };

    /// <summary>
    /// The outcome array lists exactly the three outcomes that CreateChoiceEvent can produce.
    /// ArcaneWardTechnique, the faction and ReputationReward are fixed per quest, not per outcome.
    /// </summary>
    public static WorldQuestDefinition CreateQuest() => new(
        SummoningQuest,
        new[] { AcceptedOutcome, DemonLordOutcome, LostOutcome },
        BuiltInWorldPackIds.ArcaneWardTechnique,
        BuiltInWorldPackIds.MoonfallAdventurersGuildFaction,
        ReputationReward,
        0);

    /// <summary>
    /// Travel runs from the Ground dimension to the floating islands, matching every portal built
    /// by Portal. The lost outcome gets three anchors and the others one each. Each Anchor call
    /// searches the list it is given, so that list must hold all five portals or construction
    /// throws.
    /// </summary>
    public static WorldTravelRule CreateTravelRule(IReadOnlyList<WorldPortalDefinition> portals) => new(
        SummoningRule,
        BuiltInWorldPackIds.GroundDimension,
        BuiltInWorldPackIds.FloatingIslandsDimension,
        new[]
        {
            new WorldTravelArrival(
                AcceptedOutcome,
                new[] { Anchor(portals, HeroPortal) }),
            new WorldTravelArrival(
                DemonLordOutcome,
                new[] { Anchor(portals, DemonLordPortal) }),
            new WorldTravelArrival(
                LostOutcome,
                new[]
                {
                    Anchor(portals, LostWestPortal),
                    Anchor(portals, LostEastPortal),
                    Anchor(portals, LostSouthPortal)
                })
        });

    /// <summary>
    /// The returned list holds the three outcome declarations, then the quest declaration, then one
    /// declaration per portal in the list's order.
    /// </summary>
    public static IEnumerable<ContentDeclaration> CreateDeclarations(
        WorldQuestDefinition quest,
        IReadOnlyList<WorldPortalDefinition> portals)
    {
        // The quest declaration is delegated to BuiltInGameplayDataTables rather than hashed here.
        List<ContentDeclaration> declarations = new()
        {
            Outcome(AcceptedOutcome),
            Outcome(DemonLordOutcome),
            Outcome(LostOutcome),
            BuiltInGameplayDataTables.CreateQuestDeclaration(quest)
        };

        for (int i = 0; i < portals.Count; i++)
        {
            WorldPortalDefinition portal = portals[i];
            // The descriptor joins key, source, destination and target coordinates with "|". For
            // the hero portal the coordinate part is "0,2500,30". InvariantCulture keeps the
            // number format independent of the machine's locale, so the same portal always hashes
            // the same.
            string descriptor = portal.Key.Value + "|" +
                portal.SourceDimension.Value + "|" +
                portal.DestinationDimension.Value + "|" +
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0},{1},{2}",
                    portal.TargetSpawnPosition.X,
                    portal.TargetSpawnPosition.Y,
                    portal.TargetSpawnPosition.Z);
            // Declared at version 1, with both dimensions listed as dependencies. Moving a
            // portal's target changes the descriptor and therefore its hash.
            declarations.Add(new ContentDeclaration(
                portal.Key,
                ContentKind.Portal,
                1,
                SourceHash(descriptor),
                new[] { portal.SourceDimension, portal.DestinationDimension }));
        }

        return declarations;
    }

    /// <summary>
    /// Fixes the source and destination dimensions, the shared source position, the yaw and the
    /// radius for every portal; callers supply only the key and target coordinates.
    /// </summary>
    private static WorldPortalDefinition Portal(ContentKey key, double x, double y, double z) => new(
        key,
        BuiltInWorldPackIds.GroundDimension,
        BuiltInWorldPackIds.FloatingIslandsDimension,
        default,
        false,
        SummonSource,
        new WorldPosition3D(x, y, z),
        ArrivalYaw,
        ActivationRadius);

    /// <summary>
    /// This is a linear search by key, and the first match wins. The anchor copies that portal's
    /// target position and yaw, so the travel rule stays consistent with the portal definitions.
    /// </summary>
    private static WorldTravelAnchor Anchor(
        IReadOnlyList<WorldPortalDefinition> portals, ContentKey portalKey)
    {
        for (int i = 0; i < portals.Count; i++)
        {
            if (portals[i].Key == portalKey)
            {
                return new WorldTravelAnchor(
                    portalKey,
                    portals[i].TargetSpawnPosition,
                    portals[i].TargetSpawnYaw);
            }
        }
        // Fails loudly, naming the key, instead of leaving an outcome without somewhere to arrive.
        throw new InvalidOperationException("Summoning portal is missing: " + portalKey);
    }

    /// <summary>
    /// Outcome declarations hash only the key text and list no dependencies, so their hash changes
    /// only if the key does.
    /// </summary>
    private static ContentDeclaration Outcome(ContentKey key) => new(
        key,
        ContentKind.QuestOutcome,
        1,
        SourceHash(key.Value),
        Array.Empty<ContentKey>());

    /// <summary>
    /// Every declared hash covers this fixed prefix plus the UTF-8 descriptor, so editing the
    /// prefix changes the hash of every outcome and portal at once.
    /// </summary>
    private static Hash256 SourceHash(string descriptor) =>
        Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza.builtin-pack.v1|" + descriptor));
}
