using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Protocol and compatibility profiles for ixdeza multi-dimensional networking.
    /// </summary>
    public static class IxdeZaDimensionProtocol
    {
        /// <summary>
        /// Explicit protocol version for dimensional server/client world boundaries.
        /// </summary>
        public static readonly NetworkProtocolVersion Version = new NetworkProtocolVersion(3, 0);
        /// <summary>
        /// Kept separately from Version and must stay equal to its (3, 0).
        /// </summary>
        public const ushort ProtocolMajor = 3;
        public const ushort ProtocolMinor = 0;

        /// <summary>
        /// Creates a deterministic session compatibility profile using the canonical ixdeza protocol version.
        /// </summary>
        public static SessionCompatibility CreateCompatibility(
            ContentKey gamePackId,
            SemanticVersion gamePackVersion,
            Hash256 packSetHash,
            Hash256 mappingHash,
            Hash256 contentHash
        )
        {
            // Always uses this file's Version. Callers cannot supply a different protocol version.
            return new SessionCompatibility(
                Version,
                gamePackId,
                gamePackVersion,
                packSetHash,
                mappingHash,
                contentHash
            );
        }
    }
}
