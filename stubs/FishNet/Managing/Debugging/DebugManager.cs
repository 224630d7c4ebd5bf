// Stand-in for FishNet.Managing.Debugging.DebugManager: the project imports its namespace (FishNet.Managing.Debugging) and calls nothing in it.
namespace FishNet.Managing.Debugging
{
    public sealed partial class DebugManager
    {
    }
}
