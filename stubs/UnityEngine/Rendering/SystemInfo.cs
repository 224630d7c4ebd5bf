// Stand-in for UnityEngine.SystemInfo: the machine as the player reports it (no graphics device with
// -nographics).
using System;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        static bool NoGraphics => Application.HasArgument("-nographics");

        public static Rendering.GraphicsDeviceType graphicsDeviceType => NoGraphics ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => NoGraphics ? "Null Device" : "IxdeZa stand-in device";
        public static string graphicsDeviceVendor => "IxdeZa";
        public static string graphicsDeviceVersion => NoGraphics ? "NULL 1.0 [1.0]" : "Vulkan 1.3";
        public static int graphicsMemorySize => NoGraphics ? 0 : 4096;
        public static int graphicsShaderLevel => 50;
        public static bool supportsInstancing => !NoGraphics;
        public static bool supportsComputeShaders => !NoGraphics;
        public static int maxComputeBufferInputsVertex => NoGraphics ? 0 : 31;
        public static int maxTextureSize => 16384;
        public static bool supports2DArrayTextures => true;
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Unity reports the processor speed in MHz and the real OS family; here the frequency is
        /// always 0 and the family always Linux.
        /// </summary>
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Linux;
        public static string deviceModel => "PC";
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => unsupportedIdentifier;
        public static DeviceType deviceType => DeviceType.Desktop;
    }
}
