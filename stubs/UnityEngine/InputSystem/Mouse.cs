// Stand-in for UnityEngine.InputSystem.Mouse: position, motion, scroll and buttons that the player feeds.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class Mouse : InputDevice
    {
        public Mouse()
        {
            name = "Mouse";
            position = new Vector2Control(this, "position", false);
            delta = new Vector2Control(this, "delta", true);
            scroll = new Vector2Control(this, "scroll", true);
            leftButton = new ButtonControl(this, "leftButton");
            rightButton = new ButtonControl(this, "rightButton");
            middleButton = new ButtonControl(this, "middleButton");
            forwardButton = new ButtonControl(this, "forwardButton");
            backButton = new ButtonControl(this, "backButton");
            press = leftButton;
            position.Set(new Vector2(Screen.width / 2f, Screen.height / 2f));
            position.BeginFrame();
        }

        static Mouse s_Current;

        public static Mouse current
        {
            get
            {
                InputSystem.EnsureDefaultDevices();
                return s_Current;
            }
            internal set => s_Current = value;
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl press { get; }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        /// <summary>
        /// Only the position control is set here and no system cursor moves, unlike the Input
        /// System, which warps the real cursor.
        /// </summary>
        public void WarpCursorPosition(Vector2 position) => this.position.Set(position);

        internal override void BeginFrame()
        {
            position.BeginFrame();
            delta.BeginFrame();
            scroll.BeginFrame();
            leftButton.BeginFrame();
            rightButton.BeginFrame();
            middleButton.BeginFrame();
            forwardButton.BeginFrame();
            backButton.BeginFrame();
        }
    }
}
