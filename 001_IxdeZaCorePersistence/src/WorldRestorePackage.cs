using System;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Pairs a decoded world image with the recovery source it was loaded from. The constructor is
    /// internal, so only this assembly creates these.
    /// </summary>
    public sealed class WorldRestorePackage
    {
        internal WorldRestorePackage(WorldSaveImage image, WorldSaveRecoverySource source)
        {
            Image = image ?? throw new ArgumentNullException(nameof(image));
            Source = source;
        }

        public WorldSaveImage Image { get; }
        public WorldSaveRecoverySource Source { get; }
    }
}
