/*
 * Checks that an item catalog page narrows by text search and by whether an item can be placed as
 * a block. `Catalog()` declares three items with a stack size of 64 and binds only the brick item
 * to a voxel, so the brick is the single placeable entry. It also supplies a display-name lookup.
 */
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Tests.Simulation;
using IxdeZa.UI;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class ItemCatalogTests
    {
        internal static IxdeZaItemCatalogProjection Catalog()
        {
            ActiveWorldPackSet pack = TestPack.Enable(
                TestPack.Declare("item/bread", ContentKind.Item), TestPack.Declare("item/brick", ContentKind.Item),
                TestPack.Declare("item/bow", ContentKind.Item), TestPack.Declare("voxel/brick", ContentKind.Voxel));
            var items = new ItemCatalogBuilder();
            foreach (string path in new[] { "item/bread", "item/brick", "item/bow" }) items.Declare(new ItemCatalogEntry(pack.Handle(path), 64));
            var blocks = new ItemBlockCatalogBuilder();
            blocks.Declare(new ItemBlockBinding(pack.Handle("item/brick"), pack.Handle("voxel/brick"), 64));
            string[] names = { "Rye bread", "Red brick", "Short bow" };
            return new IxdeZaItemCatalogProjection(items.BuildAndFreeze(pack.Content), pack.Content, blocks.BuildAndFreeze(pack.Content),
                key => names[new[] { "item/bread", "item/brick", "item/bow" }.ToList().IndexOf(key.Value.Substring(2))]);
        }

        [Fact]
        public void ASearchAndThePlaceableFilterNarrowThePage()
        {
            IxdeZaItemCatalogProjection catalog = Catalog();

            Assert.Equal(3, catalog.GetPage("", 0, 18).MatchingCount);
            // "br" keeps two of the three entries. Both sides are sorted, so page order is not
            // part of the check.
            Assert.Equal(new[] { "Rye bread", "Red brick" }.OrderBy(n => n), catalog.GetPage("br", 0, 18).Items.Select(i => i.DisplayText).OrderBy(n => n));
            // Only the brick has an `ItemBlockBinding`, so the `Placeable` filter leaves exactly
            // one item. `NonPlaceable` leaves the other two.
            IxdeZaItemCatalogItemView brick = Assert.Single(catalog.GetPage("", 0, 18, IxdeZaItemCatalogFilter.Placeable).Items);
            Assert.Equal("Red brick", brick.DisplayText);
            Assert.Equal(2, catalog.GetPage("", 0, 18, IxdeZaItemCatalogFilter.NonPlaceable).MatchingCount);
        }
    }
}
