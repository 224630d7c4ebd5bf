/*
 * Sets the environment's anti-tiling flag to the given value and throws on a null environment.
 */
using System;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>Declares presentation-only terrain settings for an environment.</summary>
public static class VoxelPlay4TerrainPresentationPolicy
{
    public static void Apply(VoxelPlayEnvironment environment, bool enableAntiTiling)
    {
        if (environment == null) throw new ArgumentNullException(nameof(environment));
        environment.enableAntiTiling = enableAntiTiling;
    }
}
