// Stand-in for a type of GameKit.Dependencies.Utilities.Binary: the project imports this namespace and calls nothing in it.
namespace GameKit.Dependencies.Utilities.Binary
{
    public sealed partial class ByteBuffer
    {
    }
}
