/*
 * Holds one fixed native execution contract as a singleton. A canonical UTF-8 text block is hashed
 * once into a digest. Callers check a producer family, codec and semantics version against the
 * constants, and a stable chunk image is decoded only after that check passes.
 */
using System;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class NativeExecutionContractV1
    {
        public const string ProducerFamily = "VoxelPlayNative";
        public const string Codec = "WNXC/1";
        public const uint SemanticsVersion = 1;
        private readonly byte[] _canonical = Encoding.UTF8.GetBytes(
            "NativeExecutionContractV1\nproducer=VoxelPlayNative\ncodec=WNXC/1\nsemantics=1\nprivate-protocol=3\nmutation-writes=stable-key-v1\nmutation-preflight=full-image-intent-v1\n");
        public static NativeExecutionContractV1 Instance { get; } = new NativeExecutionContractV1();
        private NativeExecutionContractV1()
        {
            // The field initializer for _canonical runs before this body, so the bytes exist when
            // hashed.
            Digest = Hash256.Compute(_canonical);
        }

        public byte[] CanonicalBytes()
        {
            // Returns a copy so callers cannot change the bytes behind Digest.
            return (byte[])_canonical.Clone();
        }

        public Hash256 Digest { get; }

        public void RequireCompatible(string producerFamily, string codec, uint semantics)
        {
            // Ordinal comparison treats any case difference as a mismatch, and all three values
            // must match.
            if (!string.Equals(producerFamily, ProducerFamily, StringComparison.Ordinal) ||
                !string.Equals(codec, Codec, StringComparison.Ordinal) ||
                semantics != SemanticsVersion)
            {
                throw new System.IO.InvalidDataException("Native execution producer, codec or semantics is unsupported.");
            }
        }

        public VoxelPlay4ChunkCodec.StableChunkImage DecodeStable(
            string producerFamily,
            string codec,
            uint semantics,
            byte[] payload)
        {
            // Throws before the payload is read if the contract does not match.
            RequireCompatible(producerFamily, codec, semantics);
            return VoxelPlay4ChunkCodec.DecodeStable(payload);
        }
    }
}
