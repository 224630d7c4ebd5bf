/*
 * Publishes a read-only list of station content keys whose only entry is the forge voxel.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

public static class IsekaiWorkstationContent
{
    public static readonly IReadOnlyList<ContentKey> HoldingStations = [BuiltInWorldPackIds.ForgeVoxel];
}
