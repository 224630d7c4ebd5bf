/*
 * Decides whether the identity-aware offline launch was asked for, and which kind, from a
 * command-line switch or from a static override set in code. IsRequested is a loose check that
 * accepts any form of the switch, including malformed ones. A launch path can therefore commit to
 * this mode first and then call TryResolve, which validates the value and throws on anything it
 * cannot turn into New or Load. A value on the command line always beats Override in TryResolve.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Command-line and programmatic selection of the identity-aware offline
    /// launch ("=new" or "=load").
    /// </summary>
    public static class IxdeZaIdentityOfflineLaunchOptions
    {
        /// <summary>
        /// The kind follows the '=' directly. The bare switch form is this text with its final '='
        /// dropped.
        /// </summary>
        private const string ArgumentPrefix = "--ixdeza-identity-offline=";

        /// <summary>
        /// Consulted only when no switch appears on the command line. IsRequested treats any set
        /// value as a request.
        /// </summary>
        public static IxdeZaIdentityOfflineLaunchKind? Override { get; set; }

        public static WorldGameplayMode? GameplayModeOverride { get; set; }

        public static Guid? NewWorldIdOverride { get; set; }

        internal static bool IsRequested(string[] arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            if (Override.HasValue)
            {
                return true;
            }

            // The bare switch counts as a request here, so that TryResolve can later reject it
            // with a clear message instead of the launch silently falling back.
            string bareArgument = ArgumentPrefix.Substring(0, ArgumentPrefix.Length - 1);
            for (int i = 0; i < arguments.Length; i++)
            {
                string argument = arguments[i];
                if (string.Equals(argument, bareArgument, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(argument)
                        && argument.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool TryResolve(string[] arguments, out IxdeZaIdentityOfflineLaunchKind launchKind)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            bool found = false;
            launchKind = default;
            for (int i = 0; i < arguments.Length; i++)
            {
                string argument = arguments[i];
                // A switch with nothing after it names no kind, so it is an error rather than an
                // argument to skip.
                if (string.Equals(
                    argument,
                    ArgumentPrefix.Substring(0, ArgumentPrefix.Length - 1),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Identity-aware offline launch requires '=new' or '=load'.", "arguments");
                }

                if (string.IsNullOrWhiteSpace(argument)
                    || !argument.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A repeated switch throws even when both copies say the same kind, e.g. '=new'
                // twice.
                if (found)
                {
                    throw new ArgumentException("Identity-aware offline launch may be specified only once.", "arguments");
                }

                string value = argument.Substring(ArgumentPrefix.Length);
                // Matching ignores case, so '=NEW' resolves to New. Any other value, including an
                // empty one after '=', throws.
                if (string.Equals(value, "new", StringComparison.OrdinalIgnoreCase))
                {
                    launchKind = IxdeZaIdentityOfflineLaunchKind.New;
                }
                else if (string.Equals(value, "load", StringComparison.OrdinalIgnoreCase))
                {
                    launchKind = IxdeZaIdentityOfflineLaunchKind.Load;
                }
                else
                {
                    throw new ArgumentException("Identity-aware offline launch must be 'new' or 'load'.", "arguments");
                }

                found = true;
            }

            if (found)
            {
                return true;
            }

            if (!Override.HasValue)
            {
                return false;
            }

            // A nullable enum can hold a cast integer that names no member, so the override is
            // checked before it is returned.
            if (!Enum.IsDefined(typeof(IxdeZaIdentityOfflineLaunchKind), Override.Value))
            {
                throw new InvalidOperationException("The identity-aware offline launch override is invalid.");
            }

            launchKind = Override.Value;
            return true;
        }
    }
}
