/*
 * Pairs each built-in door's runtime open-state voxel in a prepared world with the authored
 * closed-state voxel it comes from. Each pair becomes a model-reference input carrying the door's
 * open yaw. CreateInputs walks the door catalog in order: FindUniqueRuntimeDoor locates the
 * runtime definition through the content bindings, and FindSingleAsset locates the authored asset.
 * Any missing or ambiguous piece throws rather than skipping the door.
 */
using System; using System.Collections.Generic; using System.IO; using IxdeZa.Core.Content; using IxdeZa.Core.Kernel; using IxdeZa.Integrations.VoxelPlay4; using IxdeZa.Packs.BuiltIn; using UnityEngine; using VoxelPlay;

namespace IxdeZa.Bootstrap {
    /// <summary>Resolves the prepared runtime door definitions referenced by authored item models without mutating them.</summary>
    public static class IxdeZaGenerationDoorModels {
        public static IxdeZaGenerationModelReferences.Input[] CreateInputs(WorldDefinition world, FrozenContentRegistry content, IEnumerable<VoxelPlay4Binding> bindings) {
            if (world == null || content == null || bindings == null) throw new InvalidDataException("Prepared world and bindings required.");
            // The bindings are copied once so the enumerable is not re-enumerated for every door.
            List<VoxelPlay4Binding> rows = new List<VoxelPlay4Binding>(bindings);
            List<IxdeZaGenerationModelReferences.Input> inputs = new List<IxdeZaGenerationModelReferences.Input>();
            foreach (BuiltInDoorStateDescriptor door in BuiltInDoorContentCatalog.Doors) {
                ContentHandle handle = content.Resolve(door.OpenKey); VoxelDefinition runtime = FindUniqueRuntimeDoor(rows, handle, door.OpenKey);
                // The runtime door must have a model and appear in the world's moreVoxels. This
                // keeps inputs limited to definitions the prepared world actually contains.
                if (runtime == null || runtime.model == null || world.moreVoxels == null || Array.IndexOf(world.moreVoxels, runtime) < 0) throw new InvalidDataException("Runtime door is not present in the prepared world: " + door.OpenKey);
                VoxelDefinition source = IxdeZaBuiltInPalette.LoadVoxel(FindSingleAsset(door.ClosedKey));
                if (source.model == null) throw new InvalidDataException("Authored door model is missing: " + door.ClosedKey);
                inputs.Add(new IxdeZaGenerationModelReferences.Input { key = door.OpenKey.Value, sourceKey = door.ClosedKey.Value, recipe = "built_in.door-state.v1:model-local-yaw-v1", yawDegrees = door.OpenYawDegrees, sourceModel = source.model, model = runtime.model });
            }
            return inputs.ToArray();
        }
        private static VoxelDefinition FindUniqueRuntimeDoor(List<VoxelPlay4Binding> rows, ContentHandle handle, ContentKey openKey) {
            VoxelDefinition match = null; int count = 0;
            // The scan stops at the second match because that already makes the binding ambiguous;
            // zero or two matches both throw.
            for (int i = 0; i < rows.Count; i++) if (rows[i].Content == handle) { match = rows[i].Definition; count++; if (count > 1) break; }
            if (count != 1) throw new InvalidDataException("Missing or ambiguous runtime door binding: " + openKey);
            return match;
        }
        private static BuiltInAssetEntry FindSingleAsset(ContentKey key) {
            IReadOnlyList<BuiltInAssetEntry> items = BuiltInContentCatalog.Assets; BuiltInAssetEntry match = null;
            // A duplicate key throws as soon as it is seen, so the key must be unique across the
            // whole catalog.
            for (int i = 0; i < items.Count; i++) if (items[i].Key == key) { if (match != null) throw new System.InvalidOperationException("Sequence contains more than one matching element"); match = items[i]; }
            if (match == null) throw new System.InvalidOperationException("Sequence contains no matching element");
            return match;
        }
    }
}
