// Stand-in for a type of GameKit.Dependencies.Utilities.Types: the project imports this namespace and calls nothing in it.
namespace GameKit.Dependencies.Utilities.Types
{
    public partial struct FloatRange
    {
    }
}
