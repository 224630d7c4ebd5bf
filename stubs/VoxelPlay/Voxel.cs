// Stand-in for Voxel Play's Voxel: one cell of a chunk (its definition index, colour, light and
// flags: water level in the low four bits, texture rotation in the next two).
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial struct Voxel {

        const int WATER_MASK = 15;
        const int ROTATION_SHIFT = 4;
        const int ROTATION_MASK = 3 << ROTATION_SHIFT;

        public ushort typeIndex;
        public byte red, green, blue;
        public byte light;
        public byte torchLight;
        public byte opaque;
        byte _flags;

        public static readonly Voxel Empty = default(Voxel);

        /// <summary>The definition of this voxel, or null when the cell is empty.</summary>
        public VoxelDefinition type {
            get {
                if (typeIndex == 0) return null;
                return VoxelPlayEnvironment.GetVoxelDefinitionAt(typeIndex);
            }
        }

        public Color32 color {
            get { return new Color32(red, green, blue, 255); }
            set { red = value.r; green = value.g; blue = value.b; }
        }

        /// <summary>True for a game voxel; the empty voxel (0) and the engine's own hole and reserved
        /// kinds (1, 2), which mark cells that generation must leave open, hold no content.</summary>
        public bool hasContent => typeIndex > 2;
        public bool isEmpty => typeIndex == 0;

        public bool isSolid {
            get {
                VoxelDefinition t = type;
                return t != null && t.isSolid;
            }
        }

        public bool hasWater {
            get {
                VoxelDefinition t = type;
                return t != null && t.renderType == RenderType.Water;
            }
        }

        public void Set(VoxelDefinition type) {
            Set(type, type != null ? type.tintColor : new Color32(255, 255, 255, 255));
        }

        /// <summary>Sets the definition and colour; the cell keeps its texture rotation.</summary>
        public void Set(VoxelDefinition type, Color32 color) {
            if (type == null) {
                Clear(light);
                return;
            }
            typeIndex = type.index;
            this.color = color;
            opaque = type.opaque;
            _flags = (byte)((_flags & ROTATION_MASK) | (type.renderType == RenderType.Water ? WATER_MASK : 0));
        }

        /// <summary>Empties the cell, keeping the given light.</summary>
        public void Clear(byte light = 0) {
            this = default(Voxel);
            this.light = light;
        }

        public byte GetFlags() {
            return _flags;
        }

        public int GetWaterLevel() {
            return hasWater ? _flags & WATER_MASK : 0;
        }

        public void SetWaterLevel(int level) {
            _flags = (byte)((_flags & ~WATER_MASK) | Mathf.Clamp(level, 0, 15));
        }

        /// <summary>Texture rotation in quarter turns (0..3).</summary>
        public int GetTextureRotation() {
            return (_flags & ROTATION_MASK) >> ROTATION_SHIFT;
        }

        public void SetTextureRotation(int quarterTurns) {
            _flags = (byte)((_flags & ~ROTATION_MASK) | ((quarterTurns & 3) << ROTATION_SHIFT));
        }

        public float GetTextureRotationDegrees() {
            return GetTextureRotation() * 90f;
        }
    }
}
