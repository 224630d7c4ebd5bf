// Stand-in for UnityEngine.InputSystem.LowLevel.DeltaStateEvent (an event carrying part of a device's state).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct DeltaStateEvent : IInputEventTypeInfo
    {
        public static Utilities.FourCC Type => new Utilities.FourCC('D', 'L', 'T', 'A');
        public Utilities.FourCC typeStatic => Type;
    }
}
