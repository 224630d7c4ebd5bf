// Part of the FishNet stand-in: the handlers registered for one broadcast type on a server or
// client, with the decoder that turns the type's bytes back into the message.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing
{
    internal sealed partial class BroadcastHandlerList
    {
        private readonly List<(Delegate Handler, bool RequireAuthentication, Action<NetworkConnection, object, Channel> Invoke)> _entries =
            new List<(Delegate, bool, Action<NetworkConnection, object, Channel>)>();

        private BroadcastHandlerList(Func<Reader, object> decode)
        {
            Decode = decode;
        }

        /// <summary>The list for broadcasts of type T, read through GenericReader&lt;T&gt;.</summary>
        internal static BroadcastHandlerList For<T>() => new BroadcastHandlerList(reader =>
        {
            Func<Reader, T> read = GenericReader<T>.Read;
            if (read == null) throw new InvalidOperationException($"No reader is registered for {typeof(T).FullName}.");
            return read(reader);
        });

        internal Func<Reader, object> Decode { get; }

        internal bool IsEmpty => _entries.Count == 0;

        internal bool RequiresAuthentication
        {
            get
            {
                foreach (var entry in _entries)
                {
                    if (entry.RequireAuthentication) return true;
                }
                return false;
            }
        }

        internal void Add(Delegate handler, bool requireAuthentication, Action<NetworkConnection, object, Channel> invoke)
        {
            foreach (var entry in _entries)
            {
                if (entry.Handler.Equals(handler)) return;
            }
            _entries.Add((handler, requireAuthentication, invoke));
        }

        internal void Remove(Delegate handler) => _entries.RemoveAll(entry => entry.Handler.Equals(handler));

        /// <summary>
        /// Hands the message to every handler registered when it arrived; a handler that throws is
        /// logged and the rest still run, as Unity logs an exception thrown from one callback.
        /// </summary>
        internal void Invoke(NetworkConnection connection, object message, Channel channel)
        {
            var entries = _entries.ToArray();
            foreach (var entry in entries)
            {
                try
                {
                    entry.Invoke(connection, message, channel);
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }
        }
    }
}
