// Stand-in for UnityEngine.Audio.AudioMixerGroup (a mixer bus; nothing is mixed).
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
