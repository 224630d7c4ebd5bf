/*
 * Pairs a progression save image with the recovery source it came from; the image is required,
 * while the source is stored as given.
 */
using System;

namespace IxdeZa.Core.Persistence
{
    public sealed class ProgressionRestorePackage
    {
        internal ProgressionRestorePackage(ProgressionSaveImage image, WorldSaveRecoverySource source)
        {
            Image=image ?? throw new ArgumentNullException(nameof(image));
            Source=source;
        }

        public ProgressionSaveImage Image{get;}
        public WorldSaveRecoverySource Source{get;}
    }
}
