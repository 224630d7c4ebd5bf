using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;

namespace IxdeZa.Tests.PacksIsekai;

/// <summary>
/// The Isekai pack's authorities joined as the offline composition root joins them: the actor
/// registered with the creatures, the forest sprite and the road mimic spawned, the actor's
/// inventory and progression, the guild quest handoff, the guild actions and the spells.
/// </summary>
internal sealed class IsekaiWorld
{
    public static readonly Hash256 SourceHash = Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/Isekai"));

    public readonly ActiveWorldPackSet Pack = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Isekai, SourceHash);
    public readonly EntityId Actor = new(1UL);
    public readonly EntityId ForestSprite = new(2UL);
    public readonly EntityId RoadMimic = new(3UL);
    public readonly ProgressionStore Progressions = new();
    public readonly InventoryStore Inventories = new();
    public readonly IsekaiAbilityWorldQuery WorldQuery;
    public readonly AbilityAuthority Abilities;
    public readonly CreatureInteractionAuthority Creatures;
    public readonly QuestProgressionRuntime Quests;
    public readonly IsekaiGuildQuestHandoff Handoff;
    public readonly IsekaiGuildGameplayRuntime Guild;
    public readonly IsekaiAbilityRuntime Spells;

    public IsekaiWorld()
    {
        WorldQuery = new IsekaiAbilityWorldQuery(Pack);
        Abilities = new AbilityAuthority(Pack, WorldQuery, new AbilityFormulaAuthority());
        WorldQuery.BindAuthority(Abilities);
        Creatures = new CreatureInteractionAuthority(Pack, Abilities, null);
        Creatures.RegisterActor(Actor);
        WorldQuery.RegisterFriendlyPlayer(Actor);
        Creatures.Spawn(ForestSprite, BuiltInWorldPackIds.ForestSpriteCreature);
        Creatures.Spawn(RoadMimic, BuiltInWorldPackIds.RoadMimicCreature);
        Inventories.Create(Actor, 27, 9);
        Progressions.Create(Actor, 0);
        Quests = new QuestProgressionRuntime(Pack, Progressions);
        Handoff = new IsekaiGuildQuestHandoff(Pack, Progressions, Quests);
        Guild = new IsekaiGuildGameplayRuntime(Pack, Inventories, Progressions, Quests, Creatures);
        Spells = new IsekaiAbilityRuntime(Pack, Progressions, Abilities, true);
        Spells.SynchronizeActor(Actor, default, out _);
    }

    public ProgressionSnapshot Progression
    {
        get
        {
            Progressions.TryGetSnapshot(Actor, out var progression);
            return progression!;
        }
    }

    public InventorySnapshot Inventory
    {
        get
        {
            Inventories.TryGetSnapshot(Actor, out var inventory);
            return inventory;
        }
    }

    public AbilityActorRuntimeSnapshot ActorState(EntityId actor)
    {
        Abilities.TryGetActor(actor, out var snapshot);
        return snapshot!;
    }

    public void Give(ContentKey item, int quantity)
    {
        Inventories.TryAdd(Actor, Inventory.Revision, new ItemStack(Pack.Content.Resolve(item), (ushort)quantity), 64, out _, out _);
    }

    /// <summary>Weakens a creature until it is no longer active (or the actor cannot go on).</summary>
    public CreatureInteractionExecutionResult Weaken(EntityId creature)
    {
        CreatureInteractionExecutionResult result;
        do result = Creatures.Execute(Actor, creature, Snapshot(creature).Revision, BuiltInWorldPackIds.WeakenMonster);
        while (result.Status == CreatureInteractionExecutionStatus.Accepted && result.Snapshot.Resolution == CreatureInteractionResolution.Active);
        return result;
    }

    /// <summary>
    /// The guild's first commission as the player works it: begun, the forest sprite pacified, a
    /// ward crafted from its ingredients and turned in, which teaches the Arcane Ward technique.
    /// </summary>
    public IsekaiGuildActionResult CompleteGuildCommission()
    {
        Handoff.EnsureActor(Actor);
        Handoff.Apply(Actor, Weaken(ForestSprite));
        Give(BuiltInWorldPackIds.BambooPlankItem, 1);
        Give(BuiltInWorldPackIds.PaperWallItem, 1);
        Give(BuiltInWorldPackIds.SpiritStoneItem, 1);
        Guild.CraftGuildWard(Actor, Inventory.Revision);
        return Guild.TurnInGuildCommission(Actor, Inventory.Revision, Progression.Revision);
    }

    public CreatureInteractionSnapshot Snapshot(EntityId creature)
    {
        Creatures.TryGetSnapshot(creature, out var snapshot);
        return snapshot;
    }
}
