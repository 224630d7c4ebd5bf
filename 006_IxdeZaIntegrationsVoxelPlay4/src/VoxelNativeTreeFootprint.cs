/*
 * Turns a Voxel Play tree model into the world voxel positions it may write, and freezes model
 * geometry so later changes can be detected. VoxelNativeTreeGeometry copies a model's dimensions,
 * offsets, flags and bit indices, checks them against entry and chunk budgets, and hashes a
 * canonical text form of them. Project uses that frozen copy and a root position to list points,
 * optionally quarter-turned, plus columns below the bottom layer. VoxelNativeTreeGeometryManifest
 * keeps one geometry per distinct model reference, combines their hashes into ConfigHash, and
 * rejects any model that is undeclared or no longer matches its snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Authoring;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public static class VoxelNativeTreeFootprint
    {
        public const int MaxEntries = 65536;
        public const int MaxCandidateChunks = 256;
        public static IReadOnlyList<VoxelDesignPoint> Project(VoxelNativeTreeGeometry geometry, Vector3d root)
        {
            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            // Floor rejects non-finite coordinates and throws on values outside the int range.
            int x0 = Floor(root.x), y0 = Floor(root.y), z0 = Floor(root.z);
            // The rotation comes from WorldRand keyed on the root, so the same root gives the same
            // turn each time; it is 0 when RandomRotation is off.
            int rotation = geometry.RandomRotation ? WorldRand.RangeNoState(0, 4, root, 1) : 0;
            // EntryCount was computed by the constructor with the same per-bit rule as this loop,
            // so the capacity equals the final count.
            var list = new List<VoxelDesignPoint>(geometry.EntryCount);
            foreach (int index in geometry.BitIndices)
            {
                Coordinates(geometry, index, rotation, out int lx, out int ly, out int lz);
                // checked turns coordinate overflow into an OverflowException rather than a
                // wrapped position.
                int x = checked(x0 + geometry.OffsetX + lx);
                int y = checked(y0 + geometry.OffsetY + ly);
                int z = checked(z0 + geometry.OffsetZ + lz);
                list.Add(new VoxelDesignPoint(x, y, z));
                // Bits on the bottom layer also fill downward: 100 voxels under each with
                // FitToTerrain, otherwise 1. The layer compared is the unrotated y, since rotation
                // only changes x and z.
                if (ly == geometry.YMin)
                    for (int depth = 1; depth <= (geometry.FitToTerrain ? 100 : 1); depth++)
                        list.Add(new VoxelDesignPoint(x, checked(y - depth), z));
            }
            return list.AsReadOnly();
        }
        private static int Floor(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(nameof(value));
            return checked((int)Math.Floor(value));
        }
        private static void Coordinates(VoxelNativeTreeGeometry g, int bit, int turn, out int x, out int y, out int z)
        {
            // Indices run x fastest, then z, then y: index = y*SizeX*SizeZ + z*SizeX + x. Example
            // with SizeX 3, SizeZ 4 and bit 29: plane 12, y 2, rem 5, lz 1, lx 2.
            int plane = checked(g.SizeX * g.SizeZ);
            y = bit / plane;
            int rem = bit - y * plane;
            int lz = rem / g.SizeX;
            int lx = rem - lz * g.SizeX;
            // x and z are centred on the half sizes, then turned in quarter steps about the
            // vertical axis. Continuing the example (hx 1, hz 2): turn 0 gives (1,-1), turn 1
            // (-1,-1), turn 2 (-1,1), turn 3 (1,1). y is neither centred nor rotated, and any turn
            // outside 1 to 3 takes the unrotated default.
            int hx = g.SizeX / 2, hz = g.SizeZ / 2;
            switch (turn)
            {
                default: x = lx - hx; z = lz - hz; break;
                case 1: x = lz - hz; z = hx - lx; break;
                case 2: x = hx - lx; z = hz - lz; break;
                case 3: x = hz - lz; z = lx - hx; break;
            }
        }
        internal static void ValidateBounds(VoxelNativeTreeGeometry g)
        {
            if (g.BitIndices.Count == 0) return;
            // Every rotation Project could pick is checked, because the extents differ per turn.
            for (int turn = 0; turn < (g.RandomRotation ? 4 : 1); turn++)
            {
                long minX = long.MaxValue, minY = long.MaxValue, minZ = long.MaxValue;
                long maxX = long.MinValue, maxY = long.MinValue, maxZ = long.MinValue;
                foreach (int i in g.BitIndices)
                {
                    Coordinates(g, i, turn, out int x, out int y, out int z);
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
                    maxY = Math.Max(maxY, y);
                    // The bottom layer's lowest point includes the same underfill depth that
                    // Project adds.
                    minY = Math.Min(minY, y == g.YMin ? (long)y - (g.FitToTerrain ? 100 : 1) : y);
                }
                // (span + 31) / 16 is the most 16-voxel chunks that span+1 voxels can touch under
                // any alignment, i.e. ceiling((span+1+15)/16). A single voxel gives 31/16 = 1;
                // span 1 gives 2, since two neighbours can straddle a boundary; span 17 (18
                // voxels) gives 3.
                long cx = (maxX - minX + 31) / 16, cy = (maxY - minY + 31) / 16, cz = (maxZ - minZ + 31) / 16;
                // Each axis and the product of all three must stay within 256 candidate chunks.
                if (cx <= 256 && cy <= 256 && cz <= 256 && cx * cy * cz <= 256) continue;
                throw new InvalidOperationException("Native tree exceeds the conservative candidate-chunk budget for some root alignment.");
            }
        }
    }
    public sealed class VoxelNativeTreeGeometry
    {
        internal VoxelNativeTreeGeometry(ModelDefinition model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            SizeX = model.sizeX; SizeY = model.sizeY; SizeZ = model.sizeZ;
            OffsetX = model.offsetX; OffsetY = model.offsetY; OffsetZ = model.offsetZ;
            RandomRotation = model.treeRandomRotation; FitToTerrain = model.fitToTerrain; YMin = model.yMin;
            if (SizeX <= 0 || SizeY <= 0 || SizeZ <= 0) throw new ArgumentException("Native model dimensions must be positive.", nameof(model));
            long plane = checked((long)SizeX * SizeZ);
            // Guarantees plane*SizeY fits in int, so every index and Coordinates' int arithmetic
            // stay in range.
            if (plane > int.MaxValue || (long)SizeY > (long)int.MaxValue / plane) throw new ArgumentException("Native model indexing exceeds Int32.", nameof(model));
            long volume = checked(plane * SizeY);
            if (model.bits == null) throw new ArgumentException("Native model bits must be present.", nameof(model));
            if (model.bits.Length > VoxelNativeTreeFootprint.MaxEntries) throw new InvalidOperationException("Native tree exceeds the potential-entry budget.");
            // int.MaxValue is accepted as it stands; every bit's layer is below SizeY, so no bit
            // can then equal YMin and no underfill is counted.
            if (YMin != int.MaxValue && (YMin < 0 || YMin >= SizeY)) throw new ArgumentException("Native cached yMin is outside the model.", nameof(model));
            int potential = 0;
            foreach (ModelBit bit in model.bits)
            {
                if (bit.voxelIndex < 0 || bit.voxelIndex >= volume) throw new ArgumentException("Native bit index is outside the model.", nameof(model));
                // One point per bit plus its underfill, mirroring Project; with FitToTerrain, two
                // bottom-layer bits and three others give 2*101 + 3 = 205.
                potential = checked(potential + 1 + ((bit.voxelIndex / plane) == YMin ? (FitToTerrain ? 100 : 1) : 0));
                if (potential > VoxelNativeTreeFootprint.MaxEntries) throw new InvalidOperationException("Native tree exceeds the potential-entry budget including underfill.");
            }
            EntryCount = potential;
            // A copied array, so later edits to model.bits leave the snapshot as it was and are
            // caught by Matches instead.
            BitIndices = Array.AsReadOnly(model.bits.Select(bit => bit.voxelIndex).ToArray());
            var canonical = new StringBuilder("IxdeZa.NativeTreeGeometry.v1\n");
            // The canonical text is a version header, then each field and the bit count on its own
            // line in invariant culture, then every index in model order, so the hash changes with
            // any field or with reordering.
            foreach (int v in new[] { SizeX, SizeY, SizeZ, OffsetX, OffsetY, OffsetZ, RandomRotation ? 1 : 0, FitToTerrain ? 1 : 0, YMin, BitIndices.Count }) canonical.Append(v.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (int v in BitIndices) canonical.Append(v.ToString(CultureInfo.InvariantCulture)).Append('\n');
            GeometryHash = VoxelNativeTreeGeometryManifest.Hash(canonical.ToString());
            // Runs last; the chunk budget can still reject a model that passed the entry budget.
            VoxelNativeTreeFootprint.ValidateBounds(this);
        }
        public int SizeX { get; }
        public int SizeY { get; }
        public int SizeZ { get; }
        public int OffsetX { get; }
        public int OffsetY { get; }
        public int OffsetZ { get; }
        public bool RandomRotation { get; }
        public bool FitToTerrain { get; }
        public int YMin { get; }
        public ReadOnlyCollection<int> BitIndices { get; }
        public string GeometryHash { get; }
        internal int EntryCount { get; }
        internal bool Matches(ModelDefinition model)
        {
            if (model == null || SizeX != model.sizeX || SizeY != model.sizeY || SizeZ != model.sizeZ ||
                OffsetX != model.offsetX || OffsetY != model.offsetY || OffsetZ != model.offsetZ ||
                RandomRotation != model.treeRandomRotation || FitToTerrain != model.fitToTerrain ||
                YMin != model.yMin || model.bits == null || BitIndices.Count != model.bits.Length) return false;
            // Order matters: the same indices in a different order do not match.
            for (int i = 0; i < BitIndices.Count; i++)
                if (BitIndices[i] != model.bits[i].voxelIndex) return false;
            return true;
        }
    }
    public sealed class VoxelNativeTreeGeometryManifest
    {
        private readonly Dictionary<ModelDefinition, VoxelNativeTreeGeometry> _models;
        private VoxelNativeTreeGeometryManifest(Dictionary<ModelDefinition, VoxelNativeTreeGeometry> models)
        {
            _models = models;
            var canonical = new StringBuilder("IxdeZa.NativeTreeGeometryManifest.v1\n");
            // Distinct plus ordinal sorting make ConfigHash independent of declaration order and
            // of models sharing identical geometry; an empty set hashes only the header.
            foreach (string hash in models.Values.Select(value => value.GeometryHash).Distinct().OrderBy(value => value, StringComparer.Ordinal)) canonical.Append(hash).Append('\n');
            ConfigHash = Hash(canonical.ToString());
        }
        public static VoxelNativeTreeGeometryManifest Capture(IEnumerable<ModelDefinition> models)
        {
            if (models == null) throw new ArgumentNullException(nameof(models));
            // Keyed by reference identity, bypassing any overridden equality on the model type, so
            // two equal-looking models get separate entries.
            var captured = new Dictionary<ModelDefinition, VoxelNativeTreeGeometry>(new ModelReferenceComparer());
            foreach (ModelDefinition model in models)
            {
                if (model == null) throw new ArgumentException("Declared tree models cannot be null or destroyed.", nameof(models));
                // A repeated model keeps its first snapshot.
                if (!captured.ContainsKey(model)) captured.Add(model, new VoxelNativeTreeGeometry(model));
            }
            return new VoxelNativeTreeGeometryManifest(captured);
        }
        public string ConfigHash { get; }
        internal void RequireAllUnchanged()
        {
            foreach (ModelDefinition model in _models.Keys) RequireUnchanged(model);
        }
        public VoxelNativeTreeGeometry RequireUnchanged(ModelDefinition model)
        {
            // Returns the frozen snapshot, not data read afresh from the model.
            if (model == null || !_models.TryGetValue(model, out VoxelNativeTreeGeometry geometry) || !geometry.Matches(model))
                throw new InvalidOperationException("Native tree model is undeclared or its frozen geometry changed.");
            return geometry;
        }
        internal static string Hash(string canonical)
        {
            using (var sha = SHA256.Create())
            {
                var hex = new StringBuilder(64);
                // Lowercase hexadecimal of the SHA-256 digest of the UTF-8 text, 64 characters
                // long.
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
        private sealed class ModelReferenceComparer : IEqualityComparer<ModelDefinition>
        {
            public bool Equals(ModelDefinition x, ModelDefinition y) { return ReferenceEquals(x, y); }
            public int GetHashCode(ModelDefinition model) { return RuntimeHelpers.GetHashCode(model); }
        }
    }

}
