/*
 * Applies the same reflective capture to VoxelPlay's deferred vegetation requests, reusing
 * NativeDeferredLayout's field lookup, reads and Need checks. Qualify runs the write-side checks
 * and then the vegetation row shape. Root and Counter read the environment's private fields. Key,
 * Read, Default and RawSame turn one request into a NativeDeferredVegetationRow or compare two raw
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;

namespace IxdeZa.Bootstrap {
/// <summary>
/// Plain copy of one vegetation request with its definition replaced by a caller key; position
/// equality is delegated to NativeTreeRingLayout.Same.
/// </summary>
internal struct NativeDeferredVegetationRow {
    internal Vector3d Position;
    internal int Key, Remaining, Direction;
    internal bool Modified;

    internal bool Same(NativeDeferredVegetationRow row) {
        return NativeTreeRingLayout.Same(Position, row.Position) && Key == row.Key &&
            Remaining == row.Remaining && Direction == row.Direction && Modified == row.Modified;
    }
}

internal static class NativeDeferredVegetationLayout {
    internal static readonly string[] Names = { "pendingDeferredVegetation", "deferredVegListStack" };
    internal static readonly Type Row = typeof(VoxelPlayEnvironment).GetNestedType("VegetationRequest", BindingFlags.NonPublic);
    internal static readonly Type List = typeof(List<>).MakeGenericType(Row);
    internal static readonly Type Map = typeof(Dictionary<,>).MakeGenericType(typeof(long), List);
    internal static readonly Type Wrapper = NativeDeferredLayout.Field(typeof(VoxelPlayEnvironment), Names[1]).FieldType;
    internal static readonly Type Stack = NativeDeferredLayout.Field(Wrapper, "stack").FieldType;
    internal static readonly Type Entry = NativeDeferredLayout.Field(Map, "_entries").FieldType.GetElementType();
    /// <summary>
    /// Kept aligned with NativeDeferredLayout.Types so the same kind numbers apply; null marks the
    /// queue, set and chunk-array kinds that vegetation does not use.
    /// </summary>
    internal static readonly Type[] Types = { Map, List, null, null, null, null, Wrapper, Stack, Row.MakeArrayType(), Entry.MakeArrayType(), typeof(int[]), null, null, null, null, List.MakeArrayType() };

    /// <summary>
    /// Runs the full write-side qualification first, so vegetation capture also fails if the write
    /// types do not match.
    /// </summary>
    internal static void Qualify() {
        NativeDeferredLayout.Qualify();
        NativeDeferredLayout.Need(Row.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == 5 &&
            NativeDeferredLayout.Size(Row) == 48 && NativeDeferredLayout.Size(Entry) <= 24 &&
            UnsafeUtility.SizeOf<NativeDeferredVegetationRow>() <= 64, "vegetation row/DTO shape");
        // Field counts for the dictionary, list, wrapper and stack built over the vegetation
        // element type.
        foreach (KeyValuePair<Type, int> expected in new[] {
            new KeyValuePair<Type, int>(Map, 10), new KeyValuePair<Type, int>(List, 4),
            new KeyValuePair<Type, int>(Wrapper, 1), new KeyValuePair<Type, int>(Stack, 4) })
            NativeDeferredLayout.Need(expected.Key.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == expected.Value, "vegetation BCL profile");
        NativeDeferredLayout.Need(NativeDeferredLayout.Field(Row, "position").FieldType == typeof(Vector3d) &&
            NativeDeferredLayout.Field(Row, "vd").FieldType == typeof(VoxelDefinition) &&
            NativeDeferredLayout.Field(Row, "growRemaining").FieldType == typeof(int) &&
            NativeDeferredLayout.Field(Row, "growDirection").FieldType == typeof(int) &&
            NativeDeferredLayout.Field(Row, "allowModified").FieldType == typeof(bool), "vegetation field types");
    }

    internal static object Root(VoxelPlayEnvironment env, int i) {
        return NativeDeferredLayout.Field(typeof(VoxelPlayEnvironment), Names[i]).GetValue(env);
    }
    internal static int Counter(VoxelPlayEnvironment env) {
        return NativeDeferredLayout.Int(env, "pendingDeferredVegetationCount");
    }
    /// <summary>
    /// Unlike NativeDeferredLayout.Key, scans every binding. A missing definition or an unbound one
    /// gives null. A reference that the type's own == reports as null throws. Bindings that
    /// disagree on the key, or that are not Voxel content, also throw.
    /// </summary>
    internal static string Key(object row, IxdeZaPackRuntimeBindings bindings, global::IxdeZa.Core.Content.FrozenContentRegistry content) {
        VoxelDefinition value = (VoxelDefinition)NativeDeferredLayout.Read(row, "vd");
        if ((object)value == null) return null;
        NativeDeferredLayout.Need(value != null, "destroyed physical vegetation definition");
        string result = null;
        for (int i = 0; i < bindings.VoxelBindings.Count; i++) if ((object)bindings.VoxelBindings[i].Definition == (object)value) {
            global::IxdeZa.Core.Content.ContentDeclaration d = content.GetDeclaration(bindings.VoxelBindings[i].Content);
            NativeDeferredLayout.Need(d.Kind == global::IxdeZa.Core.Content.ContentKind.Voxel && (result == null || result == d.Key.Value), "ambiguous/non-VOXEL vegetation definition");
            result = d.Key.Value;
        }
        return result;
    }
    /// <summary>
    /// Copies every field except vd, whose place is taken by the given key.
    /// </summary>
    internal static NativeDeferredVegetationRow Read(object row, int key) {
        return new NativeDeferredVegetationRow {
            Position = (Vector3d)NativeDeferredLayout.Read(row, "position"), Key = key,
            Remaining = NativeDeferredLayout.Int(row, "growRemaining"),
            Direction = NativeDeferredLayout.Int(row, "growDirection"),
            Modified = (bool)NativeDeferredLayout.Read(row, "allowModified")
        };
    }
    /// <summary>
    /// Compares positions by bit pattern, so a -0.0 or NaN coordinate does not count as default; vd
    /// must also be null.
    /// </summary>
    internal static bool Default(object row) {
        NativeDeferredVegetationRow r = Read(row, -1);
        return NativeDeferredLayout.Read(row, "vd") == null && BitConverter.DoubleToInt64Bits(r.Position.x) == 0 &&
            BitConverter.DoubleToInt64Bits(r.Position.y) == 0 && BitConverter.DoubleToInt64Bits(r.Position.z) == 0 &&
            r.Remaining == 0 && r.Direction == 0 && !r.Modified;
    }
    /// <summary>
    /// vd is compared by reference because the operands are typed object; the remaining fields are
    /// compared through rows built with key 0.
    /// </summary>
    internal static bool RawSame(object a, object b) {
        return NativeDeferredLayout.Read(a, "vd") == NativeDeferredLayout.Read(b, "vd") && Read(a, 0).Same(Read(b, 0));
    }
}
}
