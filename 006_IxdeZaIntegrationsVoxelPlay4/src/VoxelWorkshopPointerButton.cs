using UnityEngine;
using VoxelPlay;
using World.Authoring;
using World.Generation.Contracts;
using World.Identity;
using World.Runtime;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Primary is zero and therefore the default button.
    /// </summary>
    public enum VoxelWorkshopPointerButton : byte { Primary, Secondary }
}
