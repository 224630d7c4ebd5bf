/*
 * Holds the data for each cell of a voxel template: the voxel value with its yaw and colour, and
 * the cell's position, material and foundation flag.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    public readonly struct VoxelTemplateState
    {
        public VoxelTemplateState(VoxelValue value, int yawQuarterTurns = 0, uint rgba = uint.MaxValue)
        {
            // Casting to uint folds negative values into the range check: -1 becomes 4294967295
            // and is rejected.
            if ((uint)yawQuarterTurns > 3U) throw new ArgumentOutOfRangeException("yawQuarterTurns");
            // Empty cells must keep the default appearance, yaw 0 and rgba uint.MaxValue.
            if (value.IsEmpty && (yawQuarterTurns != 0 || rgba != uint.MaxValue)) throw new ArgumentException("Empty template cells cannot carry appearance state.");
            Value = value;
            YawQuarterTurns = (byte)yawQuarterTurns;
            Rgba = rgba;
        }

        public VoxelValue Value { get; }
        public byte YawQuarterTurns { get; }
        public uint Rgba { get; }
    }

    public readonly struct VoxelTemplateCell
    {
        /// <summary>
        /// Coordinates and material are stored without any checks.
        /// </summary>
        public VoxelTemplateCell(int x, int y, int z, VoxelTemplateState state, ContentHandle material, bool extendFoundation = false)
        {
            X = x; Y = y; Z = z; State = state; Material = material; ExtendFoundation = extendFoundation;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public VoxelTemplateState State { get; }
        public ContentHandle Material { get; }
        public bool ExtendFoundation { get; }
    }

}
