/*
 * Reads the three empty-chunk voxel arrays the environment exposes and checks every voxel against
 * a fixed expected pattern per array, producing a Snapshot of three rows. TryCapture calls
 * TryCaptureRow once per array in a fixed order and stops at the first failure. TryCaptureRow
 * packs each voxel into nine bytes and hashes the whole buffer. All failures come back as a
 * message through the out parameter rather than as exceptions.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Verifies the environment's three native empty-chunk fallback arrays
    /// (underground, above terrain, cave air) against their expected sentinel
    /// voxel values and fingerprints each with a SHA-256 over its raw voxel bytes.
    /// </summary>
    public static class IxdeZaNativeFallbackArrays
    {
        /// <summary>
        /// 4096 voxels, one 16-cube chunk.
        /// </summary>
        private const int ExpectedVoxelCount = 16 * 16 * 16;

        [Serializable]
        public sealed class Snapshot
        {
            public int schemaVersion = 1;
            public string scope = "native-mesher-fallback-arrays-diagnostic";
            public Row[] rows;
        }

        [Serializable]
        public sealed class Row
        {
            public string name;
            public int count;
            public string semantic;
            public int opaque;
            public int sun;
            public int torch;
            public int flags;
            public int rgb;
            public string sha256;
        }

        /// <summary>
        /// Returns true with snapshot set only when all three arrays pass. Otherwise snapshot is
        /// null and failure holds the first problem found.
        /// </summary>
        public static bool TryCapture(VoxelPlayEnvironment env, out Snapshot snapshot, out string failure)
        {
            snapshot = null;
            failure = null;
            if (env == null) { failure = "VoxelPlayEnvironment is null or destroyed."; return false; }
            // Catches exceptions raised while reading the environment's array fields, which
            // TryCaptureRow never sees.
            try
            {
                Row[] rows = new Row[3];
                // Expected values per array as (type, opaque, sun light): underground is 3, 15, 0;
                // above terrain is 0, 0, 15; cave air is all 0. Torch light, flags and colour must
                // be 0 in every array.
                if (!TryCaptureRow("emptyChunkUnderground", env.emptyChunkUnderground, "underground", "native-dummy-opaque", 3, 15, 0, out rows[0], out failure)) return false;
                if (!TryCaptureRow("emptyChunkAboveTerrain", env.emptyChunkAboveTerrain, "aboveTerrain", "native-empty", 0, 0, 15, out rows[1], out failure)) return false;
                if (!TryCaptureRow("emptyChunkCaveAir", env.emptyChunkCaveAir, "caveAir", "native-empty", 0, 0, 0, out rows[2], out failure)) return false;
                snapshot = new Snapshot { rows = rows };
                return true;
            }
            catch (Exception ex)
            {
                snapshot = null;
                failure = "Native fallback array field access failed: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fails on null, on a length other than 4096, or on the first voxel that differs from the
        /// expected values. On success, row records the expected values, which match every voxel
        /// because any difference has already caused a failure.
        /// </summary>
        private static bool TryCaptureRow(string nativeField, Voxel[] voxels, string name, string semantic,
            ushort expectedType, byte expectedOpaque, byte expectedSun, out Row row, out string failure)
        {
            row = null;
            failure = null;
            if (voxels == null) { failure = nativeField + " is null."; return false; }
            if (voxels.Length != ExpectedVoxelCount)
            {
                failure = nativeField + " has length " + voxels.Length.ToString(CultureInfo.InvariantCulture) +
                    "; expected " + ExpectedVoxelCount.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }
            // Nine bytes per voxel, so the hashed buffer is 4096 * 9 = 36864 bytes.
            const int stride = 9;
            byte[] stable = new byte[ExpectedVoxelCount * stride];
            int w = 0;
            for (int index = 0; index < voxels.Length; index++)
            {
                // A voxel read that throws is reported with its index instead of escaping the
                // method.
                try
                {
                    Voxel v = voxels[index];
                    byte flags = v.GetFlags();
                    if (v.typeIndex != expectedType || v.opaque != expectedOpaque || v.light != expectedSun || v.torchLight != 0 ||
                        flags != 0 || v.red != 0 || v.green != 0 || v.blue != 0)
                    {
                        failure = nativeField + " has a non-native sentinel at index " + index.ToString(CultureInfo.InvariantCulture) +
                            " (typeIndex=" + v.typeIndex.ToString(CultureInfo.InvariantCulture) +
                            ", opaque=" + v.opaque.ToString(CultureInfo.InvariantCulture) +
                            ", light=" + v.light.ToString(CultureInfo.InvariantCulture) +
                            ", torchLight=" + v.torchLight.ToString(CultureInfo.InvariantCulture) +
                            ", flags=" + flags.ToString(CultureInfo.InvariantCulture) +
                            ", rgb=" + v.red.ToString(CultureInfo.InvariantCulture) + "/" + v.green.ToString(CultureInfo.InvariantCulture) +
                            "/" + v.blue.ToString(CultureInfo.InvariantCulture) + ").";
                        return false;
                    }
                    // typeIndex is written low byte first, then high byte, which fixes the byte
                    // order fed to the hash.
                    stable[w++] = unchecked((byte)(v.typeIndex & 0xff));
                    stable[w++] = unchecked((byte)(v.typeIndex >> 8));
                    stable[w++] = v.opaque;
                    stable[w++] = v.light;
                    stable[w++] = v.torchLight;
                    stable[w++] = flags;
                    stable[w++] = v.red;
                    stable[w++] = v.green;
                    stable[w++] = v.blue;
                }
                catch (Exception ex)
                {
                    failure = nativeField + " field read failed at index " + index.ToString(CultureInfo.InvariantCulture) + ": " +
                        ex.GetType().Name + ": " + ex.Message;
                    return false;
                }
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stable);
                char[] hex = new char[hash.Length * 2];
                for (int i = 0; i < hash.Length; i++)
                {
                    // Hex-encodes each hash byte high nibble first, in lowercase, so 0xA7 becomes
                    // a then 7 and the result is 64 characters.
                    hex[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                    hex[i * 2 + 1] = "0123456789abcdef"[hash[i] & 15];
                }
                row = new Row { name = name, count = voxels.Length, semantic = semantic, opaque = expectedOpaque, sun = expectedSun, torch = 0, flags = 0, rgb = 0, sha256 = new string(hex) };
            }
            return true;
        }
    }
}
