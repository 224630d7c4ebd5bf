/*
 * Permanent unlock results numbered 1 to 5; the default of zero matches none.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public enum PermanentUnlockResultStatus : byte
{
    Granted = 1, AlreadyUnlocked, UnknownUnlock, InvalidOwner, RevisionMismatch
}
