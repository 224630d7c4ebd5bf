using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using Xunit;

namespace IxdeZa.Tests.IsekaiStart;

public sealed class IsekaiSiteArrivalTests
{
    // A new Isekai world writes a structure only where a built cell lies under its arrival point
    // (the offline root's structure marker); a site arriving over an empty cell is skipped.
    [Fact]
    public void EveryVillageAndKingdomSiteArrivesOnABuiltCell()
    {
        var sites = new List<IsekaiStructureSite>(IsekaiStructureBlueprints.DemoSites());
        foreach (string style in IsekaiVillageBlueprints.Styles)
            sites.AddRange(IsekaiVillageBlueprints.HomeVillageSites(BuiltInWorldPackIds.GroundDimension, style));

        var overEmpty = new List<string>();
        foreach (IsekaiStructureSite site in sites)
        {
            Assert.True(site.Blueprint.TryGetAnchor(site.Options.ArrivalAnchor, out WorldStructureAnchor arrival), site.Key.Value);
            if (!site.Blueprint.Boxes.Any(box => box.Contains(arrival.X, arrival.Y - 1, arrival.Z)))
                overEmpty.Add(site.Blueprint.Key.Value);
        }
        Assert.Empty(overEmpty);
    }
}
