/*
 * Immutable snapshot of one gauge for display, with its text and fraction made safe at
 * construction.
 */
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>A filled gauge: its label, the printed reading and its fraction.</summary>
    public readonly struct IxdeZaStatusBarView
    {
        public IxdeZaStatusBarView(string label, string reading, float normalized, Color colour)
        {
            Label = label ?? string.Empty;
            Reading = reading ?? string.Empty;
            // 1.4 becomes 1 and -0.2 becomes 0.
            Normalized = Mathf.Clamp01(normalized);
            Colour = colour;
        }

        public string Label { get; }

        public string Reading { get; }

        public float Normalized { get; }

        public Color Colour { get; }
    }
}
