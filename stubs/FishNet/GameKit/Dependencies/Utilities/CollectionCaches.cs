// Stand-in for GameKit.Dependencies.Utilities.CollectionCaches: the project imports its namespace (GameKit.Dependencies.Utilities) and calls nothing in it.
namespace GameKit.Dependencies.Utilities
{
    public static partial class CollectionCaches
    {
    }
}
