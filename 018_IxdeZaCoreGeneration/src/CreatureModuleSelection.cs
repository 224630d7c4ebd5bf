/*
 * Pairs a socket key with the module key chosen for it. Both keys are checked when the value is
 * built, and equality covers both. The creature phenotype sorts these values, rejects repeated
 * sockets and hashes them.
 */
namespace IxdeZa.Core.Generation;

using System;
using IxdeZa.Core.Content;

public readonly struct CreatureModuleSelection : IEquatable<CreatureModuleSelection>
{
    public CreatureModuleSelection(
        ContentKey socket,
        ContentKey module)
    {
        // A default value of this struct skips the constructor, so these checks only hold for
        // values built through it.
        if (!socket.IsValid)
        {
            throw new ArgumentException(
                "Creature module socket key must be valid.",
                nameof(socket));
        }

        if (!module.IsValid)
        {
            throw new ArgumentException(
                "Creature module key must be valid.",
                nameof(module));
        }

        Socket = socket;
        Module = module;
    }

    public ContentKey Socket { get; }

    public ContentKey Module { get; }

    /// <summary>
    /// Two selections for the same socket with different modules are unequal here, but the
    /// phenotype still rejects them as a repeated socket.
    /// </summary>
    public bool Equals(CreatureModuleSelection other) =>
        Socket == other.Socket && Module == other.Module;

    public override bool Equals(object? obj) =>
        obj is CreatureModuleSelection other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(Socket, Module);

    public static bool operator ==(
        CreatureModuleSelection left,
        CreatureModuleSelection right) => left.Equals(right);

    public static bool operator !=(
        CreatureModuleSelection left,
        CreatureModuleSelection right) => !left.Equals(right);
}
