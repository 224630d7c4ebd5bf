// Stand-in for UnityEngine.InputSystem.LowLevel.KeyboardState (the keys held on a keyboard).
using System.Collections.Generic;

namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct KeyboardState : IInputStateTypeInfo
    {
        internal Key[] m_Keys;

        public KeyboardState(params Key[] pressedKeys) { m_Keys = pressedKeys ?? new Key[0]; }

        public static Utilities.FourCC Format => new Utilities.FourCC('K', 'E', 'Y', 'S');
        public Utilities.FourCC format => Format;

        public void Set(Key key, bool state)
        {
            var keys = new List<Key>(m_Keys ?? new Key[0]);
            keys.Remove(key);
            if (state) keys.Add(key);
            m_Keys = keys.ToArray();
        }

        public void Press(Key key) => Set(key, true);
        public void Release(Key key) => Set(key, false);
        public bool Get(Key key) => m_Keys != null && System.Array.IndexOf(m_Keys, key) >= 0;
    }
}
