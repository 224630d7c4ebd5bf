// Stand-in for UnityEngine.InputSystem.LowLevel.StateEvent (an event carrying a device's full state).
namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct StateEvent : IInputEventTypeInfo
    {
        public static Utilities.FourCC Type => new Utilities.FourCC('S', 'T', 'A', 'T');
        public Utilities.FourCC typeStatic => Type;
    }
}
