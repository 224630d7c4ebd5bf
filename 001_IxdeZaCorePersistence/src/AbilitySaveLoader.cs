/*
 * Defines the exception that carries an AbilitySaveError code alongside its message, and the
 * packages that pair a restored ability or inventory image with its WorldSaveRecoverySource.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

public sealed class AbilitySaveException : Exception
{
    public AbilitySaveException(AbilitySaveError code, string message, Exception? innerException = null) : base(message, innerException) => Code = code;
    public AbilitySaveError Code { get; }
}
public sealed class AbilityRestorePackage
{
    /// <summary>
    /// Because the constructor is internal, packages are created only inside this assembly. A null
    /// image throws.
    /// </summary>
    internal AbilityRestorePackage(AbilitySaveImage image, WorldSaveRecoverySource source)
    {
        Image = image ?? throw new ArgumentNullException(nameof(image));
        Source = source;
    }
    public AbilitySaveImage Image { get; }
    public WorldSaveRecoverySource Source { get; }
}

public sealed class InventoryRestorePackage
{
    internal InventoryRestorePackage(InventorySaveImage image, WorldSaveRecoverySource source) { Image = image; Source = source; }
    public InventorySaveImage Image { get; }
    public WorldSaveRecoverySource Source { get; }
}
