// Stand-in for FishNet.Component.Observing.DistanceCondition: the project imports its namespace (FishNet.Component.Observing) and calls nothing in it.
namespace FishNet.Component.Observing
{
    public sealed partial class DistanceCondition
    {
    }
}
