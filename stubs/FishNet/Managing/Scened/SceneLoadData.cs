// Stand-in for FishNet.Managing.Scened.SceneLoadData: named by the project (through a using alias)
// and not otherwise called.
namespace FishNet.Managing.Scened
{
    public partial class SceneLoadData
    {
    }
}
