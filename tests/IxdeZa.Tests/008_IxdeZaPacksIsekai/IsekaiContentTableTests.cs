/*
 * Checks that the static catalogs of the isekai pack build and agree with the content a fresh
 * IsekaiWorld enables. Dungeons, commissions, towns, structures, people, bosses, wildlife, meals
 * and masteries are built or looked up, and their keys are resolved against the world's pack. It
 * also checks that authored formula tables breaking the catalog's rules are refused with an
 * exception. Finally, starter equipment is shown to change nothing on a second call and to refuse
 * an actor whose main hand is already filled.
 */
using System;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using Xunit;

namespace IxdeZa.Tests.PacksIsekai;

public class IsekaiContentTableTests
{
    [Fact]
    public void DungeonAndCommissionTablesBuildAndResolveAgainstThePack()
    {
        var world = new IsekaiWorld();
        // True only when the world's pack content resolves the key.
        bool Resolves(ContentKey key) => world.Pack.Content.TryResolve(key, out _);

        var ruins = IsekaiDungeonCatalog.CreateWhisperingRuinsDungeon();
        Assert.Equal(IsekaiDungeonCatalog.DungeonKey, ruins.Key);
        Assert.True(Resolves(ruins.Key) && Resolves(ruins.BossCreatureKey));
        // Every module a dungeon allows must be declared in the pack with the dungeon-module kind,
        // not merely resolve.
        Assert.All(ruins.AllowedModuleKeys, module => Assert.Equal(ContentKind.DungeonModule,
            world.Pack.Content.GetDeclaration(world.Pack.Content.Resolve(module)).Kind));
        var modules = IsekaiDungeonCatalog.CreateModules();
        Assert.Contains(modules, m => m.Kind == DungeonModuleKind.Entrance);
        Assert.Contains(modules, m => m.Kind == DungeonModuleKind.BossArena);
        Assert.Equal(IsekaiDungeonCatalog.ShadowCragDungeonKey, IsekaiDungeonCatalog.CreateShadowCragDungeon().Key);
        // The standard collapse profile is the one the ruins dungeon names as its default.
        Assert.Equal(ruins.DefaultCollapseProfileKey, IsekaiDungeonCatalog.CreateStandardCollapseProfile().Key);
        Assert.NotEmpty(IsekaiDungeonCatalog.CreateAcceleratedCollapseProfile().Events);

        var expedition = IsekaiDungeonCatalog.CreateExpeditionCommission();
        Assert.Equal(IsekaiDungeonCatalog.ExpeditionCommissionKey, expedition.Key);
        // The expedition has exactly one objective, and it is aimed at the boss creature.
        Assert.Equal(IsekaiDungeonCatalog.BossCreatureKey, Assert.Single(expedition.Objectives).TargetContentKey);
        var board = IsekaiLivingVillageCatalog.CreateMoonfallCommissionBoardPool();
        Assert.NotEmpty(board.Commissions);
        // Every objective on the board must resolve, and the key text is the assertion's failure
        // message.
        Assert.All(board.Commissions.SelectMany(c => c.Objectives), o => Assert.True(Resolves(o.TargetContentKey), o.TargetContentKey.Value));
    }

    /// <summary>
    /// The rows differ from one another in a single field each: schema version 2 with no templates,
    /// an unprotected template, group melee, a template key outside the isekai namespace, and
    /// blueprint id 0.
    /// </summary>
    [Theory]
    [InlineData("{\"schemaVersion\":2,\"templates\":[]}")]
    [InlineData("{\"schemaVersion\":1,\"templates\":[{\"group\":\"core\",\"templateKey\":\"isekai:formula/template/a\",\"displayNameKey\":\"isekai:text/a\",\"blueprintId\":\"1\",\"revision\":1,\"isProtected\":false,\"cells\":[{\"x\":0,\"y\":0,\"pieceKey\":\"isekai:formula_piece/selector/select_caster\"}]}]}")]
    [InlineData("{\"schemaVersion\":1,\"templates\":[{\"group\":\"melee\",\"templateKey\":\"isekai:formula/template/a\",\"displayNameKey\":\"isekai:text/a\",\"blueprintId\":\"1\",\"revision\":1,\"isProtected\":true,\"cells\":[{\"x\":0,\"y\":0,\"pieceKey\":\"isekai:formula_piece/selector/select_caster\"}]}]}")]
    [InlineData("{\"schemaVersion\":1,\"templates\":[{\"group\":\"core\",\"templateKey\":\"built_in:formula/a\",\"displayNameKey\":\"isekai:text/a\",\"blueprintId\":\"1\",\"revision\":1,\"isProtected\":true,\"cells\":[{\"x\":0,\"y\":0,\"pieceKey\":\"isekai:formula_piece/selector/select_caster\"}]}]}")]
    [InlineData("{\"schemaVersion\":1,\"templates\":[{\"group\":\"core\",\"templateKey\":\"isekai:formula/template/a\",\"displayNameKey\":\"isekai:text/a\",\"blueprintId\":\"0\",\"revision\":1,\"isProtected\":true,\"cells\":[{\"x\":0,\"y\":0,\"pieceKey\":\"isekai:formula_piece/selector/select_caster\"}]}]}")]
    public void AuthoredFormulaTablesOutsideTheRulesAreRefused(string json)
    {
        var world = new IsekaiWorld();
        // Reading is checked against the world's pack, and every row must throw
        // InvalidOperationException rather than yield a table.
        Assert.Throws<InvalidOperationException>(() => IsekaiFormulaCatalog.ReadAuthoring(json, world.Pack));
    }

