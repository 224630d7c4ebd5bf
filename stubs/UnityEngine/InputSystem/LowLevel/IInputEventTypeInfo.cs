// Stand-in for UnityEngine.InputSystem.LowLevel.IInputEventTypeInfo (an input event kind).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial interface IInputEventTypeInfo
    {
        Utilities.FourCC typeStatic { get; }
    }
}
