/*
 * Reports whether developer UI was requested: Enabled scans the process command-line arguments
 * once, at type initialization, for the flag, ignoring case, and is false when no arguments are
 * available.
 */
using System;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaDeveloperDiagnostics
    {
        public const string CommandLineArgument = "--ixdeza-developer-ui";

        public static bool Enabled { get; } = IsRequested(Environment.GetCommandLineArgs());

        internal static bool IsRequested(string[] arguments)
        {
            if (arguments == null)
            {
                return false;
            }

            for (int index = 0; index < arguments.Length; index++)
            {
                if (string.Equals(arguments[index], CommandLineArgument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
