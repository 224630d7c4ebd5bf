using System;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>The engine's height cache is outside the profile that cold preparation admits.</summary>
    internal sealed class NativeRootColdHeightProfileException : NotSupportedException
    {
        internal NativeRootColdHeightProfileException(string reason)
            : base("UnsupportedGenerationAdmission: cold height column: " + reason)
        {
        }
    }
}
