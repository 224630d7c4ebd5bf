/*
 * Tests the core content rules. The registry builder freezes declared keys into handles in ordinal
 * key order and refuses duplicates or late declarations. Contract validation checks schemas and
 * migration paths, and a migration registry chains its steps. The world pack catalog installs,
 * enables, lays out and uninstalls packs, refusing bad graphs and clashing keys. A character gene
 * pool rolls the same person from a seed and round-trips its DNA text, and carry rules with a
 * loadout decide where a held item goes. Failures are asserted through the specific error codes
 * the exceptions carry.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using Xunit;

namespace IxdeZa.Tests.Content;

public class ContentRegistryTests
{
    /// <summary>
    /// Every declaration shares this one source hash, so only keys, kinds and schemas set them
    /// apart.
    /// </summary>
    static readonly Hash256 Source = Hash256.Compute(new byte[] { 21 });
    static ContentKey Key(string path) => ContentKey.Parse("t:" + path);
    static ContentDeclaration Declare(string path, ContentKind kind = ContentKind.Item, ushort schema = 1) =>
        new(Key(path), kind, schema, Source);

    [Fact]
    public void DeclaredContentFreezesIntoOrdinalHandles()
    {
        var builder = new ContentRegistryBuilder();
        builder.Declare(Declare("stone", ContentKind.Voxel));
        builder.Declare(Declare("axe"));
        var registry = builder.BuildAndFreeze();

        // Handle N is the Nth key in ordinal order, and the frozen builder takes nothing more.
        Assert.Equal(1U, registry.Resolve(Key("axe")).Value);
        Assert.True(registry.TryResolve(Key("stone"), out var stone));
        Assert.Equal(ContentKind.Voxel, registry.GetDeclaration(stone).Kind);
        Assert.False(registry.TryResolve(Key("missing"), out _));
        // Where TryResolve returns false, Resolve throws KeyNotFoundException for the same missing
        // key.
        Assert.Throws<KeyNotFoundException>(() => registry.Resolve(Key("missing")));
        Assert.Equal(ContentRegistryError.Frozen,
            Assert.Throws<ContentRegistryException>(() => builder.Declare(Declare("late"))).Code);
    }

    [Fact]
    public void ADuplicateKeyIsRefused()
    {
        var builder = new ContentRegistryBuilder();
        builder.Declare(Declare("axe"));
        // The key alone decides a duplicate: a different kind does not get past it.
        Assert.Equal(ContentRegistryError.DuplicateKey,
            Assert.Throws<ContentRegistryException>(() => builder.Declare(Declare("axe", ContentKind.Voxel))).Code);
    }

    [Fact]
    public void ContractsNeedASupportedSchemaOrAMigrationPath()
    {
        var manifests = new[] { new WorldPackManifest(Key("pack"), new SemanticVersion(1, 0, 0)) };
        var schemas = new ContentSchemaCatalog();
        // Item supports schema 2 only, so in the checks below 1 is older and 3 is newer.
        schemas.Register(ContentKind.Item, 2);

        var valid = ContentContractValidator.Validate(manifests, new[] { Declare("axe", schema: 2) }, schemas);
        Assert.True(valid.IsValid);
        // A valid result carries a nonzero mapping hash.
        Assert.False(valid.MappingHash.IsZero);

        // An older schema needs a migration; a newer one is never accepted.
        var old = ContentContractValidator.Validate(manifests, new[] { Declare("axe", schema: 1) }, schemas);
        Assert.Equal("content.migration_missing", Assert.Single(old.Issues).Code);
        var future = ContentContractValidator.Validate(manifests, new[] { Declare("axe", schema: 3) }, schemas);
        Assert.Equal("content.future_schema", Assert.Single(future.Issues).Code);

        var migrations = new ContentMigrationRegistryBuilder();
        // An Item step from schema 1 is enough for schema 1 declarations to pass against a catalog
        // at 2.
        migrations.Register(new ContentMigrationStep(ContentKind.Item, 1, payload => payload));
        Assert.True(ContentContractValidator.Validate(manifests, new[] { Declare("axe", schema: 1) }, schemas, migrations.BuildAndFreeze()).IsValid);

        // The default catalog holds every kind once, aliases included.
        Assert.True(ContentContractValidator.Validate(manifests, new[] { Declare("recipe", ContentKind.Recipe) }).IsValid);
    }

    [Fact]
    public void MigrationRunsEachStepInOrderWithoutTouchingTheSource()
    {
        var builder = new ContentMigrationRegistryBuilder();
        // Each step appends one byte. Migrating Item from 1 to 3 runs step 1 and then step 2: {1}
        // becomes {1, 2}, then {1, 2, 3}.
        builder.Register(new ContentMigrationStep(ContentKind.Item, 1, payload => payload.Append((byte)2).ToArray()));
        builder.Register(new ContentMigrationStep(ContentKind.Item, 2, payload => payload.Append((byte)3).ToArray()));
        var migrations = builder.BuildAndFreeze();
        var source = new byte[] { 1 };

        Assert.Equal(new byte[] { 1, 2, 3 }, migrations.Migrate(ContentKind.Item, 1, 3, source));
        // The source array is left as it was after migrating.
        Assert.Equal(new byte[] { 1 }, source);
        // Voxel has no registered steps, so 1 to 2 fails with MissingStep. Asking Item to go from
        // 3 down to 1 fails with DowngradeNotSupported.
        Assert.Equal(ContentMigrationError.MissingStep,
            Assert.Throws<ContentMigrationException>(() => migrations.Migrate(ContentKind.Voxel, 1, 2, source)).Code);
        Assert.Equal(ContentMigrationError.DowngradeNotSupported,
            Assert.Throws<ContentMigrationException>(() => migrations.Migrate(ContentKind.Item, 3, 1, source)).Code);
    }
}

public class WorldPackCatalogTests
{
    static readonly Hash256 Source = Hash256.Compute(new byte[] { 22 });
    static ContentKey Key(string path) => ContentKey.Parse("t:" + path);
    static readonly SemanticVersion V1 = new(1, 0, 0);

    /// <summary>
    /// Each pack declares one Item key at schema 1, so packs clash only if they name the same key.
    /// </summary>
    static WorldPackDefinition Pack(string id, SemanticVersion version, string content, params WorldPackDependency[] dependencies) =>
        new(new WorldPackManifest(Key(id), version, dependencies), new[] { new ContentDeclaration(Key(content), ContentKind.Item, 1, Source) });

    /// <summary>
    /// Accepts versions from 1.0.0 to 2.0.0, so a base pack at 2.1.0 falls outside it.
    /// </summary>
    static WorldPackDependency Needs(string id) => new(Key(id), new VersionConstraint(V1, new SemanticVersion(2, 0, 0)));

    [Fact]
    public void EnablingAPackBringsInItsDependencies()
    {
        var catalog = new WorldPackCatalog();
        catalog.Install(Pack("base", V1, "stone"));
        catalog.Install(Pack("mod", V1, "axe", Needs("base")));

        // Enabling mod brings base in. The returned set is also recorded as Active.
        var active = catalog.Enable(Key("mod"));
        Assert.Same(active, catalog.Active);
        Assert.True(active.ContainsPack(Key("base")));
        // The combined keys are axe and stone, and in ordinal order axe takes handle 1.
        Assert.Equal(1U, active.Content.Resolve(Key("axe")).Value);

        // A kept key layout places its keys first and leaves the active set alone.
        var laidOut = catalog.EnableWithKeyLayout(Key("mod"), new[] { Key("stone") });
        // With stone kept first in the layout, stone takes handle 1 instead.
        Assert.Equal(1U, laidOut.Content.Resolve(Key("stone")).Value);
        Assert.Same(active, catalog.Active);

        // An active pack, or one another pack needs, stays installed.
        Assert.Equal(WorldPackCatalogError.ActivePackInUse,
            Assert.Throws<WorldPackCatalogException>(() => catalog.Uninstall(Key("base"))).Code);
        // With nothing active, base is still needed by the installed mod, so the error changes to
        // DependencyInUse.
        catalog.Disable();
        Assert.Equal(WorldPackCatalogError.DependencyInUse,
            Assert.Throws<WorldPackCatalogException>(() => catalog.Uninstall(Key("base"))).Code);
    }

    [Fact]
    public void UnknownPacksDuplicatesAndBrokenGraphsAreRefused()
    {
        var catalog = new WorldPackCatalog();
        catalog.Install(Pack("base", new SemanticVersion(2, 1, 0), "stone"));
        catalog.Install(Pack("mod", V1, "axe", Needs("base")));
        // Installing a pack whose dependency is absent succeeds. The failure only shows when it is
        // enabled.
        catalog.Install(Pack("orphan", V1, "rope", Needs("absent")));

        Assert.Equal(WorldPackCatalogError.DuplicateInstall,
            Assert.Throws<WorldPackCatalogException>(() => catalog.Install(Pack("base", V1, "sand"))).Code);
        Assert.Equal(WorldPackCatalogError.PackNotInstalled,
            Assert.Throws<WorldPackCatalogException>(() => catalog.Enable(Key("nowhere"))).Code);
        Assert.Equal(WorldPackCatalogError.VersionMismatch,
            Assert.Throws<WorldPackCatalogException>(() => catalog.Enable(Key("mod"))).Code);
        Assert.Equal(WorldPackCatalogError.MissingDependency,
            Assert.Throws<WorldPackCatalogException>(() => catalog.Enable(Key("orphan"))).Code);
        // None of the failed enables left an active set behind.
        Assert.Null(catalog.Active);

        // Two packs declaring one key fail the enable as an invalid definition.
        var clash = new WorldPackCatalog();
        clash.Install(Pack("base", V1, "stone"));
        // Both packs declare t:stone, so enabling mod merges two declarations of one key.
        clash.Install(Pack("mod", V1, "stone", Needs("base")));
        Assert.Equal(WorldPackCatalogError.InvalidDefinition,
            Assert.Throws<WorldPackCatalogException>(() => clash.Enable(Key("mod"))).Code);
    }
}

public class CharacterTests
{
    /// <summary>
    /// Builds genes for the given indices, each with 1 as its second constructor value.
    /// </summary>
    static CharacterGene[] Genes(params int[] indices) => indices.Select(index => new CharacterGene(index, 1)).ToArray();

    /// <summary>
    /// In every group, the height range is 1500 to 1800 millimetres and the hair-style table holds
    /// only gene 3.
    /// </summary>
    static CharacterGeneGroup Group(CharacterSex sex, CharacterAge age) =>
        new(sex, age, Genes(1, 2), 1500, 1800, Genes(3), Genes(4, 5), Genes(6));

    [Fact]
    public void APersonRolledFromASeedIsAlwaysTheSameAndReadsBackFromText()
    {
        var pool = new CharacterGenePool("t:village", 1, 0, 0, 50, 10, Genes(7), Genes(8),
            new[]
            {
                Group(CharacterSex.Female, CharacterAge.Adult), Group(CharacterSex.Male, CharacterAge.Adult),
                Group(CharacterSex.Female, CharacterAge.Elder), Group(CharacterSex.Male, CharacterAge.Elder),
            });

        // Rolling seed 42 twice gives equal people.
        var person = pool.Roll(42);
        Assert.Equal(person, pool.Roll(42));
        // Only female weight and no elders: the young female group, its own tables.
        Assert.Equal(CharacterSex.Female, person.Sex);
        Assert.Equal(CharacterAge.Adult, person.Age);
        Assert.InRange(person.HeightMillimeters, 1500, 1800);
        // The skin and hair style come from single-gene tables, 7 from the pool and 3 from the
        // group, so each has only one possible value.
        Assert.Equal(7, person.Skin);
        Assert.Equal(3, person.HairStyle);
        // ToString and Parse round-trip the person, and malformed DNA text makes TryParse return
        // false.
        Assert.Equal(person, CharacterDna.Parse(person.ToString()));
        Assert.False(CharacterDna.TryParse("D1-broken", out _));
        // A pool whose key text is not a content key cannot be built.
        Assert.Throws<ArgumentException>(() => new CharacterGenePool("no key", 1, 0, 0, 50, 10, Genes(7), Genes(8), Array.Empty<CharacterGeneGroup>()));
    }

    [Fact]
    public void TheLoadoutDecidesWhereAHeldItemGoes()
    {
        // The hoe is held as an upright pole and stows on the back. The lantern has a small grip
        // and the companion role.
        var hoe = new CharacterHandItem(ContentKey.Parse("t:hoe"), CharacterGrip.UprightPole, CharacterStowPlace.Back);
        var lantern = new CharacterHandItem(ContentKey.Parse("t:lantern"), CharacterGrip.Small, role: CharacterItemRole.Companion);

        // Together these cover all four carry outcomes: in hand, stowed, put down and hidden.
        Assert.Equal(CharacterCarry.InHand, CharacterCarryRules.For(CharacterActivity.Work, lantern));
        Assert.Equal(CharacterCarry.Stowed, CharacterCarryRules.For(CharacterActivity.Walk, hoe));
        Assert.Equal(CharacterCarry.InHand, CharacterCarryRules.For(CharacterActivity.Talk, hoe));
        Assert.Equal(CharacterCarry.PutDown, CharacterCarryRules.For(CharacterActivity.Sit, lantern));
        // A default item is hidden.
        Assert.Equal(CharacterCarry.Hidden, CharacterCarryRules.For(CharacterActivity.Work, default));

        var loadout = CharacterLoadout.Empty.WithMainHand(hoe.Key);
        Assert.False(loadout.IsEmpty);
        Assert.True(CharacterLoadout.Empty.IsEmpty);
        // Clearing the main hand returns a loadout equal to Empty.
        Assert.Equal(CharacterLoadout.Empty, loadout.WithMainHand(default));
    }
}
