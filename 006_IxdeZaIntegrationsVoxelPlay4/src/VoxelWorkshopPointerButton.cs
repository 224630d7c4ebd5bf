/*
 * Byte enum for the two workshop pointer buttons: Primary 0, Secondary 1.
 */
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Generation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum VoxelWorkshopPointerButton : byte { Primary, Secondary }
}
