/*
 * Tests the hotbar and dropped-item presenters and the localization service. The presenters push
 * view models into a recording screen whose log shows exactly which calls reached the view. The
 * localization tests resolve and format messages from a pack holding a Vietnamese and an English
 * table. They collect every diagnostic the service reports and compare the full list.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using Xunit;

namespace IxdeZa.Tests.Presentation;

public class HotbarAndDropPresentationTests
{
    /// <summary>
    /// Records each view call as a short string, so a test can compare the exact sequence and
    /// arguments of renders, replacements, spawns and removals.
    /// </summary>
    sealed class Screen : IHotbarView, IDroppedItemView
    {
        public readonly List<string> Shown = new();
        public void Render(HotbarViewModel model) => Shown.Add("hotbar " + model.Slots.Count);
        public void Replace(DroppedItemSetViewModel model) => Shown.Add("drops " + model.Items.Count);
        public void Spawn(DroppedItemViewModel model, ulong setRevision) => Shown.Add("spawn " + model.Entity.Value + " @" + setRevision);
        public void Remove(EntityId entity, ulong setRevision) => Shown.Add("remove " + entity.Value + " @" + setRevision);
    }

    static readonly EntityId Player = new(7);
    static readonly ContentHandle Torch = new(3);

    [Fact]
    public void TheHotbarShowsItsSlotsAndTheSelection()
    {
        var inventories = new InventoryStore();
        // The hotbar view later reports 3 slots, which matches the last argument here.
        inventories.Create(Player, 6, 3);
        Assert.True(inventories.TryAdd(Player, 0, new ItemStack(Torch, 5), 64, out var inventory, out _));
        // Selecting hotbar slot 2 needs the revision returned by the add, so the two edits apply
        // in order. The selection then shows as the third slot being the only one selected.
        Assert.True(inventories.TrySelectHotbar(Player, inventory.Revision, 2, out inventory, out _));
        var screen = new Screen();

        var model = new HotbarPresenter(screen).Present(inventory);
        Assert.Equal(new[] { "hotbar 3" }, screen.Shown);
        Assert.Equal(Torch, model.Slots[0].Item);
        Assert.Equal(5, model.Slots[0].Quantity);
        Assert.True(model.Slots[1].IsEmpty);
        Assert.Equal(new[] { false, false, true }, model.Slots.Select(slot => slot.IsSelected));
    }

    [Fact]
    public void OnlyAppliedDropChangesReachTheView()
    {
        var drops = new DroppedItemStore();
        var here = new VoxelAddress(new ChunkCoord(0, 0, 0), 1);
        drops.Spawn(new EntityId(40), new ItemStack(Torch, 1), here);
        var screen = new Screen();
        var presenter = new DroppedItemPresenter(screen);

        // The snapshot holds the one spawned drop at revision 1, so the view receives a single
        // full replace with one item.
        var model = presenter.Present(drops.CaptureSnapshot());
        Assert.Equal(1UL, model.Revision);
        var row = new DroppedItemSnapshot(new EntityId(41), 0, new ItemStack(Torch, 2), here);
        // This delta moves the store from revision 1 to 2. It is applied and presented twice, and
        // the log shows only the first result reached the view.
        var spawn = new DroppedItemDelta(1, 2, DroppedItemDeltaKind.Spawned, row);
        presenter.Present(spawn, drops.Apply(spawn));
        presenter.Present(spawn, drops.Apply(spawn));
        // The removal continues from revision 2 to 3, after the one accepted spawn, so it reaches
        // the view tagged @3.
        var remove = new DroppedItemDelta(2, 3, DroppedItemDeltaKind.Removed, row);
        presenter.Present(remove, drops.Apply(remove));

        // The repeated spawn came back stale and was not shown.
        Assert.Equal(new[] { "drops 1", "spawn 41 @2", "remove 41 @3" }, screen.Shown);
    }
}

public class LocalizationTests
{
    static readonly ContentKey Greeting = ContentKey.Parse("t:msg/greeting"), Farewell = ContentKey.Parse("t:msg/farewell");

    /// <summary>
    /// Installs and enables a pack whose only content is two localization tables. The Vietnamese
    /// table has both messages and the English table only the greeting, which is what sends an
    /// English Farewell lookup to the fallback.
    /// </summary>
    static ActiveWorldPackSet Pack()
    {
        var tables = new[]
        {
            new LocalizationTableDefinition(ContentKey.Parse("t:text/vi"), LocaleId.Parse("vi-VN"), new[]
            {
                new LocalizationEntryDefinition(Greeting, "Chào {name}, {count} lần"),
                new LocalizationEntryDefinition(Farewell, "Tạm biệt"),
            }),
            new LocalizationTableDefinition(ContentKey.Parse("t:text/en"), LocaleId.Parse("en-US"), new[]
            {
                new LocalizationEntryDefinition(Greeting, "Hello {name}, {{{count}}} times"),
            }),
        };
        // A table is declared with its own source hash, so its text is what the pack declared.
        var definition = new WorldPackDefinition(
            new WorldPackManifest(ContentKey.Parse("t:pack"), new SemanticVersion(1, 0, 0)),
            tables.Select(table => new ContentDeclaration(table.Key, ContentKind.Localization, 1, table.SourceHash)),
            localizationTables: tables);
        var catalog = new WorldPackCatalog();
        catalog.Install(definition);
        return catalog.Enable(definition.Manifest.Id);
    }

    [Fact]
    public void MessagesResolveAndFormatInTheRequestedLocale()
    {
        var reports = new List<LocalizationDiagnosticKind>();
        var english = new LocalizationService(Pack(), LocaleId.Parse("en-US"), diagnostic => reports.Add(diagnostic.Kind));

        Assert.Equal("Hello {name}, {{{count}}} times", english.Resolve(Greeting));
        // Resolve returns the raw text, while Format substitutes arguments and turns doubled
        // braces into literal ones. For example, {{{count}}} with count 3 becomes {3}.
        Assert.Equal("Hello Ana, {3} times", english.Format(Greeting, new Dictionary<string, object?> { ["name"] = "Ana", ["count"] = 3 }));
        // A message English lacks falls back to the project default, reported once.
        Assert.Equal("Tạm biệt", english.Resolve(Farewell));
        // The repeated lookup returns the same fallback text but adds no second diagnostic, so the
        // list still holds one entry.
        Assert.Equal("Tạm biệt", english.Resolve(Farewell));
        Assert.Equal(new[] { LocalizationDiagnosticKind.FallbackUsed }, reports);
    }

    [Fact]
    public void MissingKeysAndArgumentsAreMarkedNotThrown()
    {
        var reports = new List<LocalizationDiagnosticKind>();
        var vietnamese = new LocalizationService(Pack(), LocaleId.Parse("vi-VN"), diagnostic => reports.Add(diagnostic.Kind));
        var unknown = ContentKey.Parse("t:msg/unknown");

        // An unknown key resolves and formats to its own key text instead of throwing. The two
        // calls together produce a single MissingTranslation report.
        Assert.Equal("t:msg/unknown", vietnamese.Resolve(unknown));
        Assert.Equal("t:msg/unknown", vietnamese.Format(unknown, null));
        // name is absent and count is present but null, so the two placeholders are marked
        // differently: ⟦name?⟧ for the missing argument and ⟦count!⟧ for the invalid one. Each
        // adds its own diagnostic.
        Assert.Equal("Chào ⟦name?⟧, ⟦count!⟧ lần", vietnamese.Format(Greeting, new Dictionary<string, object?> { ["count"] = null }));
        Assert.Equal(new[]
        {
            LocalizationDiagnosticKind.MissingTranslation,
            LocalizationDiagnosticKind.MissingFormatArgument,
            LocalizationDiagnosticKind.InvalidFormatArgument,
        }, reports);
        // A default key is the one input that throws instead of being marked.
        Assert.Throws<ArgumentException>(() => vietnamese.Resolve(default));
    }
}
