// Stand-in for FishNet.Object.Prediction.ReplicateState: the project imports its namespace (FishNet.Object.Prediction) and calls nothing in it.
namespace FishNet.Object.Prediction
{
    public enum ReplicateState
    {
    }
}
