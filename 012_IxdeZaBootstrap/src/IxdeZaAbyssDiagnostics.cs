using System;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Reads `IXDEZA_ABYSS_DIAG`: a comma-, space- or semicolon-separated list of Abyss effects to
    /// switch off for diagnostics, such as `flakes`.
    /// </summary>
    internal static class IxdeZaAbyssDiagnostics
    {
        /// <summary>
        /// Read once, when the class is first used. The list is lowercased, so Off must be passed
        /// lowercase names.
        /// </summary>
        private static readonly string[] Parts = (Environment.GetEnvironmentVariable("IXDEZA_ABYSS_DIAG") ?? string.Empty)
            .ToLowerInvariant().Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);

        public static bool Off(string part) => Array.IndexOf(Parts, part) >= 0;
        /// <summary>
        /// Reports "none" when the variable is unset or empty.
        /// </summary>
        public static string Summary => Parts.Length == 0 ? "none" : string.Join(",", Parts);
    }
}
