// Stand-in for UnityEngine.UI.SpriteState (sprites of a selectable per state).
using System;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }
}
