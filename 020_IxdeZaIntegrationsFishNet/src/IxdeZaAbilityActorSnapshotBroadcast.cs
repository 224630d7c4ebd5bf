namespace IxdeZa.Integrations.FishNet;

/// <summary>
/// Sends the actor snapshot alone, without the request id or transport status of
/// IxdeZaAbilityResultBroadcast.
/// </summary>
public struct IxdeZaAbilityActorSnapshotBroadcast : global::FishNet.Broadcast.IBroadcast
{
    public IxdeZaAbilityActorSnapshotWire ActorState;
}
