// Stand-in for a type of FishNet.Utility: the project imports this namespace and calls nothing in it.
namespace FishNet.Utility
{
    public static partial class Constants
    {
    }
}
