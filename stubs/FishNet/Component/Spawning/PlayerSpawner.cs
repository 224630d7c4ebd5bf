// Stand-in for FishNet.Component.Spawning.PlayerSpawner: the project imports its namespace (FishNet.Component.Spawning) and calls nothing in it.
namespace FishNet.Component.Spawning
{
    public sealed partial class PlayerSpawner
    {
    }
}
