/*
 * Builds and checks the fixed 120-byte header that frames the V2 control messages. Every encoder
 * goes through Encode with a kind, a direction (0 for requests, 1 for replies), the session
 * digest, the epoch, an argument and a 32-byte digest. Every decoder goes through TryHeader, which
 * rejects bad framing. It then compares the fields with the expected session identity, returning
 * false instead of throwing on any mismatch.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The V2 control messages, one frame each: Hello (kind 1) and its reply (2), Shutdown (6) and
    /// its reply (7). Header as in the transfer frames: magic 0, version 4, direction 6, kind 7,
    /// header length 12, session 16 to 47, epoch 48, argument 56, digest 88 to 119; the Hello
    /// request carries the canonical session identity as its body.
    /// </summary>
    internal static class NativeTemplateProtocolV2
    {
        private const uint Magic = 0x324C4857u; // "WHL2" on little-endian storage.
        private const int HeaderBytes = 120;
        private const byte HelloRequest = 1, HelloReply = 2, ShutdownRequest = 6, ShutdownReply = 7;

        internal static byte[] EncodeHelloRequest(NativeTemplateSessionIdentityV2 identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            byte[] body = identity.CanonicalBytes();
            // The digest slot holds the hash of the body, which the receiver recomputes to check
            // the body.
            return Encode(HelloRequest, 0, identity.SessionDigest, identity.Epoch, 0, Hash256.Compute(body), body);
        }

        internal static bool TryDecodeHelloRequest(byte[] frame, Guid launchNonce, ulong epoch, Hash256 ownManifest,
            NativeTemplateExecutionContractV2 expected, out NativeTemplateSessionIdentityV2 identity)
        {
            identity = null;
            // A request without a body, or with a nonzero argument, fails before anything is
            // copied.
            if (expected == null || !TryHeader(frame, HelloRequest, 0, out Hash256 session, out ulong frameEpoch,
                out ulong argument, out Hash256 digest) || argument != 0 || frame.Length == HeaderBytes)
                return false;
            byte[] body = new byte[frame.Length - HeaderBytes];
            Buffer.BlockCopy(frame, HeaderBytes, body, 0, body.Length);
            NativeTemplateSessionIdentityV2 decoded;
            if (Hash256.Compute(body) != digest || !NativeTemplateSessionIdentityV2.TryDecodeCanonical(body, out decoded))
                return false;
            // The decoded identity must agree with its own header, with the receiver's expected
            // epoch and launch nonce, with the receiver's build manifest and with the expected
            // execution contract.
            if (decoded.SessionDigest != session || decoded.Epoch != frameEpoch || decoded.Epoch != epoch ||
                decoded.Nonce != launchNonce || decoded.BuildManifestDigest != ownManifest ||
                decoded.ExecutionDigest != expected.Digest)
                return false;
            identity = decoded;
            return true;
        }

        internal static byte[] EncodeHelloReply(NativeTemplateSessionIdentityV2 identity, Hash256 ownManifest)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            // The reply's digest slot carries the replier's manifest rather than a body hash, and
            // the reply has no body.
            return Encode(HelloReply, 1, identity.SessionDigest, identity.Epoch, 0, ownManifest, null);
        }

        internal static bool TryDecodeHelloReply(byte[] frame, NativeTemplateSessionIdentityV2 identity)
        {
            // The reply is accepted only if the manifest in its digest slot equals the manifest
            // recorded in the identity.
            return identity != null && frame != null && frame.Length == HeaderBytes &&
                   TryHeader(frame, HelloReply, 1, out Hash256 session, out ulong epoch, out ulong argument, out Hash256 manifest) &&
                   session == identity.SessionDigest && epoch == identity.Epoch && argument == 0 &&
                   manifest == identity.BuildManifestDigest;
        }

        internal static byte[] EncodeShutdownRequest(NativeTemplateSessionIdentityV2 identity, ulong sequence)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            // Shutdown frames carry the caller's sequence number as the argument and the execution
            // digest in the digest slot.
            return Encode(ShutdownRequest, 0, identity.SessionDigest, identity.Epoch, sequence, identity.ExecutionDigest, null);
        }

        internal static bool TryDecodeShutdownRequest(byte[] frame, NativeTemplateSessionIdentityV2 identity, ulong sequence)
        {
            return TryControl(frame, identity, ShutdownRequest, 0, sequence);
        }

        internal static byte[] EncodeShutdownReply(NativeTemplateSessionIdentityV2 identity, ulong sequence)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            return Encode(ShutdownReply, 1, identity.SessionDigest, identity.Epoch, sequence, identity.ExecutionDigest, null);
        }

        internal static bool TryDecodeShutdownReply(byte[] frame, NativeTemplateSessionIdentityV2 identity, ulong sequence)
        {
            return TryControl(frame, identity, ShutdownReply, 1, sequence);
        }

        private static bool TryControl(byte[] frame, NativeTemplateSessionIdentityV2 identity, byte kind, byte direction,
            ulong sequence)
        {
            // Control frames must be exactly header-sized, match the identity's session, epoch and
            // execution digest, and carry the expected sequence.
            return identity != null && frame != null && frame.Length == HeaderBytes &&
                   TryHeader(frame, kind, direction, out Hash256 session, out ulong epoch, out ulong argument, out Hash256 digest) &&
                   session == identity.SessionDigest && epoch == identity.Epoch && argument == sequence &&
                   digest == identity.ExecutionDigest;
        }

        private static byte[] Encode(byte kind, byte direction, Hash256 session, ulong epoch, ulong argument,
            Hash256 digest, byte[] body)
        {
            byte[] frame = new byte[HeaderBytes + (body == null ? 0 : body.Length)];
            // The version field is written as 2. Bytes 8 to 11 and 64 to 87 are never written, so
            // they stay zero from the new array, as TryHeader requires.
            Write(frame, 0, Magic, 4); Write(frame, 4, 2, 2); frame[6] = direction; frame[7] = kind;
            Write(frame, 12, HeaderBytes, 4);
            Buffer.BlockCopy(session.ToByteArray(), 0, frame, 16, 32);
            Write(frame, 48, epoch, 8); Write(frame, 56, argument, 8);
            Buffer.BlockCopy(digest.ToByteArray(), 0, frame, 88, 32);
            if (body != null) Buffer.BlockCopy(body, 0, frame, HeaderBytes, body.Length);
            return frame;
        }

        private static bool TryHeader(byte[] frame, byte kind, byte direction, out Hash256 session, out ulong epoch,
            out ulong argument, out Hash256 digest)
        {
            session = default(Hash256); digest = default(Hash256); epoch = 0; argument = 0;
            // Frames longer than NativeProcessBudget.MaxFrameBytes are refused. So are frames with
            // the wrong magic, version, direction or kind, nonzero bytes 8 to 11, or a header
            // length other than 120.
            if (frame == null || frame.Length < HeaderBytes || frame.Length > NativeProcessBudget.MaxFrameBytes ||
                Read(frame, 0, 4) != Magic || Read(frame, 4, 2) != 2 || frame[6] != direction || frame[7] != kind ||
                Read(frame, 8, 4) != 0 || Read(frame, 12, 4) != HeaderBytes)
                return false;
            // Bytes 64 to 87 lie between the argument and the digest and must all be zero.
            for (int i = 64; i < 88; i++) if (frame[i] != 0) return false;
            byte[] part = new byte[32];
            Buffer.BlockCopy(frame, 16, part, 0, 32); session = Hash256.FromBytes(part);
            Buffer.BlockCopy(frame, 88, part, 0, 32); digest = Hash256.FromBytes(part);
            epoch = Read(frame, 48, 8); argument = Read(frame, 56, 8);
            return true;
        }

        private static void Write(byte[] target, int offset, ulong value, int bytes)
        {
            // Writes the low bytes first: value 0x0102 over two bytes gives 0x02 then 0x01.
            for (int i = 0; i < bytes; i++) target[offset + i] = (byte)(value >> (8 * i));
        }

        private static ulong Read(byte[] source, int offset, int bytes)
        {
            ulong value = 0;
            // Reassembles the bytes low first, the inverse of Write, so Read after Write of the
            // same width returns the value unchanged whenever it fits that width.
            for (int i = 0; i < bytes; i++) value |= (ulong)source[offset + i] << (8 * i);
            return value;
        }
    }
}
