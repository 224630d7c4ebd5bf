/*
 * Validates and holds the menu's launch choice: a launch kind, a built-in pack, an optional
 * connection endpoint and a profile reset flag. The constructor rejects undefined enum values, and
 * for a Client launch only it also rejects a blank address or a zero port; other kinds accept any
 * address and port.
 */
using System;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    /// <summary>
    /// Immutable launch intent returned by the main menu. It contains no
    /// authoritative gameplay state; the selected world remains in Kernel.
    /// </summary>
    public readonly struct IxdeZaLaunchRequest
    {
        public IxdeZaLaunchRequest(
            IxdeZaLaunchKind kind,
            IxdeZaBuiltInPack pack,
            string address = null,
            ushort port = 0,
            bool resetProfile = false)
        {
            if (!Enum.IsDefined(typeof(IxdeZaLaunchKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }

            if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack))
            {
                throw new ArgumentOutOfRangeException(nameof(pack));
            }

            // Only Client launches need an endpoint. For example, a Client request with port 0
            // throws, while a non-client request stores port 0 unchanged.
            if (kind == IxdeZaLaunchKind.Client)
            {
                if (string.IsNullOrWhiteSpace(address))
                {
                    throw new ArgumentException(
                        "Client address is required.",
                        nameof(address));
                }

                if (port == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(port));
                }
            }

            Kind = kind;
            Pack = pack;
            // A blank or null address becomes an empty string, so Address is never null on a
            // constructed request; any other address has its surrounding whitespace removed.
            Address = string.IsNullOrWhiteSpace(address)
                ? string.Empty
                : address.Trim();
            Port = port;
            ResetProfile = resetProfile;
        }

        public IxdeZaLaunchKind Kind { get; }
        public IxdeZaBuiltInPack Pack { get; }
        public string Address { get; }
        public ushort Port { get; }
        public bool ResetProfile { get; }
    }
}
