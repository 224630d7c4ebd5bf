using System;
using System.Globalization;
using IxdeZa.Packs.BuiltIn;
using IdentityOfflineLaunchOptions = IxdeZa.Bootstrap.IxdeZaIdentityOfflineLaunchOptions;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Commandline description for developer Host/Join launches.
    /// </summary>
    public sealed class IxdeZaNetworkLaunchOptions
    {
        /// <summary>
        /// Prefixes are matched case-sensitively at the start of an argument, and the value is
        /// everything after the equals sign.
        /// </summary>
        private const string RolePrefix = "--ixdeza-network-role=";
        private const string AddressPrefix = "--ixdeza-network-address=";
        private const string BindAddressPrefix = "--ixdeza-network-bind=";
        private const string PortPrefix = "--ixdeza-network-port=";
        private const string AutoPickupPrefix = "--ixdeza-network-auto-pickup=";
        internal const string IdentityConflictMessage = "Identity-aware offline launch cannot be combined with a network role. Remove one launch option.";

        private IxdeZaNetworkLaunchOptions(
            IxdeZaNetworkRole role,
            string address,
            string serverBindAddress,
            ushort port,
            bool autoPickup,
            IxdeZaBuiltInPack pack)
        {
            Role = role;
            Address = address;
            // A null bind address is stored as empty, so ServerBindAddress is never null.
            ServerBindAddress = serverBindAddress ?? string.Empty;
            Port = port;
            AutoPickup = autoPickup;
            Pack = pack;
        }

        public IxdeZaNetworkRole Role { get; }
        public string Address { get; }
        public string ServerBindAddress { get; }
        public ushort Port { get; }
        public bool AutoPickup { get; }
        public IxdeZaBuiltInPack Pack { get; }

        /// <summary>
        /// Requires a non-blank address and a non-zero port. The address is trimmed, the bind
        /// address is empty, and auto-pickup is always on.
        /// </summary>
        internal static IxdeZaNetworkLaunchOptions CreateInteractiveClient(
            string address,
            ushort port,
            IxdeZaBuiltInPack pack)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new ArgumentException("IxdeZa client address is required.", nameof(address));
            }

            if (port == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            return new IxdeZaNetworkLaunchOptions(
                IxdeZaNetworkRole.Client,
                address.Trim(),
                string.Empty,
                port,
                true,
                pack);
        }

        /// <summary>
        /// The client address is fixed to loopback and auto-pickup is on. The bind address is
        /// passed through untrimmed, with null becoming empty.
        /// </summary>
        internal static IxdeZaNetworkLaunchOptions CreateInteractiveServer(
            ushort port,
            IxdeZaBuiltInPack pack,
            string serverBindAddress = "")
        {
            if (port == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            return new IxdeZaNetworkLaunchOptions(
                IxdeZaNetworkRole.Server,
                "127.0.0.1",
                serverBindAddress ?? string.Empty,
                port,
                true,
                pack);
        }

        /// <summary>
        /// The ordinary startup gate treats a well-formed Host/Join
        /// choice as both the menu activator and intent source.
        /// </summary>
        public static bool IsRequested
        {
            get
            {
                // Only checks that the prefix is present, not its value.
                // "--ixdeza-network-role=bogus" counts as requested here and then throws in
                // TryParse.
                if (HasArgument(Environment.GetCommandLineArgs(), RolePrefix))
                {
                    return true;
                }

                // Without a role argument, only an editor configuration whose mode is not Play
                // counts as a request.
                return IxdeZaEditorLaunchOptions.TryGet(out IxdeZaEditorLaunchConfiguration editorLaunch)
                    && editorLaunch.Mode != IxdeZaRuntimeLaunchMode.Play;
            }
        }

        /// <summary>
        /// Parses a network role only when explicitly supplied. Returns
        /// false for the ordinary one-player profile. Invalid role values
        /// or arguments are deliberate boot errors.
        /// </summary>
        public static bool TryParse(string[] arguments, out IxdeZaNetworkLaunchOptions options)
        {
            if (arguments is null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }

            // Options is null on every false return; invalid input throws instead of returning
            // false.
            options = null;
            string roleText = GetArgument(arguments, RolePrefix);
            bool editorRequested = IxdeZaEditorLaunchOptions.TryGet(out IxdeZaEditorLaunchConfiguration editorLaunch)
                && editorLaunch.Mode != IxdeZaRuntimeLaunchMode.Play;
            bool networkRequested = !string.IsNullOrWhiteSpace(roleText) || editorRequested;
            // The conflict is checked before the role value, so an identity launch plus an invalid
            // role reports the identity conflict.
            if (networkRequested && IdentityOfflineLaunchOptions.IsRequested(arguments))
            {
                throw new ArgumentException(IdentityConflictMessage, nameof(arguments));
            }

            // With no role argument the editor configuration supplies every value, and any
            // address, port, bind or pickup arguments are not read.
            if (string.IsNullOrWhiteSpace(roleText))
            {
                if (!editorRequested)
                {
                    return false;
                }

                // Every non-Play mode other than Server becomes Client.
                IxdeZaNetworkRole editorRole = editorLaunch.Mode == IxdeZaRuntimeLaunchMode.Server
                    ? IxdeZaNetworkRole.Server
                    : IxdeZaNetworkRole.Client;
                options = new IxdeZaNetworkLaunchOptions(
                    editorRole,
                    editorLaunch.Address,
                    string.Empty,
                    editorLaunch.Port,
                    editorLaunch.AutoPickup,
                    editorLaunch.Pack);
                return true;
            }

            IxdeZaNetworkRole role;
            // Matching ignores case but not whitespace, so "Server" is accepted while " server"
            // throws.
            if (string.Equals(roleText, "server", StringComparison.OrdinalIgnoreCase))
            {
                role = IxdeZaNetworkRole.Server;
            }
            else if (string.Equals(roleText, "client", StringComparison.OrdinalIgnoreCase))
            {
                role = IxdeZaNetworkRole.Client;
            }
            else
            {
                throw new ArgumentException("IxdeZa network role must be 'server' or 'client'.");
            }

            string address = GetArgument(arguments, AddressPrefix);
            // A supplied address is used untrimmed; only a blank one falls back to loopback.
            if (string.IsNullOrWhiteSpace(address)) address = "127.0.0.1";

            string serverBind = GetArgument(arguments, BindAddressPrefix);
            // A bind address is only valid for a server; a client that supplies one throws instead
            // of silently ignoring it.
            if (role == IxdeZaNetworkRole.Client && !string.IsNullOrWhiteSpace(serverBind))
            {
                throw new ArgumentException("IxdeZa network bind address is only valid for the server role.");
            }

            serverBind = string.IsNullOrWhiteSpace(serverBind)
                ? string.Empty
                : serverBind.Trim();


            // Port 7770 stays when the argument is blank. NumberStyles.None rejects signs and
            // spaces, and "70000" overflows ushort and throws. "0" parses and is accepted here,
            // unlike in the interactive factories.
            ushort port = 7770;
            string portText = GetArgument(arguments, PortPrefix);
            if (!string.IsNullOrWhiteSpace(portText) && !ushort.TryParse(portText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out port))
            {
                throw new ArgumentException("IxdeZa network port is invalid.");
            }

            bool autoPickup = true;
            string pickupText = GetArgument(arguments, AutoPickupPrefix);
            // Auto-pickup defaults to true. bool.TryParse accepts "true" or "false" in any case,
            // while values like "1" or "yes" throw.
            if (!string.IsNullOrWhiteSpace(pickupText) && !bool.TryParse(pickupText, out autoPickup))
            {
                throw new ArgumentException("IxdeZa auto-pickup option must be true or false.");
            }

            // Launch option selects the built-in product pack.
            IxdeZaBuiltInPack pack = IxdeZaPackLaunchOptions.Resolve(arguments);
            options = new IxdeZaNetworkLaunchOptions(role, address, serverBind, port, autoPickup, pack);
            return true;
        }

        /// <summary>
        /// Any argument starting with the prefix counts, even with an empty value.
        /// </summary>
        private static bool HasArgument(string[] arguments, string prefix)
        {
            for (int index = 0; index < arguments.Length; index++)
            {
                if (arguments[index].StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The first matching argument wins, so later duplicates are ignored. An absent prefix
        /// yields an empty string, which callers treat as unset.
        /// </summary>
        private static string GetArgument(string[] arguments, string prefix)
        {
            for (int index = 0; index < arguments.Length; index++)
            {
                string argument = arguments[index];
                if (argument.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return argument.Substring(prefix.Length);
                }
            }

            return string.Empty;
        }
    }
}
