/*
 * Holds a fixed table of door voxels, each pairing a closed-state key with an open-state key and
 * an opening yaw in degrees. CreateHiddenDeclarations finds each closed key among the supplied
 * assets and yields a voxel declaration for the matching open key. That declaration's hash covers
 * both keys, the source asset's hash and the yaw, so editing the source voxel changes the open
 * state's hash. IsOpenState reports whether a key is one of the table's open keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn
{
    public static class BuiltInDoorContentCatalog
    {
        public const string Schema = "built_in.door-state.v1";

        private static readonly BuiltInDoorStateDescriptor[] DoorStates = new[]
        {
            Door("built_in:voxel/vp/worlds/earth/voxels/other/door/voxeldoorleft", "built_in:voxel/state/door/vp_worlds_earth_voxeldoorleft/open", -90f),
            Door("built_in:voxel/vp/worlds/earth/voxels/other/door/voxeldoorright", "built_in:voxel/state/door/vp_worlds_earth_voxeldoorright/open", 90f),
            Door("built_in:voxel/vp/worlds/earth/voxels/other/door2/door-simple-left", "built_in:voxel/state/door/vp_worlds_earth_door_simple_left/open", -90f),
            Door("built_in:voxel/vp/worlds/earth/voxels/other/door2/door-simple-right", "built_in:voxel/state/door/vp_worlds_earth_door_simple_right/open", 90f)
        };

        public static IReadOnlyList<BuiltInDoorStateDescriptor> Doors { get; } = Array.AsReadOnly(DoorStates);

        public static IEnumerable<ContentDeclaration> CreateHiddenDeclarations(IReadOnlyList<BuiltInAssetEntry> assets)
        {
            // Because this is an iterator method, the null check runs only when enumeration
            // starts, not at the call.
            if (assets == null) throw new ArgumentNullException("assets");
            var byKey = new Dictionary<ContentKey, BuiltInAssetEntry>(assets.Count);
            // Dictionary.Add throws on a repeated asset key.
            for (var x = 0; x < assets.Count; x++) byKey.Add(assets[x].Key, assets[x]);
            foreach (var door in DoorStates)
            {
                BuiltInAssetEntry source;
                // Throwing here ends enumeration after earlier doors have already been yielded.
                if (!byKey.TryGetValue(door.ClosedKey, out source)) throw new InvalidOperationException("Door source voxel is missing: " + door.ClosedKey);
                // Invariant culture keeps the yaw text fixed across locales, e.g. -90f always
                // becomes "yaw=-90".
                var material = Schema + "|" + door.ClosedKey.Value + "|" + door.OpenKey.Value + "|" + source.SourceHash + "|yaw=" + door.OpenYawDegrees.ToString(CultureInfo.InvariantCulture);
                yield return new ContentDeclaration(door.OpenKey, ContentKind.Voxel, 1, Hash256.Compute(Encoding.UTF8.GetBytes(material)), Array.Empty<ContentKey>());
            }
        }

        public static bool IsOpenState(ContentKey key)
        {
            for (var x = 0; x < DoorStates.Length; x++) if (DoorStates[x].OpenKey == key) return true;
            return false;
        }

        private static BuiltInDoorStateDescriptor Door(string closed, string open, float yaw)
        {
            return new BuiltInDoorStateDescriptor(ContentKey.Parse(closed), ContentKey.Parse(open), yaw);
        }
    }
}
