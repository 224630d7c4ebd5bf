/*
 * Draws an item fixed to one face of a voxel cell. A projectile view supplies the visual, and a
 * point light is copied from the item's prefab when it has one. TryGetPose turns a
 * SurfaceAttachmentObject row into a position and rotation, but only when both its support and
 * target cells resolve to loaded, active chunks. SetPose then places the visual and shows it.
 * TryGetAnchor gives the same position without checking the environment.
 */
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>Projection-only pose for an exact support-cell face. It reconstructs geometry but is never authority.</summary>
public sealed class VoxelPlay4SurfaceAttachmentView : IDisposable
{
    readonly VoxelPlay4ProjectileView _rendering;
    public GameObject? Visual => _rendering.Visual;
    public Light? PointLight { get; }
    public VoxelPlay4SurfaceAttachmentView(Transform? parent, ItemDefinition item)
    {
        _rendering = new VoxelPlay4ProjectileView(parent, item);
        // Without a visual there is nothing to attach, so no light is built either.
        if (Visual == null) return;
        Visual.SetActive(false); Visual.name = "IxdeZa attachment " + item.name;
        // Uses the icon prefab when the item has no prefab, and finds lights in inactive children
        // too.
        var prefab = item.prefab != null ? item.prefab : item.iconPrefab; var light = prefab.GetComponentInChildren<Light>(true);
        if (light != null && light.type == LightType.Point)
        {
            // The light keeps its offset from the prefab root, converted into the visual's local
            // space.
            var lightObject = new GameObject("Attachment point light"); lightObject.transform.SetParent(Visual.transform, false); lightObject.transform.localPosition = prefab.transform.InverseTransformPoint(light.transform.position);
            PointLight = lightObject.AddComponent<Light>(); PointLight.type = LightType.Point; PointLight.color = light.color; PointLight.intensity = light.intensity; PointLight.range = light.range; PointLight.shadows = LightShadows.None;
            // The Unity light is on unless the environment supports bright point lights without
            // URP native lights.
            PointLight.enabled = !VoxelPlayEnvironment.supportsBrightPointLights || VoxelPlayEnvironment.supportsURPNativeLights;
            // A virtual VoxelPlayLight with the same color, intensity and range is added alongside
            // the Unity light.
            var virtualLight = lightObject.AddComponent<VoxelPlayLight>(); virtualLight.virtualLight = true; virtualLight.lightColor = light.color; virtualLight.lightIntensity = light.intensity; virtualLight.lightRange = light.range;
        }
    }
    public void SetPose(Vector3 position, Quaternion rotation) { if (Visual == null) return; Visual.transform.SetPositionAndRotation(position, rotation); Visual.SetActive(true); }
    public void Dispose() => _rendering.Dispose();
    public static bool TryGetPose(VoxelPlayEnvironment environment, SurfaceAttachmentObject row, out Vector3 position, out Quaternion rotation)
    {
        position = default; rotation = Quaternion.identity;
        if (environment == null || !environment.initialized || row == null || !TryCell(environment, row.Support, out var support) || !TryCell(environment, row.Target, out _)) return false;
        // A 0.51 offset puts the item just outside the cell face, which lies 0.5 from the center.
        var normal = Normals[(int)row.Face]; position = support + normal * .51f;
        // A face pointing down is flipped, a face pointing up keeps identity, and a side face is
        // tilted 40 degrees about the horizontal axis across it.
        rotation = normal.y < 0 ? Quaternion.Euler(180, 0, 0) : normal.y > 0 ? Quaternion.identity : Quaternion.AngleAxis(40, Vector3.Cross(Vector3.up, normal));
        return true;
    }
    /// <summary>
    /// The environment lookup must give back the same local index and a populated, active chunk, so
    /// a cell in an unloaded chunk fails.
    /// </summary>
    static bool TryCell(VoxelPlayEnvironment environment, VoxelAddress cell, out Vector3 center) => TryCellCenter(cell, out center) && environment.GetVoxelIndex(new Vector3d(center.x, center.y, center.z), out var chunk, out var local, false) && chunk != null && chunk.isPopulated && chunk.gameObject.activeInHierarchy && chunk.voxels != null && local == cell.LocalIndex && (uint)local < chunk.voxels.Length;
    public static bool TryGetAnchor(SurfaceAttachmentObject row, out Vector3 position)
    {
        position = default;
        if (row == null || !TryCellCenter(row.Support, out var support)) return false;
        position = support + Normals[(int)row.Face] * .51f; return true;
    }
    static bool TryCellCenter(VoxelAddress cell, out Vector3 center)
    {
        center = default;
        if ((uint)cell.LocalIndex >= VoxelPlayEnvironment.CHUNK_SIZE * VoxelPlayEnvironment.CHUNK_SIZE * VoxelPlayEnvironment.CHUNK_SIZE) return false;
        const int size = VoxelPlayEnvironment.CHUNK_SIZE;
        // The index breaks down as x = i % size, z = (i / size) % size and y = i / size². With
        // size 16, index 273 gives local (1, 1, 1) and a center at chunk·16 + 1.5.
        double x = cell.Chunk.X * (double)size + cell.LocalIndex % size + .5, y = cell.Chunk.Y * (double)size + cell.LocalIndex / (size * size) + .5, z = cell.Chunk.Z * (double)size + cell.LocalIndex / size % size + .5;
        if (Math.Abs(x) >= 32768 || Math.Abs(y) >= 32768 || Math.Abs(z) >= 32768) return false;
        center = new Vector3((float)x, (float)y, (float)z); return true;
    }
    /// <summary>
    /// Indexed by face in the order left, right, down, up, back, forward.
    /// </summary>
    static readonly Vector3[] Normals = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
}
