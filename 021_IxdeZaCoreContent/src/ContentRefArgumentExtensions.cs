/*
 * Adapters that let callers pass a ref variable to lookups whose own parameter is out; each one
 * forwards to the instance method of the same name. C# chooses an instance method only when the
 * argument modifiers match, so a call with ref reaches these, while a call with out still goes
 * straight to the instance method. The ref variable is always overwritten, even when the lookup
 * fails, because an out parameter must be assigned.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// The lookups that several parts call with a <c>ref</c> argument where the lookup writes an
/// <c>out</c> one. Each hands on to the lookup itself.
/// </summary>
public static class ContentRefArgumentExtensions
{
    public static bool TryResolve(this FrozenContentRegistry content, ContentKey key, ref ContentHandle handle)
        => content.TryResolve(key, out handle);

    public static bool TryResolveAbility(this ActiveWorldPackSet packs, ContentKey key, ref ContentHandle handle)
        => packs.TryResolveAbility(key, out handle);

    public static bool TryResolveAttribute(this ActiveWorldPackSet packs, ContentKey key, ref ContentHandle handle)
        => packs.TryResolveAttribute(key, out handle);

    public static bool TryResolveMastery(this ActiveWorldPackSet packs, ContentKey key, ref ContentHandle handle)
        => packs.TryResolveMastery(key, out handle);

    public static bool TryResolveUnlock(this ActiveWorldPackSet packs, ContentKey key, ref ContentHandle handle)
        => packs.TryResolveUnlock(key, out handle);

    public static bool TryGetMarket(this ActiveWorldPackSet packs, ContentHandle handle, ref ResolvedMarketDefinition definition)
        => packs.TryGetMarket(handle, out definition);

    public static bool TryGetAnchor(this WorldStructureBlueprint blueprint, string name, ref WorldStructureAnchor anchor)
        => blueprint.TryGetAnchor(name, out anchor);

    public static bool TryGetVoxel(this WorldStructureBlueprint blueprint, int x, int y, int z, ref ContentKey voxel)
        => blueprint.TryGetVoxel(x, y, z, out voxel);
}
