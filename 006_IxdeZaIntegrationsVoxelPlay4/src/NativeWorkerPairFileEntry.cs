/*
 * Describes one worker-pair payload file and validates it at construction. The path must be
 * canonical and slash-relative, the length must be non-negative, and the digest must pass the
 * manifest's digest check. ValidateRelativePath is shared with NativeWorkerPairExecutable, so
 * executable paths follow the same rules.
 */
using System;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// One worker-pair payload file: a canonical slash-relative path, its exact
    /// byte length, and its hex-lowercase SHA-256 digest.
    /// </summary>
    public sealed class NativeWorkerPairFileEntry
    {
        public string RelativePath { get; }
        public long Length { get; }
        public string Sha256 { get; }

        public NativeWorkerPairFileEntry(string relativePath, long length, string sha256)
        {
            ValidateRelativePath(relativePath, nameof(relativePath));
            // Zero is allowed, so empty files can be listed.
            if (length < 0L) throw new ArgumentOutOfRangeException(nameof(length));

            NativeWorkerPairManifest.ValidateDigest(sha256, nameof(sha256), false);
            RelativePath = relativePath;
            Length = length;
            Sha256 = sha256;
        }

        // Rejects control characters, characters invalid in Windows file names,
        // traversal segments, absolute roots and drive-qualified paths.
        internal static void ValidateRelativePath(string path, string parameterName)
        {
            // The 4096 limit applies to StrictByteCount rather than to the character count. A
            // leading '/' and any '\\', ':' or NUL reject the path before it is split.
            if (string.IsNullOrEmpty(path)
                || NativeWorkerPairManifest.StrictByteCount(path) > 4096
                || path[0] == '/' || path.IndexOf('\\') >= 0
                || path.IndexOf(':') >= 0 || path.IndexOf('\0') >= 0)
                throw new ArgumentException(
                    "A canonical slash-relative path is required.",
                    parameterName);

            // Splitting on '/' produces an empty segment for "a//b" or a trailing '/', and each of
            // these is rejected. "dir./x" fails because its segment ends in '.'.
            foreach (string segment in path.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == ".."
                    || segment[segment.Length - 1] == ' ' || segment[segment.Length - 1] == '.')
                    throw new ArgumentException(
                        "A canonical slash-relative path is required.",
                        parameterName);

                for (int c = 0; c < segment.Length; c++)
                {
                    char value = segment[c];
                    if (value < 0x20 || value == '<' || value == '>' || value == '"'
                        || value == '|' || value == '?' || value == '*')
                        throw new ArgumentException(
                            "The path contains a character that is not valid in a Windows file name.",
                            parameterName);
                }

                // Only the part before the first dot is tested, so "nul.txt" fails because of
                // "nul", while "CONSOLE.txt" passes.
                if (IsReservedWindowsDeviceName(segment.Split('.')[0]))
                    throw new ArgumentException(
                        "The path contains a reserved Windows device name.",
                        parameterName);
            }
        }

        private static bool IsReservedWindowsDeviceName(string value)
        {
            if (string.Equals(value, "CON", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "PRN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "AUX", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "NUL", StringComparison.OrdinalIgnoreCase)) return true;

            // Matches COM1–COM9 and LPT1–LPT9 in any letter case; "COM0" fails the digit range and
            // "COM10" fails the length test, so both are allowed.
            return value.Length == 4
                && (value.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && value[3] >= '1' && value[3] <= '9';
        }
    }
}
