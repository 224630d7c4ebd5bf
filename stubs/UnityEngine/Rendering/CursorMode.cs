// Stand-in for UnityEngine.CursorMode (hardware or software cursor).
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1,
    }
}
