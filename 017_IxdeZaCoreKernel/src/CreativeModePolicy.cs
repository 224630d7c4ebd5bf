/*
 * Decides whether a creative operation may run, given the world's gameplay mode and the capability
 * flags granted to the caller. The arguments are checked before the mode, so a malformed mode, an
 * unknown flag bit or an unknown operation gets its own Invalid result even in Standard mode.
 * Example: PlaceBlock in Creative mode with Fly | Build returns Allowed, and in Standard mode it
 * returns RequiresCreativeMode.
 */
namespace IxdeZa.Core.Kernel;
#pragma warning disable CS8618, CS8632
/// <summary>
/// Checks whether a gameplay mode and the supplied current grants permit a creative operation.
/// </summary>
public static class CreativeModePolicy
{
    public static CreativeModeDecision Evaluate(
        WorldGameplayMode mode,
        CreativeCapabilities currentGrants,
        CreativeOperation operation)
    {
        if (mode != WorldGameplayMode.Standard &&
            mode != WorldGameplayMode.Creative)
            return CreativeModeDecision.InvalidMode;
        const CreativeCapabilities KnownFlags =
            CreativeCapabilities.GrantItems |
            CreativeCapabilities.RemoveItems |
            CreativeCapabilities.ClearInventory |
            CreativeCapabilities.Build |
            CreativeCapabilities.Fly |
            CreativeCapabilities.Invulnerable;
        // Any bit outside the six known flags makes the whole request invalid, even when the
        // required bit is present.
        if ((currentGrants & ~KnownFlags) != 0)
            return CreativeModeDecision.InvalidCapabilities;

        CreativeCapabilities required;
        switch (operation)
        {
            case CreativeOperation.GrantItems:
                required = CreativeCapabilities.GrantItems;
                break;
            case CreativeOperation.RemoveItems:
                required = CreativeCapabilities.RemoveItems;
                break;
            case CreativeOperation.ClearInventory:
                required = CreativeCapabilities.ClearInventory;
                break;
            // All three block operations need the same Build capability.
            case CreativeOperation.PlaceBlock:
            case CreativeOperation.BreakBlock:
            case CreativeOperation.PickBlock:
                required = CreativeCapabilities.Build;
                break;
            case CreativeOperation.Fly:
                required = CreativeCapabilities.Fly;
                break;
            case CreativeOperation.IgnoreDamage:
                required = CreativeCapabilities.Invulnerable;
                break;
            default:
                return CreativeModeDecision.InvalidOperation;
        }

        // The mode is checked before the grants, so Standard mode returns RequiresCreativeMode
        // even when the needed capability is held.
        if (mode != WorldGameplayMode.Creative)
            return CreativeModeDecision.RequiresCreativeMode;
        // Every required bit must be set; extra grants do no harm.
        if ((currentGrants & required) != required)
            return CreativeModeDecision.MissingCapability;
        return CreativeModeDecision.Allowed;
    }
}
#pragma warning restore CS8618, CS8632
