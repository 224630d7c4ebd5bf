using VoxelPlay;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Marks the preserved debug HUD's message pipeline as IxdeZa-owned.
    /// VoxelPlayUI deliberately handles mined drops with a ground notification.
    /// Add this exact class to the HUD object instead of editing VoxelPlay's
    /// Asset source or depending on the optional VoxelPlay Inventory package.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VoxelPlay4IxdeZaUiBridge : VoxelPlayUI
    {
    }
}
