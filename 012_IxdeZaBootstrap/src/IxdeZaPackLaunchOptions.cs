/*
 * Picks which built-in pack to launch from command-line arguments, a settable static override and
 * editor launch settings, in the order the class summary gives. Only the first argument with the
 * pack prefix counts, and it either maps to a pack or throws.
 */
using System;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Precedence: the first --ixdeza-pack= argument, then Override, then editor launch settings,
    /// then Survival.
    /// </summary>
    public static class IxdeZaPackLaunchOptions
    {
        private const string PackPrefix = "--ixdeza-pack=";

        /// <summary>
        /// Static and process-wide; set it before calling Resolve, and it takes effect only when no
        /// pack argument is present.
        /// </summary>
        public static IxdeZaBuiltInPack? Override { get; set; }

        public static IxdeZaBuiltInPack Resolve(string[] arguments)
        {
            if (arguments == null) throw new ArgumentNullException(nameof(arguments));
            for (int index = 0; index < arguments.Length; index++)
            {
                string argument = arguments[index];
                // The prefix is matched ignoring case; a null element in arguments would throw
                // NullReferenceException here.
                if (!argument.StartsWith(PackPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // For example, "--IXDEZA-PACK=Survival" gives "Survival", which matches "survival"
                // ignoring case.
                string value = argument.Substring(PackPrefix.Length);
                if (string.Equals(value, "built_in", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, BuiltInWorldPackIds.Basic.Value, StringComparison.OrdinalIgnoreCase))
                    return IxdeZaBuiltInPack.Basic;
                if (string.Equals(value, "survival", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, BuiltInWorldPackIds.Survival.Value, StringComparison.OrdinalIgnoreCase))
                    return IxdeZaBuiltInPack.Survival;
                if (string.Equals(value, "isekai", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, BuiltInWorldPackIds.Isekai.Value, StringComparison.OrdinalIgnoreCase))
                    return IxdeZaBuiltInPack.Isekai;
                // An unknown or empty value throws here instead of falling through to later
                // arguments or the defaults.
                throw new ArgumentException(
                    "IxdeZa pack must be 'built_in', 'built_in:base', 'survival', 'ixdeza:survival', 'isekai' or 'isekai:main'.");
            }
            if (Override.HasValue) return Override.Value;
            if (IxdeZaEditorLaunchOptions.TryGet(out IxdeZaEditorLaunchConfiguration launch))
                return launch.Pack;
            return IxdeZaBuiltInPack.Survival;
        }
    }
}
