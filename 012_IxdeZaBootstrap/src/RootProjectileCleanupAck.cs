/*
 * Holds the outcome of one projectile's cleanup in readonly fields, each set once by the single
 * constructor, so a copy cannot be changed after it is made.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Whether a projectile's cleanup was acknowledged, under which capture
    /// profile, and which of its parts were retired.
    /// </summary>
    internal readonly struct RootProjectileCleanupAck
    {
        internal readonly bool Acknowledged;
        internal readonly CoreCaptureProfile Profile;
        internal readonly CoreMemoryStatus AccountCleanupStatus;
        /// <summary>
        /// The three retired flags are independent of each other and of Acknowledged, and are
        /// stored exactly as passed.
        /// </summary>
        internal readonly bool IoRetired;
        internal readonly bool PresentationRetired;
        internal readonly bool ReceiverRetired;

        /// <summary>
        /// Assigns each argument to the field of the same name, without checking them.
        /// </summary>
        internal RootProjectileCleanupAck(bool acknowledged, CoreCaptureProfile profile,
            CoreMemoryStatus accountCleanupStatus, bool ioRetired, bool presentationRetired,
            bool receiverRetired)
        {
            Acknowledged = acknowledged;
            Profile = profile;
            AccountCleanupStatus = accountCleanupStatus;
            IoRetired = ioRetired;
            PresentationRetired = presentationRetired;
            ReceiverRetired = receiverRetired;
        }
    }
}
