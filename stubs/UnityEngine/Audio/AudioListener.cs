// Stand-in for UnityEngine.AudioListener (the ears of the scene; global volume and pause).
namespace UnityEngine
{
    public sealed partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
