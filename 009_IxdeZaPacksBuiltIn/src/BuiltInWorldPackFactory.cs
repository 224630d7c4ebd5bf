/*
 * Builds the built-in world pack definitions, installs them into a new catalog and enables one of
 * them. CreateDefinitions checks the sample voxel hash and then builds the packs in a fixed order.
 * CreateCatalog installs them in that same order. Activate builds a fresh catalog on every call,
 * so catalogs are never shared between calls. Gameplay packs built through CreateGameplayManifest
 * depend on the Basic pack. Hand-written content hashes come from descriptor text passed through
 * SourceHash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

public static partial class BuiltInWorldPackFactory
{
    private static readonly SemanticVersion VersionOne = SemanticVersion.Parse("1.0.0");
    /// <summary>
    /// Version range bounded by 1.0.0 and 2.0.0 that CreateGameplayManifest requires of the Basic
    /// pack.
    /// </summary>
    private static readonly VersionConstraint FoundationVersion = new(SemanticVersion.Parse("1.0.0"), SemanticVersion.Parse("2.0.0"));
    public static WorldPackCatalog CreateCatalog(Hash256 sampleVoxelSourceHash)
    {
        WorldPackCatalog catalog = new();
        IReadOnlyList<WorldPackDefinition> definitions = CreateDefinitions(sampleVoxelSourceHash);
        for (int index = 0; index < definitions.Count; index++) catalog.Install(definitions[index]);
        return catalog;
    }
    public static IReadOnlyList<WorldPackDefinition> CreateDefinitions(Hash256 sampleVoxelSourceHash)
    {
        // The check runs before any pack is built, so a zero hash fails without creating anything.
        if (sampleVoxelSourceHash.IsZero) throw new ArgumentException("Sample voxel source hash must be non-zero.", nameof(sampleVoxelSourceHash));
        // CreateCatalog installs the packs in this array order: foundation first, then the content
        // pack, survival and isekai.
        return new WorldPackDefinition[] { CreateFoundation(sampleVoxelSourceHash), BuiltInContentCatalog.CreatePack(), CreateSurvival(), CreateIsekai() };
    }
    public static ActiveWorldPackSet Activate(IxdeZaBuiltInPack pack, Hash256 sampleVoxelSourceHash)
    {
        WorldPackCatalog catalog = CreateCatalog(sampleVoxelSourceHash);
        // BuiltIn is matched before the IsDefined check. Isekai maps to the Isekai pack, and every
        // other defined value falls through to Survival.
        if (pack == IxdeZaBuiltInPack.BuiltIn) return catalog.Enable(BuiltInWorldPackIds.Basic);
        if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack)) throw new ArgumentOutOfRangeException(nameof(pack));
        return catalog.Enable(pack == IxdeZaBuiltInPack.Isekai ? BuiltInWorldPackIds.Isekai : BuiltInWorldPackIds.Survival);
    }
    private static WorldPackDefinition CreateFoundation(Hash256 sourceHash)
    {
        WorldPackManifest manifest = new(BuiltInWorldPackIds.Foundation, VersionOne);
        ContentDeclaration voxel = new(BuiltInWorldPackIds.SampleVoxel, ContentKind.Voxel, 1, sourceHash);
        // The item shares the voxel's source hash and lists the sample voxel as its dependency
        // before Apply adjusts it.
        ContentDeclaration item = BuiltInNativeItemDefinitions.Apply(new ContentDeclaration(BuiltInWorldPackIds.SampleItem, ContentKind.Item, 1, sourceHash, new[] { BuiltInWorldPackIds.SampleVoxel }));
        LocalizationTableDefinition[] tables = BuiltInLocalizationCatalog.CreateIxdeZaTables();
        // Only the first two localization tables get their own declarations, so
        // CreateIxdeZaTables must return at least two. All tables are still passed to the
        // definition whole.
        List<ContentDeclaration> declarations = new() { voxel, item, LocalizationDeclaration(tables[0]), LocalizationDeclaration(tables[1]) };
        // Further source items are appended after the four fixed declarations, so those four keep
        // the first positions.
        BuiltInNativeItemDefinitions.AppendSourceItems(declarations);
        return new WorldPackDefinition(manifest, declarations, localizationTables: tables);
    }
    private static WorldPackDefinition CreateSurvival()
    {
        WorldCombatProfile combat = BuiltInGameplayDataTables.GetCombatProfile(ContentKey.Parse("survival:combat/default"));
        WorldPackManifest manifest = CreateGameplayManifest(BuiltInWorldPackIds.Survival, SemanticVersion.Parse("1.1.0"));
        // The descriptor texts repeat the numbers given to WorldStatDefinition and
        // WorldActionDefinition below. Editing those numbers leaves the hashes unchanged unless
        // this text is edited to match.
        Hash256 staminaDescriptor = SourceHash("survival:stamina|0|100|100");
        Hash256 sprintDescriptor = SourceHash("survival:sprint|survival:stamina|-10|10");
        ContentDeclaration stamina = new(BuiltInWorldPackIds.Stamina, ContentKind.Stat, 1, staminaDescriptor);
        ContentDeclaration sprint = new(BuiltInWorldPackIds.Sprint, ContentKind.Action, 1, sprintDescriptor, new[] { BuiltInWorldPackIds.Stamina });
        IReadOnlyList<CraftingRecipeDefinition> recipes = BuiltInGameplayDataTables.CreateSurvivalCraftingRecipes();
        List<ContentDeclaration> declarations = new() { stamina, sprint, combat.CreateDeclaration() };
        // Each recipe gets its own declaration here, and the whole list is also passed to the
        // definition as craftingRecipes.
        for (int index = 0; index < recipes.Count; index++) declarations.Add(BuiltInCraftingContent.CreateDeclaration(recipes[index]));
        AddTableContent(declarations);
        return new WorldPackDefinition(manifest, declarations,
            new[] { new WorldStatDefinition(BuiltInWorldPackIds.Stamina, 0, 100, 100) },
            new[] { new WorldActionDefinition(BuiltInWorldPackIds.Sprint, BuiltInWorldPackIds.Stamina, -10, 10) },
            craftingRecipes: recipes, combatProfile: combat);
    }
    private static void AddIsekaiVoxelPair(ICollection<ContentDeclaration> declarations, ContentKey voxelKey, ContentKey itemKey, string descriptor)
    {
        // For a descriptor "moss", the text hashed is
        // "ixdeza.builtin-pack.v1|isekai:voxel-palette/moss|v1". The voxel and its item share that
        // hash.
        Hash256 sourceHash = SourceHash("isekai:voxel-palette/" + descriptor + "|v1");
        declarations.Add(new ContentDeclaration(voxelKey, ContentKind.Voxel, 1, sourceHash));
        // The item declares its voxel as a dependency, so each pair is added voxel first.
        declarations.Add(new ContentDeclaration(itemKey, ContentKind.Item, 1, sourceHash, new[] { voxelKey }));
    }
    private static void AddIsekaiNaturalVoxel(ICollection<ContentDeclaration> declarations, ContentKey voxelKey)
    {
        declarations.Add(IsekaiNativeVoxelDefinitions.Declaration(voxelKey));
    }
    /// <summary>
    /// Every manifest made here carries one dependency: the Basic pack within FoundationVersion.
    /// </summary>
    public static WorldPackManifest CreateGameplayManifest(ContentKey id, SemanticVersion version)
        => new(id, version, new[] { new WorldPackDependency(BuiltInWorldPackIds.Basic, FoundationVersion) });
    /// <summary>
    /// The prefix keeps these hashes apart from other inputs. For example, the sprint descriptor
    /// hashes the UTF-8 text "ixdeza.builtin-pack.v1|survival:sprint|survival:stamina|-10|10".
    /// Editing the prefix changes every built-in source hash.
    /// </summary>
    private static Hash256 SourceHash(string descriptor) => Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza.builtin-pack.v1|" + descriptor));
    /// <summary>
    /// The declaration reuses the table's own key and source hash at version 1.
    /// </summary>
    private static ContentDeclaration LocalizationDeclaration(LocalizationTableDefinition table)
        => new(table.Key, ContentKind.Localization, 1, table.SourceHash);
}
