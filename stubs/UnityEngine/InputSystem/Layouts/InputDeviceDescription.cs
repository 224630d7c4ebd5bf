// Stand-in for UnityEngine.InputSystem.Layouts.InputDeviceDescription: where a device comes from.
// The stand-in's devices are fed from the player's standard input.
namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string product { get; set; }

        public override string ToString() => interfaceName + ":" + deviceClass + (string.IsNullOrEmpty(product) ? "" : " " + product);
    }
}
