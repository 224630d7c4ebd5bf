/*
 * Tests an owned player on a host. The server root carries a spawner given a prefab with
 * NetworkObject and IxdeZaAuthoritativePlayer, and the host's own client connects over loopback.
 * Once authenticated, that client gets one owned player at the spawn point, carrying the session's
 * actor id. The test then sends one small move, which is applied, and one large jump, which is
 * rejected for speed and leaves the last accepted position. Stopping the connection ends the
 * session, and the spawner despawns the player.
 */
using FishNet.Object;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

[Collection("UnityEngine")]
public sealed class OwnedPlayerTests
{
    [Fact]
    public void AnAcceptedHostClientGetsItsOwnedPlayerWhoseMovesTheServerChecks()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        // The prefab is built in code from a bare GameObject with the two components the spawner
        // needs.
        var prefab = new GameObject("network player");
        var prefabObject = prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<IxdeZaAuthoritativePlayer>();
        ushort port = Loopback.FreePort();
        IxdeZaOwnedPlayerSpawner spawner = null!;
        var host = Loopback.Server(port, Loopback.Compatibility(), root => spawner = root.AddComponent<IxdeZaOwnedPlayerSpawner>());
        var authenticator = host.GetComponent<IxdeZaFishNetAuthenticator>();
        // Initialized after Server returns, with the authenticator, the prefab's NetworkObject and
        // the spawn point (1, 2, 3).
        spawner.InitializeServer(authenticator, prefabObject, new Vector3(1, 2, 3));
        ulong actor = 0;
        authenticator.OnClientSessionAccepted += (id, _) => actor = id;

        // The host's own client connects over loopback like any other.
        Assert.True(host.ClientManager.StartConnection(Loopback.Address, port));
        Assert.True(Loopback.Pump(() => spawner.SpawnedPlayerCount == 1 && host.ClientManager.Connection.IsAuthenticated));
        // Inactive objects are included and the spawned instance is picked out, because the prefab
        // also carries an unspawned player component.
        var player = UnityEngine.Object.FindObjectsByType<IxdeZaAuthoritativePlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Single(candidate => candidate.IsSpawned);
        Assert.True(player.IsOwner);
        Assert.Equal(actor, player.ActorId);
        Assert.Equal(new Vector3(1, 2, 3), player.transform.position);

        var applied = new List<(Vector3 Position, uint Sequence)>();
        var rejected = new List<(MovementRejectionCode Code, Vector3 Position, uint Sequence)>();
        player.AuthoritativePositionApplied += (position, sequence, _) => applied.Add((position, sequence));
        player.MovementRejected += (code, position, sequence) => rejected.Add((code, position, sequence));
        // A 0.3 step in x is applied. A jump to x = 60 is rejected with SpeedExceeded, reporting
        // the last accepted position and sequence 2. Both answers are asserted without pumping, so
        // on the host they arrive inside RequestMove.
        player.RequestMove(new Vector3(1.3f, 2, 3), 1, host.TimeManager.Tick);
        player.RequestMove(new Vector3(60, 2, 3), 2, host.TimeManager.Tick);

        Assert.Equal((new Vector3(1.3f, 2, 3), 1u), Assert.Single(applied));
        Assert.Equal((MovementRejectionCode.SpeedExceeded, new Vector3(1.3f, 2, 3), 2u), Assert.Single(rejected));
        Assert.Equal(new Vector3(1.3f, 2, 3), player.transform.position);

        // Leaving ends the session, and the spawner despawns the player.
        host.ClientManager.StopConnection();
        Assert.True(Loopback.Pump(() => spawner.SpawnedPlayerCount == 0));
        EngineLoop.Reset();
    }
}
