/*
 * Tests the authenticator handshake over a real loopback port. A server and a client topology are
 * built with session compatibility values, the client connects, and Loopback.Pump runs the loop
 * until a condition holds. Handlers on IxdeZaFishNetAuthenticator record the handshake decision
 * and the actor id that was assigned. The three cases are: a matching client is accepted with the
 * same nonzero actor on both sides; a client with other content is refused with a code and message
 * and then disconnected; and a client that reconnects gets the same actor and token back.
 */
using IxdeZa.Core.Network;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

[Collection("UnityEngine")]
public sealed class HandshakeTests
{
    [Fact]
    public void AClientWithTheServersHelloIsAcceptedAndGetsAnActor()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        ushort port = Loopback.FreePort();
        var server = Loopback.Server(port, Loopback.Compatibility());
        ulong serverActor = 0;
        // The handler is attached before the client connects, so the server's acceptance is not
        // missed.
        server.GetComponent<IxdeZaFishNetAuthenticator>().OnServerSessionAccepted += (_, actor) => serverActor = actor;
        var client = Loopback.Topology("client", port, Loopback.Compatibility());
        HandshakeDecision? decision = null;
        ulong clientActor = 0;
        var authenticator = client.GetComponent<IxdeZaFishNetAuthenticator>();
        authenticator.OnClientHandshakeCompleted += d => decision = d;
        authenticator.OnClientSessionAccepted += (actor, _) => clientActor = actor;

        Assert.True(client.ClientManager.StartConnection(Loopback.Address, port));
        // Pump's result is asserted, so the test fails if the decision never arrives or the
        // connection never becomes authenticated.
        Assert.True(Loopback.Pump(() => decision != null && client.ClientManager.Connection.IsAuthenticated));

        Assert.True(decision.Value.Accepted);
        Assert.NotEqual(0UL, clientActor);
        // The server and the client must agree on the actor id that was handed out.
        Assert.Equal(serverActor, clientActor);
        var connection = Assert.Single(server.ServerManager.Clients.Values);
        Assert.True(connection.IsAuthenticated);
        // The server also keeps the actor against the connection itself, and that mapping must
        // match what the client was told.
        Assert.True(server.GetComponent<IxdeZaFishNetAuthenticator>().TryGetActor(connection, out ulong mapped));
        Assert.Equal(clientActor, mapped);
        EngineLoop.Reset();
    }

    [Fact]
    public void AClientWithOtherContentIsRefusedWithItsReasonAndDisconnected()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        ushort port = Loopback.FreePort();
        var server = Loopback.Server(port, Loopback.Compatibility());
        // Only the content identifier in the compatibility data differs, and the refusal names
        // exactly that: ContentHashMismatch.
        var client = Loopback.Topology("client", port, Loopback.Compatibility("ixdeza:other-content"));
        HandshakeDecision? decision = null;
        client.GetComponent<IxdeZaFishNetAuthenticator>().OnClientHandshakeCompleted += d => decision = d;

        Assert.True(client.ClientManager.StartConnection(Loopback.Address, port));
        Assert.True(Loopback.Pump(() => decision != null));

        Assert.False(decision.Value.Accepted);
        Assert.Equal(HandshakeRejectionCode.ContentHashMismatch, decision.Value.Rejection);
        Assert.Equal("Content hash differs.", decision.Value.Message);
        // A refusal does not end with the decision alone. The client must stop, and the server's
        // client table must empty.
        Assert.True(Loopback.Pump(() => !client.IsClientStarted && server.ServerManager.Clients.Count == 0));
        EngineLoop.Reset();
    }

    [Fact]
    public void AClientThatReconnectsWithItsTokenResumesTheSameActor()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        ushort port = Loopback.FreePort();
        var server = Loopback.Server(port, Loopback.Compatibility());
        var client = Loopback.Topology("client", port, Loopback.Compatibility());
        var sessions = new List<(ulong Actor, string Token)>();
        // Each accepted session is recorded as an actor and token pair, so the two connections can
        // be compared afterwards.
        client.GetComponent<IxdeZaFishNetAuthenticator>().OnClientSessionAccepted += (actor, token) => sessions.Add((actor, token));
        Assert.True(client.ClientManager.StartConnection(Loopback.Address, port));
        Assert.True(Loopback.Pump(() => sessions.Count == 1));

        // The test waits until the server has dropped the first connection before reconnecting, so
        // the second session is a resume and not a second live connection.
        client.ClientManager.StopConnection();
        Assert.True(Loopback.Pump(() => server.ServerManager.Clients.Count == 0));
        Assert.True(client.ClientManager.StartConnection(Loopback.Address, port));
        Assert.True(Loopback.Pump(() => sessions.Count == 2));

        // Tuple equality checks that both the actor and the token came back unchanged.
        Assert.Equal(sessions[0], sessions[1]);
        Assert.NotEqual(0UL, sessions[1].Actor);
        EngineLoop.Reset();
    }
}
