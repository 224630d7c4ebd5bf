// Stand-in for Voxel Play's Voxel: one cell of a chunk (its definition index, colour, light,
// water level and texture rotation).
using System;
using UnityEngine;

namespace VoxelPlay {

    [Serializable]
    public partial struct Voxel {

        public ushort typeIndex;
        public Color32 color;
        public byte light;
        public byte torchLight;
        public byte opaque;
        byte waterLevel;
        byte rotation;

        public static readonly Voxel Empty = default(Voxel);

        public Voxel(VoxelDefinition type, Color32 color) : this() {
            Set(type, color);
        }

        /// <summary>The definition of this voxel, or null when the cell is empty.</summary>
        public VoxelDefinition type {
            get {
                if (typeIndex == 0) return null;
                return VoxelPlayEnvironment.GetVoxelDefinitionAt(typeIndex);
            }
        }

        public bool hasContent => typeIndex != 0;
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

        public void Set(VoxelDefinition type, Color32 color) {
            if (type == null) {
                Clear(light);
                return;
            }
            typeIndex = type.index;
            this.color = color;
            opaque = type.opaque;
            waterLevel = (byte)(type.renderType == RenderType.Water ? 15 : 0);
            rotation = 0;
        }

        /// <summary>Empties the cell, keeping the given light.</summary>
        public void Clear(byte light = 0) {
            this = default(Voxel);
            this.light = light;
        }

        public int GetWaterLevel() {
            return hasWater ? waterLevel : 0;
        }

        public void SetWaterLevel(int level) {
            waterLevel = (byte)Mathf.Clamp(level, 0, 15);
        }

        /// <summary>Texture rotation in quarter turns (0..3).</summary>
        public int GetTextureRotation() {
            return rotation & 3;
        }

        public void SetTextureRotation(int quarterTurns) {
            rotation = (byte)(quarterTurns & 3);
        }

        public float GetTextureRotationDegrees() {
            return GetTextureRotation() * 90f;
        }
    }
}
