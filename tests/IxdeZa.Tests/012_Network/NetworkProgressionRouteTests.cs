/*
 * Checks that the network progression route lets a new owner submit again after the owner changes
 * mid-request, and rejects the old owner's late completion.
 */
using System;
using IxdeZa.Bootstrap;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Tests.Simulation;
using IxdeZa.UI;
using Xunit;

namespace IxdeZa.Tests.BootstrapNetwork;

public sealed class NetworkProgressionRouteTests
{
    [Fact]
    public void ANewOwnerInTheSameSessionCanSubmitAgain()
    {
        ActiveWorldPackSet pack = TestPack.Enable();
        // The transport's delegate returns 1, then 2, and so on, one higher on each call.
        ulong next = 0;
        var route = new IxdeZaNetworkCharacterProgressionClientRoute(pack, new EntityId(1),
            new IxdeZaNetworkCharacterProgressionTransport(pack, _ => ++next), 1, () => true);
        Assert.Equal(IxdeZaPlayerUiSubmissionStatus.Accepted,
            route.Execute(IxdeZaCharacterProgressionAction.RetrainAttributes(0)));

        // The owner changes while the request is pending; the old owner's completion is foreign now.
        Assert.True(route.ObserveSessionGeneration(1, new EntityId(2)));
        // This completion carries id 1 and names entity 1, the replaced owner, so it is refused.
        Assert.False(route.ObserveCompletion(1, new ProgressionSnapshot(new EntityId(1), 1,
            Array.Empty<QuestProgressEntry>(), Array.Empty<ContentHandle>(), Array.Empty<ReputationEntry>())));

        // Accepted again, so the old owner's unfinished request does not block the new owner.
        Assert.Equal(IxdeZaPlayerUiSubmissionStatus.Accepted,
            route.Execute(IxdeZaCharacterProgressionAction.RetrainAttributes(0)));
    }
}
