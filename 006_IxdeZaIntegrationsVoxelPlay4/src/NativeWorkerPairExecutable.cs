using System;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Names one executable of the worker pair: an already-defined role and the
    /// payload-relative path of that executable.
    /// </summary>
    public sealed class NativeWorkerPairExecutable
    {
        public NativeWorkerPairRole Role { get; }
        public string RelativePath { get; }

        public NativeWorkerPairExecutable(NativeWorkerPairRole role, string relativePath)
        {
            // The role is checked before the path, so an unknown role is reported even when the
            // path is also invalid.
            if (!NativeWorkerPairManifest.IsKnownRole(role)) throw new ArgumentOutOfRangeException(nameof(role));
            NativeWorkerPairFileEntry.ValidateRelativePath(relativePath, nameof(relativePath));
            Role = role;
            RelativePath = relativePath;
        }
    }
}
