/*
 * Pairs an immutable record of editor launch settings with a static handoff that stores nothing.
 * Configure only checks its arguments, throwing ArgumentOutOfRangeException for an undefined mode,
 * an undefined pack or a zero port, while IsConfigured and TryGet always report that no
 * configuration exists.
 */
using System;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>Describes a one-shot editor play bootstrap.</summary>
    public sealed class IxdeZaEditorLaunchConfiguration
    {
        /// <summary>
        /// Internal, so only code in this assembly can build one; the values are kept exactly as
        /// given, with no checks here.
        /// </summary>
        internal IxdeZaEditorLaunchConfiguration(
            IxdeZaRuntimeLaunchMode mode,
            IxdeZaBuiltInPack pack,
            string address,
            ushort port,
            bool autoPickup,
            string persistenceBasePath)
        {
            Mode = mode;
            Pack = pack;
            Address = address;
            Port = port;
            AutoPickup = autoPickup;
            PersistenceBasePath = persistenceBasePath;
        }

        public IxdeZaRuntimeLaunchMode Mode { get; }
        public IxdeZaBuiltInPack Pack { get; }
        public string Address { get; }
        public ushort Port { get; }
        public bool AutoPickup { get; }
        public string PersistenceBasePath { get; }
    }

    /// <summary>
    /// Editor launch handoff. Disabled in this distribution: arguments are validated,
    /// but no configuration is ever stored.
    /// </summary>
    public static class IxdeZaEditorLaunchOptions
    {
        public static bool IsConfigured { get => false; }

        public static void Configure(
            IxdeZaRuntimeLaunchMode mode,
            IxdeZaBuiltInPack pack,
            string address = "127.0.0.1",
            ushort port = 7770,
            bool autoPickup = true,
            string persistenceBasePath = null)
        {
            if (!Enum.IsDefined(typeof(IxdeZaRuntimeLaunchMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
            if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack)) throw new ArgumentOutOfRangeException(nameof(pack));
            // A ushort can only hold 0 to 65535, so this one check leaves 1 to 65535 accepted,
            // including the default 7770.
            if (port == 0) throw new ArgumentOutOfRangeException(nameof(port), "Network port must be greater than zero.");
            if (!string.IsNullOrWhiteSpace(address)) address.Trim();
            if (!string.IsNullOrWhiteSpace(persistenceBasePath)) persistenceBasePath.Trim();
        }

        /// <summary>
        /// Always outputs null and returns false, so every caller must handle the case where no
        /// configuration exists.
        /// </summary>
        public static bool TryGet(out IxdeZaEditorLaunchConfiguration configuration)
        {
            configuration = null;
            return false;
        }

        /// <summary>
        /// Has nothing to reset, because no state is kept.
        /// </summary>
        public static void Clear()
        {
        }
    }
}
