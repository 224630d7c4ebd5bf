/*
 * Checks that crafting and mastery work together. Pack() builds a small content set: wood, plank
 * and a bench, a plank recipe that needs the bench as its station, and a craft mastery linked to
 * that recipe. CraftingAuthority reads and changes the InventoryStore it is given. The evidence it
 * returns goes to MasteryAuthority, which writes experience into a ProgressionStore. Every change
 * passes the revision last read from its store, so each test re-reads snapshots between steps.
 * Each test builds fresh stores, so no state carries over between them.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class CraftingTests
{
    /// <summary>
    /// The single crafter. Each test creates its own inventory or progression record for it.
    /// </summary>
    static readonly EntityId Actor = new(1);

    /// <summary>
    /// The one recipe turns 2 wood into 4 planks, needs the bench as its active station, and names
    /// mastery/craft as the mastery its evidence feeds. The assertions in the first test expect an
    /// award of 1 to 50 experience and level 1 once experience reaches 10.
    /// </summary>
    static ActiveWorldPackSet Pack() => TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
        new[]
        {
            TestPack.Declare("item/wood", ContentKind.Item), TestPack.Declare("item/plank", ContentKind.Item),
            TestPack.Declare("item/bench", ContentKind.Item), TestPack.Declare("recipe/plank", ContentKind.CraftingRecipe),
            TestPack.Declare("mastery/craft", ContentKind.Mastery),
        },
        masteries: new[] { new MasteryDefinition(TestPack.Key("mastery/craft"), new long[] { 10, 100 }, 10, 50) },
        craftingRecipes: new[]
        {
            new CraftingRecipeDefinition(TestPack.Key("recipe/plank"), new[] { new CraftingIngredient(TestPack.Key("item/wood"), 2) },
                TestPack.Key("item/plank"), 4, requiredStationKey: TestPack.Key("item/bench"), associatedMasteryKey: TestPack.Key("mastery/craft")),
        }));

    [Fact]
    public void CraftConsumesIngredientsYieldsTheResultAndItsEvidenceAwardsMastery()
    {
        var pack = Pack();
        var inventories = new InventoryStore();
        inventories.Create(Actor, 9, 9);
        // The empty inventory's revision must be read first, because TryAdd refuses any revision
        // other than the current one.
        inventories.TryGetSnapshot(Actor, out var inventory);
        // Three wood covers one craft (2 needed) and leaves 1 over, which the count after crafting
        // checks. The out parameter replaces the snapshot, so the craft below uses the new
        // revision.
        Assert.True(inventories.TryAdd(Actor, inventory.Revision, new ItemStack(pack.Handle("item/wood"), 3), 99, out inventory, out _));
        var crafting = new CraftingAuthority(pack, new MasteryEvidenceIdAllocator(), inventories);
        var recipe = pack.Handle("recipe/plank");
        var bench = pack.Handle("item/bench");

        // CheckRequirements takes no actor, so it checks only the recipe and station. Passing the
        // bench is what satisfies the station rule.
        Assert.True(crafting.CheckRequirements(recipe, activeStation: bench).IsAccepted);
        // Worked through: 3 wood − 2 = 1 wood, and 0 planks + 4 = 4 planks. Both counts appear in
        // the returned snapshot.
        var crafted = crafting.TryCraft(Actor, recipe, activeStation: bench, expectedInventoryRevision: inventory.Revision);
        Assert.True(crafted.IsAccepted, crafted.Message);
        Assert.Equal(1, Count(crafted.InventorySnapshot!, pack.Handle("item/wood")));
        Assert.Equal(4, Count(crafted.InventorySnapshot!, pack.Handle("item/plank")));
        Assert.True(crafted.HasEvidence);

        // The program commits the craft's evidence to the crafter's mastery.
        var progressions = new ProgressionStore();
        // A progression record must exist before any evidence can be committed against its
        // revision.
        progressions.Create(Actor, 0);
        progressions.TryGetSnapshot(Actor, out var before);
        var mastery = new MasteryAuthority(pack, progressions);
        // The evidence carries the actor and the mastery from the recipe, so only the expected
        // revision comes from the progression store.
        var award = mastery.TryCommit(crafted.Evidence, before!.Revision);
        Assert.Equal(MasteryAwardStatus.Accepted, award.Status);
        Assert.InRange(award.AwardedExperience, 1, 50);
        Assert.True(progressions.TryGetMastery(Actor, pack.Handle("mastery/craft"), out var entry));
        Assert.Equal(award.AwardedExperience, entry.Experience);
        // The level depends only on the experience gained, taking 10 as the step to level 1.
        Assert.Equal(entry.Experience >= 10 ? 1 : 0, entry.Level);
        // The same evidence never counts twice, and a stale progression revision is refused.
        Assert.Equal(MasteryAwardStatus.DuplicateEvidence, mastery.TryCommit(crafted.Evidence, award.Snapshot!.Revision).Status);
    }

    [Fact]
    public void CraftRefusesMissingStationAndMissingMaterialsWithoutChangingTheInventory()
    {
        var pack = Pack();
        var inventories = new InventoryStore();
        inventories.Create(Actor, 9, 9);
        inventories.TryGetSnapshot(Actor, out var inventory);
        // One wood is below the 2 the recipe needs.
        Assert.True(inventories.TryAdd(Actor, inventory.Revision, new ItemStack(pack.Handle("item/wood"), 1), 99, out inventory, out _));
        var crafting = new CraftingAuthority(pack, new MasteryEvidenceIdAllocator(), inventories);
        var recipe = pack.Handle("recipe/plank");

        // CheckRequirements is called with no station, so it fails on the station before anything
        // about materials is known.
        Assert.Equal(CraftingTransactionStatus.MissingStation, crafting.CheckRequirements(recipe).Status);
        // This time the bench is supplied, which leaves the missing wood as the only unmet
        // requirement.
        var missing = crafting.TryCraft(Actor, recipe, activeStation: pack.Handle("item/bench"), expectedInventoryRevision: inventory.Revision);
        Assert.Equal(CraftingTransactionStatus.InsufficientIngredients, missing.Status);
        inventories.TryGetSnapshot(Actor, out var after);
        // An unchanged revision shows the refused craft wrote nothing to the store, not even a
        // no-op update.
        Assert.Equal(inventory.Revision, after.Revision);
        Assert.Equal(1, Count(after, pack.Handle("item/wood")));
    }

    [Fact]
    public void MasteryRefusesEvidenceWithoutAnOutcomeOrForAnUnknownMastery()
    {
        var pack = Pack();
        var progressions = new ProgressionStore();
        progressions.Create(Actor, 0);
        progressions.TryGetSnapshot(Actor, out var before);
        var mastery = new MasteryAuthority(pack, progressions);
        var skill = pack.Handle("mastery/craft");
        // Builds evidence that always uses id 7. Only the mastery handle and the outcome magnitude
        // vary between calls.
        MasteryEvidence Evidence(ContentHandle handle, uint magnitude) =>
            new(new MasteryEvidenceId(7), Actor, handle, MasteryEvidenceKind.CraftCompletion, 1, 2, magnitude, 1000, 1000, 1000, 1);

        // A magnitude of 0 is refused as NoMeaningfulOutcome.
        Assert.Equal(MasteryAwardStatus.NoMeaningfulOutcome, mastery.TryCommit(Evidence(skill, 0), before!.Revision).Status);
        // item/wood exists in the pack but is not a mastery, so it is refused as UnknownMastery.
        Assert.Equal(MasteryAwardStatus.UnknownMastery, mastery.TryCommit(Evidence(pack.Handle("item/wood"), 5), before.Revision).Status);
        // Passing a revision one ahead of the stored one is refused as RevisionMismatch.
        Assert.Equal(MasteryAwardStatus.RevisionMismatch, mastery.TryCommit(Evidence(skill, 5), before.Revision + 1).Status);
        // Repeating one practice on one target earns less than the first time.
        var first = mastery.TryCommit(Evidence(skill, 40), before.Revision);
        // A new id (8) avoids the duplicate check. Every other field matches the first commit, so
        // any smaller award comes from repetition alone.
        var repeat = mastery.TryCommit(new MasteryEvidence(new MasteryEvidenceId(8), Actor, skill, MasteryEvidenceKind.CraftCompletion, 1, 2, 40, 1000, 1000, 1000, 1), first.Snapshot!.Revision);
        Assert.True(repeat.AwardedExperience < first.AwardedExperience);
    }

    /// <summary>
    /// Sums the quantity across all slots, because one item may be split over several stacks.
    /// </summary>
    static int Count(InventorySnapshot inventory, ContentHandle item)
    {
        int total = 0;
        for (int i = 0; i < inventory.SlotCount; i++)
            if (inventory.GetSlot(i).Item == item) total += inventory.GetSlot(i).Quantity;
        return total;
    }
}
