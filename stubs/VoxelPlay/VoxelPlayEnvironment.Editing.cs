// Stand-in for Voxel Play's VoxelPlayEnvironment editing calls: placing, colouring and rotating
// voxels, carving and adding micro voxels at a ray hit, capturing a box of the world as a model and
// turning a model into a GameObject. Changed chunks are registered and redrawn (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        /// <summary>Centre of the voxel that holds a position.</summary>
        public Vector3d GetVoxelPosition(Vector3d position) {
            return new Vector3d(Math.Floor(position.x) + 0.5, Math.Floor(position.y) + 0.5, Math.Floor(position.z) + 0.5);
        }

        public void VoxelPlace(List<Vector3d> positions, VoxelDefinition voxelType, Color32 tintColor) {
            if (positions == null) return;
            foreach (Vector3d position in positions) VoxelPlace(position, voxelType, tintColor);
        }

        bool TryGetFilledVoxel(Vector3d position, out VoxelChunk chunk, out int voxelIndex) {
            return GetVoxelIndex(position, out chunk, out voxelIndex, false) && chunk != null && chunk.voxels[voxelIndex].hasContent;
        }

        void Changed(VoxelChunk chunk) {
            RegisterChunkChanges(chunk);
            ChunkRedraw(chunk);
        }

        /// <summary>Sets the texture rotation (quarter turns) of the voxel at a position.</summary>
        public void VoxelSetTexturesRotation(Vector3d position, int rotation) {
            if (!TryGetFilledVoxel(position, out VoxelChunk chunk, out int index)) return;
            chunk.voxels[index].SetTextureRotation(rotation & 3);
            Changed(chunk);
        }

        /// <summary>Turns the voxel's textures by direction quarter turns; false when there is no voxel.</summary>
        public bool VoxelRotateTextures(Vector3d position, int direction) {
            if (!TryGetFilledVoxel(position, out VoxelChunk chunk, out int index)) return false;
            chunk.voxels[index].SetTextureRotation(((chunk.voxels[index].GetTextureRotation() + direction) % 4 + 4) % 4);
            Changed(chunk);
            return true;
        }

        /// <summary>Turns a voxel about Y by the given angle (whole quarter turns; the stand-in keeps no other axes).</summary>
        public void VoxelRotate(VoxelChunk chunk, int voxelIndex, float angleX, float angleY, float angleZ) {
            if (chunk == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length || !chunk.voxels[voxelIndex].hasContent) return;
            int turns = Mathf.RoundToInt(angleY / 90f);
            chunk.voxels[voxelIndex].SetTextureRotation(((chunk.voxels[voxelIndex].GetTextureRotation() + turns) % 4 + 4) % 4);
            Changed(chunk);
        }

        public void VoxelSetColor(VoxelChunk chunk, int voxelIndex, Color32 color) {
            if (chunk == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length || !chunk.voxels[voxelIndex].hasContent) return;
            chunk.voxels[voxelIndex].color = color;
            Changed(chunk);
        }

        static int MicroIndex(int x, int y, int z) => y * MicroVoxels.SIZE * MicroVoxels.SIZE + z * MicroVoxels.SIZE + x;

        /// <summary>Colours the micro voxel at a position (a whole voxel is split into micro voxels first); false when
        /// there is none or it already has the colour.</summary>
        public bool MicroVoxelSetColor(Vector3d position, Color32 color) {
            if (!TryGetFilledVoxel(position, out VoxelChunk chunk, out int index)) return false;
            MicroVoxels micro = GetMicroVoxels(chunk, index);
            if (micro == null) {
                // A whole voxel of a definition that supports them becomes a full set of micro voxels.
                if (chunk.voxels[index].type == null || !chunk.voxels[index].type.supportsMicroVoxels) return false;
                micro = new MicroVoxels { placedInCell = true };
                micro.Fill();
                chunk.SetMicroVoxels(index, micro);
            }
            Vector3d cell = GetVoxelPosition(position) - new Vector3d(0.5, 0.5, 0.5);
            int mx = Mathf.Clamp((int)((position.x - cell.x) * MicroVoxels.SIZE), 0, MicroVoxels.SIZE - 1);
            int my = Mathf.Clamp((int)((position.y - cell.y) * MicroVoxels.SIZE), 0, MicroVoxels.SIZE - 1);
            int mz = Mathf.Clamp((int)((position.z - cell.z) * MicroVoxels.SIZE), 0, MicroVoxels.SIZE - 1);
            int microIndex = MicroIndex(mx, my, mz);
            if (!micro.IsOccupied(microIndex)) return false;
            Color32 before = micro.GetCellColor(microIndex, new Color32(255, 255, 255, 255));
            if (before.r == color.r && before.g == color.g && before.b == color.b && before.a == color.a) return false;
            micro.SetCellColor(microIndex, color);
            Changed(chunk);
            return true;
        }

        /// <summary>The voxel cell and micro cell a point falls in.</summary>
        void MicroCell(Vector3 point, out Vector3d cell, out int mx, out int my, out int mz) {
            cell = new Vector3d(Math.Floor(point.x), Math.Floor(point.y), Math.Floor(point.z));
            mx = Mathf.Clamp((int)((point.x - cell.x) * MicroVoxels.SIZE), 0, MicroVoxels.SIZE - 1);
            my = Mathf.Clamp((int)((point.y - cell.y) * MicroVoxels.SIZE), 0, MicroVoxels.SIZE - 1);
            mz = Mathf.Clamp((int)((point.z - cell.z) * MicroVoxels.SIZE), 0, MicroVoxels.SIZE - 1);
        }

        /// <summary>Sets (or clears) a cube of size micro voxels from (mx, my, mz), kept inside the cell; true when any changed.</summary>
        static bool MicroCube(MicroVoxels micro, int mx, int my, int mz, int size, bool occupied) {
            bool changed = false;
            size = Math.Max(1, size);
            for (int y = my; y < Math.Min(MicroVoxels.SIZE, my + size); y++)
                for (int z = mz; z < Math.Min(MicroVoxels.SIZE, mz + size); z++)
                    for (int x = mx; x < Math.Min(MicroVoxels.SIZE, mx + size); x++) {
                        if (micro.IsOccupied(x, y, z) == occupied) continue;
                        if (occupied) micro.SetOccupied(x, y, z); else micro.SetUnoccupied(x, y, z);
                        changed = true;
                    }
            return changed;
        }

        /// <summary>Adds a cube of micro voxels just outside the hit surface (making the voxel when the cell is empty).</summary>
        public bool MicroVoxelPlace(ref VoxelHitInfo hitInfo, int size, VoxelDefinition voxelType, float amount, Color32 color, int rotation) {
            if (voxelType == null || !voxelType.supportsMicroVoxels) return false;
            MicroCell(hitInfo.point + hitInfo.normal * (0.5f / MicroVoxels.SIZE), out Vector3d cell, out int mx, out int my, out int mz);
            if (!GetVoxelIndex(cell + new Vector3d(0.5, 0.5, 0.5), out VoxelChunk chunk, out int index, true)) return false;
            MicroVoxels micro = GetMicroVoxels(chunk, index);
            if (chunk.voxels[index].hasContent && micro == null) return false;
            if (!chunk.voxels[index].hasContent) {
                chunk.voxels[index].Set(voxelType, color);
                chunk.voxels[index].SetTextureRotation(rotation & 3);
                micro = new MicroVoxels { placedInCell = true };
                chunk.SetMicroVoxels(index, micro);
            }
            bool changed = MicroCube(micro, mx, my, mz, size, true);
            if (changed) {
                micro.needsMeshDataUpdate = true;
                chunk.voxels[index].opaque = micro.GetOpaqueProportional();
                Changed(chunk);
            }
            return changed;
        }

        /// <summary>Carves a cube of micro voxels just inside the hit surface; a voxel left with none is removed.</summary>
        public bool MicroVoxelDestroy(ref VoxelHitInfo hitInfo, int size) {
            MicroCell(hitInfo.point - hitInfo.normal * (0.5f / MicroVoxels.SIZE), out Vector3d cell, out int mx, out int my, out int mz);
            if (!TryGetFilledVoxel(cell + new Vector3d(0.5, 0.5, 0.5), out VoxelChunk chunk, out int index)) return false;
            MicroVoxels micro = GetMicroVoxels(chunk, index);
            if (micro == null) {
                micro = new MicroVoxels { placedInCell = true };
                micro.Fill();
                chunk.SetMicroVoxels(index, micro);
            }
            bool changed = MicroCube(micro, mx, my, mz, size, false);
            if (!changed) return false;
            if (micro.isEmpty) {
                chunk.ClearMicroVoxels(index);
                chunk.voxels[index].Clear(chunk.voxels[index].light);
            } else {
                micro.needsMeshDataUpdate = true;
                chunk.voxels[index].opaque = micro.GetOpaqueProportional();
            }
            Changed(chunk);
            return true;
        }

        /// <summary>A model of the voxels inside a box (whole cells from its minimum corner), with their colours when asked.</summary>
        public ModelDefinition ModelWorldCapture(Bounds bounds, bool captureColors) {
            Vector3 min = bounds.min, max = bounds.max;
            int x0 = Mathf.FloorToInt(min.x), y0 = Mathf.FloorToInt(min.y), z0 = Mathf.FloorToInt(min.z);
            int sx = Math.Max(1, Mathf.CeilToInt(max.x) - x0), sy = Math.Max(1, Mathf.CeilToInt(max.y) - y0), sz = Math.Max(1, Mathf.CeilToInt(max.z) - z0);
            ModelDefinition model = ScriptableObject.CreateInstance<ModelDefinition>();
            model.sizeX = sx; model.sizeY = sy; model.sizeZ = sz;
            List<ModelBit> bits = new List<ModelBit>();
            for (int y = 0; y < sy; y++)
                for (int z = 0; z < sz; z++)
                    for (int x = 0; x < sx; x++) {
                        Voxel voxel = GetVoxel(new Vector3d(x0 + x + 0.5, y0 + y + 0.5, z0 + z + 0.5), false);
                        if (!voxel.hasContent) continue;
                        bits.Add(new ModelBit {
                            voxelIndex = y * sz * sx + z * sx + x,
                            voxelDefinition = voxel.type,
                            color = captureColors ? voxel.color : new Color32(255, 255, 255, 255),
                            rotation = voxel.GetTextureRotationDegrees()
                        });
                    }
            model.bits = bits.ToArray();
            return model;
        }

        /// <summary>A GameObject showing a model (built by the stand-in's converter).</summary>
        public GameObject VoxelCreateGameObject(ModelDefinition model, bool addCollider = true) {
            return VoxelPlayConverter.GenerateVoxelObject(model, Vector3.zero, Vector3.one, addCollider);
        }

        /// <summary>Rebuilds a definition's texture data; the stand-in keeps none.</summary>
        public void UpdateVoxelDefinitionTextures(VoxelDefinition voxelDefinition) { }
    }
}
