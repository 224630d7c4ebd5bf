using System;
using System.Collections.Generic;
using VoxelPlay;
using UnityEngine;
using Vector3d = VoxelPlay.Vector3d;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4 {
  public sealed partial class VoxelPlay4CustomVoxelGeometry {
    /// <summary>
    /// Exact capture from the prefab's colliders, placed as the voxel places its prefab (root
    /// pose, definition scale). A prefab that animates or runs scripts, a collider that cannot be
    /// bounded, or a reach beyond MaximumSupportedReach is refused. With storage every allocation
    /// is paid for; with a stamp the sources are recorded for later comparison.
    /// </summary>
    private static bool TryCaptureCore(VoxelDefinition definition, NativeStorageBudget.GrowingReservation storage, out VoxelPlay4CustomVoxelGeometry geometry, NativeIdentityStamp stamp) {
      geometry = null;
      if (definition == null || definition.prefab == null || !Finite(definition.scale) || !Finite(definition.offset)
        || !Finite(definition.offsetRandomRange) || !Finite(definition.rotation)) return false;
      Transform root = definition.prefab.transform;
      Collider[] colliders;
      if (storage != null) {
        if (!TryPaidColliders(root, storage, out colliders, stamp)) return false;
      } else {
        if (!WalkPaidColliders(root, null, null, false, out int count, out _, out _, out _)) return false;
        colliders = new Collider[count];
        if (!WalkPaidColliders(root, colliders, null, false, out int again, out _, out _, out _) || again != count) return false;
      }
      var parts = new List<Part>(colliders.Length);
      foreach (Collider collider in colliders) {
        stamp?.AdvancePartCollider();
        Matrix4x4 inherited = Matrix4x4.identity;
        for (Transform parent = collider.transform; parent != root; parent = parent.parent) {
          if (parent == null) return false;
          inherited = Matrix4x4.TRS(parent.localPosition, parent.localRotation, parent.localScale) * inherited;
        }
        Matrix4x4 matrix = Matrix4x4.TRS(root.localPosition, root.localRotation, definition.scale) * inherited;
        if (!TryPart(collider, matrix, root, definition.scale, out Part part, storage, stamp)) return false;
        // Triggers and disabled colliders stop nothing.
        if (!collider.enabled || collider.isTrigger) continue;
        parts.Add(part);
      }
      return TryFinish(definition, parts, out geometry);
    }

    /// <summary>
    /// Conservative capture: the envelope swept by the prefab's legacy animations or, for a still
    /// prefab, the envelope of its colliders and meshes in both root poses. No part is exact.
    /// </summary>
    internal static bool TryCaptureEnvelope(VoxelDefinition definition, out VoxelPlay4CustomVoxelGeometry geometry) {
      geometry = null;
      if (definition == null || definition.prefab == null || !Finite(definition.scale)) return false;
      if (!TrySweptEnvelope(definition, true, out List<Part> parts)) {
        parts = new List<Part>();
        if (!AddPoseEnvelopes(definition, definition.prefab.transform, true, parts)) return false;
      }
      return TryFinish(definition, parts, out geometry);
    }

    private static bool TryFinish(VoxelDefinition definition, List<Part> parts, out VoxelPlay4CustomVoxelGeometry geometry) {
      geometry = null;
      // Reach: the farthest any part can extend from the cell centre, whatever the rotation,
      // plus the placement offset and half its random range.
      double reach = 0;
      foreach (Part part in parts) reach = Math.Max(reach, (double)part.Center.magnitude + part.Half.magnitude + part.Round);
      reach += definition.offset.magnitude + (definition.offsetRandom ? definition.offsetRandomRange.magnitude * .5 : 0);
      if (double.IsNaN(reach) || double.IsInfinity(reach) || reach > MaximumSupportedReach) return false;
      geometry = new VoxelPlay4CustomVoxelGeometry(definition, parts.ToArray(), reach);
      return true;
    }

    /// <summary>
    /// Whether the geometry of the voxel at cellCenter (turned quarterTurn times about Y) may
    /// overlap the cell holding target. False when the inputs are out of range.
    /// </summary>
    internal bool TryMayOverlapCell(AbilityVector cellCenter, int quarterTurn, AbilityVector target, out bool mayOverlap) {
      mayOverlap = false;
      if (!Position(cellCenter) || !Position(target) || quarterTurn < 0 || quarterTurn > 3) return false;
      Vector3d block = new Vector3d(cellCenter.X, cellCenter.Y, cellCenter.Z);
      Vector3 rotation = _rotation, offset = _offset;
      if (_randomRotation) rotation.y += WorldRand.GetValueNoState(block) * 360f;
      if (_randomOffset) offset += new Vector3((WorldRand.GetValueNoState(block, 0) - 0.5f) * _offsetRange.x, (WorldRand.GetValueNoState(block, 1) - 0.5f) * _offsetRange.y, (WorldRand.GetValueNoState(block, 2) - 0.5f) * _offsetRange.z);
      Quaternion world = Quaternion.Euler(0, quarterTurn * 90, 0), place = world * Quaternion.Euler(rotation);
      Vector3 origin = world * offset;
      // The target cell relative to the source cell centre.
      double lowX = Math.Floor(target.X) - cellCenter.X, lowY = Math.Floor(target.Y) - cellCenter.Y, lowZ = Math.Floor(target.Z) - cellCenter.Z;
      foreach (Part part in _parts) {
        Vector3 center = origin + place * part.Center, x = place * part.X, y = place * part.Y, z = place * part.Z;
        if (!Finite(center)) return false;
        const double pad = 1e-4;
        for (int axis = 0; axis < 3; axis++) {
          double extent = Math.Abs(x[axis]) * part.Half.x + Math.Abs(y[axis]) * part.Half.y + Math.Abs(z[axis]) * part.Half.z + part.Round + pad;
          double low = axis == 0 ? lowX : axis == 1 ? lowY : lowZ;
          if (center[axis] + extent <= low || center[axis] - extent >= low + 1) goto NextPart;
        }
        mayOverlap = true;
        return true;
        NextPart:;
      }
      return true;
    }

    internal sealed partial class NativeIdentityStamp {
      private readonly partial struct NodeFact {
        internal bool Matches(Transform node, int components) =>
          node != null && _position.Equals(node.localPosition) && _rotation.Equals(node.localRotation) && _scale.Equals(node.localScale)
          && _active == node.gameObject.activeSelf && _children == node.childCount && _components == components;
      }
    }
  }
}
