using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

/// <summary>
/// Servers and clients of the integration on this machine's loopback, each a topology built as
/// the composition root builds it (transport, authenticator, replication components, then the
/// NetworkManager they require), pumped by the Unity stand-in's frames.
/// </summary>
internal static class Loopback
{
    public static readonly string Address = IPAddress.Loopback.ToString();

    /// <summary>A UDP port that nothing holds on loopback just now.</summary>
    public static ushort FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Runs the part's generated serializer registrations, the [RuntimeInitializeOnLoadMethod]
    /// methods that the player runs at start.
    /// </summary>
    public static void RegisterSerializers()
    {
        foreach (var type in typeof(IxdeZaHelloBroadcast).Assembly.GetTypes())
        {
            if (type.Namespace != "FishNet.Serializing.Generated") continue;
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) method.Invoke(null, null);
        }
    }

    public static SessionCompatibility Compatibility(string contentSeed = "ixdeza:loopback-content") => new(
        new NetworkProtocolVersion(2, 6),
        ContentKey.Parse("ixdeza:foundation"),
        SemanticVersion.Parse("1.0.0"),
        Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza:loopback-packs")),
        Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza:loopback-mapping")),
        Hash256.Compute(Encoding.UTF8.GetBytes(contentSeed)));

    /// <summary>
    /// A topology listening or connecting on the port: Tugboat and the authenticator, then what
    /// add puts on it, then the NetworkManager, activated together.
    /// </summary>
    public static NetworkManager Topology(string name, ushort port, SessionCompatibility compatibility, Action<GameObject>? add = null)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        var tugboat = root.AddComponent<Tugboat>();
        tugboat.SetPort(port);
        tugboat.SetClientAddress(Address);
        tugboat.SetServerBindAddress(Address, IPAddressType.IPv4);
        root.AddComponent<IxdeZaFishNetAuthenticator>().Configure(compatibility);
        add?.Invoke(root);
        var manager = root.GetComponent<NetworkManager>();
        if (manager == null) manager = root.AddComponent<NetworkManager>();
        root.SetActive(true);
        manager.ServerManager.SetStartOnHeadless(false);
        return manager;
    }

    public static NetworkManager Server(ushort port, SessionCompatibility compatibility, Action<GameObject>? add = null)
    {
        var server = Topology("server", port, compatibility, add);
        Assert.True(server.ServerManager.StartConnection());
        return server;
    }

    /// <summary>A client connected to the port whose handshake was accepted.</summary>
    public static NetworkManager Client(ushort port, SessionCompatibility compatibility, Action<GameObject>? add = null)
    {
        var client = Topology("client", port, compatibility, add);
        bool accepted = false;
        client.GetComponent<IxdeZaFishNetAuthenticator>().OnClientSessionAccepted += (_, _) => accepted = true;
        Assert.True(client.ClientManager.StartConnection(Address, port));
        Assert.True(Pump(() => accepted && client.ClientManager.Connection.IsAuthenticated));
        return client;
    }

    /// <summary>A server and one accepted client on a fresh port.</summary>
    public static (NetworkManager Server, NetworkManager Client) Pair()
    {
        ushort port = FreePort();
        var server = Server(port, Compatibility());
        return (server, Client(port, Compatibility()));
    }

    /// <summary>Sends the message from the client and returns it as the server's handler got it.</summary>
    public static T ToServer<T>((NetworkManager Server, NetworkManager Client) pair, T message) where T : struct, IBroadcast
    {
        T? received = null;
        Action<NetworkConnection, T, Channel> handler = (_, value, _) => received = value;
        pair.Server.ServerManager.RegisterBroadcast(handler);
        pair.Client.ClientManager.Broadcast(message);
        Assert.True(Pump(() => received.HasValue));
        pair.Server.ServerManager.UnregisterBroadcast(handler);
        return received!.Value;
    }

    /// <summary>Sends the message to the client and returns it as the client's handler got it.</summary>
    public static T ToClient<T>((NetworkManager Server, NetworkManager Client) pair, T message) where T : struct, IBroadcast
    {
        T? received = null;
        Action<T, Channel> handler = (value, _) => received = value;
        pair.Client.ClientManager.RegisterBroadcast(handler);
        pair.Server.ServerManager.Broadcast(Assert.Single(pair.Server.ServerManager.Clients.Values), message);
        Assert.True(Pump(() => received.HasValue));
        pair.Client.ClientManager.UnregisterBroadcast(handler);
        return received!.Value;
    }

    /// <summary>Runs frames, a millisecond apart, until the condition holds; false if it never did.</summary>
    public static bool Pump(Func<bool> until, int timeoutMilliseconds = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!until())
        {
            if (clock.ElapsedMilliseconds > timeoutMilliseconds) return false;
            EngineLoop.RunFrame();
            Thread.Sleep(1);
        }
        return true;
    }
}