    [Fact]
    public void TheCatalogsBuildAndResolveAgainstThePack()
    {
        var world = new IsekaiWorld();
        bool Resolves(ContentKey key) => world.Pack.Content.TryResolve(key, out _);

        // Towns and settlements: every town composes from its parts and stands at its own site.
        Assert.Equal(6, IsekaiKingdomTowns.Towns.Count);
        // ForSite returns the very town instance held in the list, not an equal copy.
        Assert.Same(IsekaiKingdomTowns.Towns[0], IsekaiKingdomTowns.ForSite(IsekaiKingdomTowns.Towns[0].Site));
        // Single also requires that exactly one town carves below ground, and that town has no
        // parts.
        Assert.True(IsekaiKingdomTowns.Towns.Single(t => t.CarvesBelowGround).Parts.Count == 0);
        Assert.NotNull(IsekaiStructurePlacements.Registry);
        // The register must hold as many distinct citadel-variant keys as there are blueprint
        // variants.
        var variants = IsekaiStructureRegister.All.Where(e => e.Kind == IsekaiStructureRegister.KindCitadelVariant).Select(e => e.Key).Distinct();
        Assert.Equal(IsekaiCitadelBlueprints.Variants.Count, variants.Count());
        // The null-forgiving operator only silences the warning; a null from ForSite would throw
        // on .Key and fail the test.
        Assert.Equal(IsekaiStructureBlueprints.SummoningHall.Key, IsekaiStructureRegister.ForSite(IsekaiStructureBlueprints.SummoningHallSite)!.Key);

        // People: every kind rolls a person whose look and body resolve; a name finds the same person.
        foreach (var kind in IsekaiGenePools.Kinds)
        {
            // Every kind is rolled with seed 11, and the look chosen for that roll must resolve to
            // a person with a body.
            var dna = IsekaiPeople.Roll(kind.Key, 11UL);
            Assert.NotNull(IsekaiPeople.Resolve(dna, IsekaiPeople.LookFor(kind.Key, dna, true)).Body);
        }
        var smith = IsekaiPeople.KindOf(IsekaiFigures.TownPlace, "smith")!;
        // Two lookups of the same name must give equal results.
        Assert.Equal(IsekaiPeople.Find(smith, "Thợ rèn trấn"), IsekaiPeople.Find(smith, "Thợ rèn trấn"));
        Assert.True(IsekaiPlayerLooks.Fits(IsekaiPlayerLooks.Roll(3UL, 1UL)));

        // Bosses and wildlife are the pack's own tables; the living village's and the regional
        // adventure's creatures, the meals and the masteries are content of the pack.
        Assert.All(IsekaiBosses.All, boss => Assert.NotEmpty(boss.Phases));
        // Find by key returns the same instance as the table entry.
        Assert.Same(IsekaiWildlife.All[0], IsekaiWildlife.Find(IsekaiWildlife.All[0].Key));
        Assert.True(Resolves(IsekaiLivingVillageCatalog.CreateMeadowSlimeZone(default).CreatureKey));
        Assert.True(Resolves(IsekaiLivingVillageCatalog.CreateGoblinScoutZone(default).CreatureKey));
        Assert.Equal(IsekaiRegionalAdventureCatalog.ShadowPantherBossKey,
            IsekaiRegionalAdventureCatalog.CreateShadowPantherBossDefinition().BossKey);
        Assert.All(IsekaiAfflictions.Meals, meal => Assert.True(Resolves(meal.Item), meal.Item.Value));
        // Registering every affliction must complete without throwing; nothing further is asserted
        // on the authority.
        var afflictions = new AfflictionAuthority();
        IsekaiAfflictions.RegisterAll(afflictions);
        Assert.Equal(world.Pack.Content.Resolve(BuiltInWorldPackIds.MasteryArcaneFormula),
            new IsekaiMasteryEvidenceAdapter(world.Pack).FormulaMastery);
    }

    [Fact]
    public void StarterEquipmentIsEquippedOnceAndNeverReplacesASet()
    {
        var world = new IsekaiWorld();
        var equipment = new EquipmentStore();
        equipment.Create(world.Actor);
        // The first call fills the main hand with a sword-mastery item. The second returns the
        // same revision, so it changed nothing.
        var first = IsekaiStarterEquipment.EnsureEquipped(world.Pack, equipment, world.Actor);
        Assert.True(first.TryGetEquipped(EquipmentSlot.MainHand, out var sword));
        Assert.Equal(world.Pack.Content.Resolve(BuiltInWorldPackIds.MasterySword), sword.Capability);
        Assert.Equal(first.Revision, IsekaiStarterEquipment.EnsureEquipped(world.Pack, equipment, world.Actor).Revision);

        var other = new EntityId(8UL);
        equipment.Create(other);
        equipment.TryGet(other, out var bare);
        // The other actor already holds a bow in the main hand, and EnsureEquipped throws instead
        // of replacing it.
        equipment.TryEquip(other, bare.Revision, EquipmentSlot.MainHand, new ItemInstanceId(90UL),
            world.Pack.Content.Resolve(BuiltInWorldPackIds.WoodenBowItem), out _);
        Assert.Throws<InvalidOperationException>(() => IsekaiStarterEquipment.EnsureEquipped(world.Pack, equipment, other));
    }
}
