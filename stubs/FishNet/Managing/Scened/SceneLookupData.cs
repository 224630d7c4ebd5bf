// Stand-in for FishNet.Managing.Scened.SceneLookupData: named by the project (through a using
// alias) and not otherwise called.
namespace FishNet.Managing.Scened
{
    public partial class SceneLookupData
    {
    }
}
