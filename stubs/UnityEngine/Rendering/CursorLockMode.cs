// Stand-in for UnityEngine.CursorLockMode (whether the cursor is held in the window).
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }
}
