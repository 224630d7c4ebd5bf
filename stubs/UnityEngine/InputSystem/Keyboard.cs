// Stand-in for UnityEngine.InputSystem.Keyboard: the keyboard the player feeds (stand-in members Press,
// Release, Tap, QueueText); key states change at the start of a frame.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class Keyboard : InputDevice
    {
        public const int KeyCount = 110;

        readonly KeyControl[] m_Keys = new KeyControl[KeyCount + 1];
        string m_PendingText = "";

        public Keyboard()
        {
            name = "Keyboard";
            for (int i = 1; i <= KeyCount; i++)
                m_Keys[i] = new KeyControl(this, (Key)i);
            anyKey = new AnyKeyControl(this);
            shiftKey = new EitherButtonControl(this, "shift", m_Keys[(int)Key.LeftShift], m_Keys[(int)Key.RightShift]);
            ctrlKey = new EitherButtonControl(this, "ctrl", m_Keys[(int)Key.LeftCtrl], m_Keys[(int)Key.RightCtrl]);
            altKey = new EitherButtonControl(this, "alt", m_Keys[(int)Key.LeftAlt], m_Keys[(int)Key.RightAlt]);
        }

        static Keyboard s_Current;

        public static Keyboard current
        {
            get
            {
                InputSystem.EnsureDefaultDevices();
                return s_Current;
            }
            internal set => s_Current = value;
        }

        public event Action<char> onTextInput;

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i > KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[i];
            }
        }

        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        /// <summary>
        /// Always null in this stub; on an Input System keyboard this is a real control.
        /// </summary>
        public KeyControl imeSelected => null;

        public System.Collections.Generic.IReadOnlyList<KeyControl> allKeys => new System.ArraySegment<KeyControl>(m_Keys, 1, KeyCount);

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl oem1Key => this[Key.OEM1];
        public KeyControl oem2Key => this[Key.OEM2];
        public KeyControl oem3Key => this[Key.OEM3];
        public KeyControl oem4Key => this[Key.OEM4];
        public KeyControl oem5Key => this[Key.OEM5];

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        /// <summary>Queues text to be typed at the start of the next frame (stand-in for the device).</summary>
        public void QueueText(string text) => m_PendingText += text;

        internal override void BeginFrame()
        {
            for (int i = 1; i <= KeyCount; i++) m_Keys[i].BeginFrame();
            if (m_PendingText.Length == 0) return;
            string text = m_PendingText;
            m_PendingText = "";
            foreach (char c in text)
            {
                try { onTextInput?.Invoke(c); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void SetKeys(Key[] pressed)
        {
            var set = new System.Collections.Generic.HashSet<Key>(pressed ?? new Key[0]);
            for (int i = 1; i <= KeyCount; i++) m_Keys[i].SetPending(set.Contains((Key)i));
        }

        sealed class AnyKeyControl : ButtonControl
        {
            readonly Keyboard m_Keyboard;
            public AnyKeyControl(Keyboard k) : base(k, "anyKey") { m_Keyboard = k; }
            bool Any(Func<ButtonControl, bool> f)
            {
                for (int i = 1; i <= KeyCount; i++) if (f(m_Keyboard.m_Keys[i])) return true;
                return false;
            }
            public override bool isPressed => Any(k => k.isPressed);
            public override bool wasPressedThisFrame => Any(k => k.wasPressedThisFrame);
            public override bool wasReleasedThisFrame => Any(k => k.wasReleasedThisFrame) && !isPressed;
        }

        sealed class EitherButtonControl : ButtonControl
        {
            readonly ButtonControl m_A, m_B;
            public EitherButtonControl(Keyboard k, string name, ButtonControl a, ButtonControl b) : base(k, name) { m_A = a; m_B = b; }
            public override bool isPressed => m_A.isPressed || m_B.isPressed;
            public override bool wasPressedThisFrame => (m_A.wasPressedThisFrame || m_B.wasPressedThisFrame) && !(m_A.WasPressedLastFrame || m_B.WasPressedLastFrame);
            public override bool wasReleasedThisFrame => !isPressed && (m_A.wasReleasedThisFrame || m_B.wasReleasedThisFrame);
        }
    }
}
