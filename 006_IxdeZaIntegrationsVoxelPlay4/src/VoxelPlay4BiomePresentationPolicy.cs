using System;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Unity-owned biome tint presentation settings. It never inspects player
    /// hit/edit intent or writes canonical terrain.
    /// </summary>
    public static class VoxelPlay4BiomePresentationPolicy
    {
        public const float DefaultTransitionWidth = 0.05f;

        public static void Apply(VoxelPlayEnvironment environment, bool enabled,
            float transitionWidth = DefaultTransitionWidth)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            // Both bounds are checked before any field is written, so a rejected width leaves the
            // environment unchanged.
            if (transitionWidth < 0.001f || transitionWidth > 0.5f)
                throw new ArgumentOutOfRangeException(nameof(transitionWidth));
            environment.enableBiomeTinting = enabled;
            environment.biomeTransitionWidth = transitionWidth;
        }
    }
}
