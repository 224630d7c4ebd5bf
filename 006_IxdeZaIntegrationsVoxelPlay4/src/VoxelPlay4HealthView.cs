using System;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The player's health as the native player's life sees it: counted from zero up to the
    /// stat's whole range, so a value of 40 over a range -10..100 reads 50 of 110.
    /// </summary>
    public readonly struct VoxelPlay4HealthView
    {
        public VoxelPlay4HealthView(int current, int maximum)
        {
            if (maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum));
            if (current < 0 || current > maximum) throw new ArgumentOutOfRangeException(nameof(current));
            Current = current;
            Maximum = maximum;
        }

        public int Current { get; }
        public int Maximum { get; }
    }
}
