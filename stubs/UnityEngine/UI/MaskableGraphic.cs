// Stand-in for UnityEngine.UI.MaskableGraphic (a graphic that masks can clip).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract partial class MaskableGraphic : Graphic
    {
        [Serializable]
        public class CullStateChangedEvent : UnityEvent<bool> { }

        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public CullStateChangedEvent onCullStateChanged { get; set; } = new CullStateChangedEvent();
        /// <summary>
        /// These bodies are empty; Unity's recompute clipping and masking.
        /// </summary>
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }
}
