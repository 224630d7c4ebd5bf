// Stand-in for UnityEngine.Animation (the legacy animation component): its clips by name and their
// playback states; nothing is drawn, and a state's time moves only as the caller sets it.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();
        AnimationClip m_Clip;

        /// <summary>The default clip; setting it adds a state for it under its name.</summary>
        public AnimationClip clip
        {
            get => m_Clip;
            set
            {
                m_Clip = value;
                if (value != null && this[value.name] == null) m_States.Add(new AnimationState(value, value.name));
            }
        }

        public AnimationState this[string name]
        {
            get
            {
                foreach (AnimationState state in m_States)
                    if (state.name == name) return state;
                return null;
            }
        }

        public bool IsPlaying(string name)
        {
            AnimationState state = this[name];
            return state != null && state.enabled;
        }

        /// <summary>Plays the named clip, stopping the others; false when no clip has that name.</summary>
        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null) return false;
            foreach (AnimationState other in m_States) other.enabled = ReferenceEquals(other, state);
            return true;
        }

        public void Stop()
        {
            foreach (AnimationState state in m_States)
            {
                state.enabled = false;
                state.time = 0f;
            }
        }

        public void Sample() { }

        public IEnumerator GetEnumerator() => m_States.GetEnumerator();
    }
}
