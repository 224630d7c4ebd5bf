// Stand-in for UnityEngine.InputSystem.InputControl<TValue> (a control with a typed value).
namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public virtual TValue ReadDefaultValue() => default;
        public override object ReadValueAsObject() => ReadValue();
        public TValue value => ReadValue();
    }
}
