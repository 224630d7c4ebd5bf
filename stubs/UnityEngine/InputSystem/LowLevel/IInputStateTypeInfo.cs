// Stand-in for UnityEngine.InputSystem.LowLevel.IInputStateTypeInfo (a device state that can be queued).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial interface IInputStateTypeInfo
    {
        Utilities.FourCC format { get; }
    }
}
