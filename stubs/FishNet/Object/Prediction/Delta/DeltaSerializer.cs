// Stand-in for a type of FishNet.Object.Prediction.Delta: the project imports this namespace and calls nothing in it.
namespace FishNet.Object.Prediction.Delta
{
    public static partial class DeltaSerializer
    {
    }
}
