/*
 * Adds a constructor that first runs the shared constructor with the same limits, then validates
 * and adds each definition held by an owned input bank.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed partial class TimedProjectileItemAuthority
{
    /// <summary>Builds the producer from the definitions an owned input bank holds, in bank order.</summary>
    private TimedProjectileItemAuthority(
        ActiveWorldPackSet pack,
        InventoryStore inventories,
        AbilityAuthority actors,
        ContentHandle health,
        TimedProjectileOwnedInputBank inputBank,
        int maximumItemDefinitions,
        ITimedProjectileLaunchQuery world,
        int maximumProjectiles,
        uint ticksPerSecond,
        int maximumMotionSteps)
        : this(pack, inventories, actors, health, maximumItemDefinitions, world, maximumProjectiles, ticksPerSecond, maximumMotionSteps)
    {
        if (inputBank is null) throw new ArgumentNullException(nameof(inputBank));
        for (int index = 0; index < inputBank.DefinitionCount; index++)
        {
            // A definition that cannot be read is taken to mean the bank is being used off its
            // owning thread. Construction is then abandoned with an exception rather than
            // finishing with only some definitions.
            if (!inputBank.TryGetDefinition(index, out TimedProjectileItemDefinition item))
                throw new InvalidOperationException("Owned input definitions are not readable on this thread.");
            ValidateAndAddItemDefinition(pack, in item, maximumItemDefinitions);
        }
    }
}
