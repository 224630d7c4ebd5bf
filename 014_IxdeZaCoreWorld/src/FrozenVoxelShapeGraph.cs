/*
 * Builds an immutable table of voxel shape variants and fence and wall connection rules, and
 * chooses slab halves, stair variants and stair corner shapes from placement input. The graph
 * constructor checks every handle against the content registry and tags each handle with its
 * variant kind by its position in the family's enumeration. It also records unordered connection
 * pairs that start at a family default, and optional per-content connection faces. Fence and wall
 * queries both end in CanConnect, which looks at the face table first, then the variant kind, then
 * the connection pairs. The resolver keeps no state and works only from the hit face, the height
 * and the yaw values.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    /// <summary>
    /// All four tables are filled in the constructor, and no member changes them afterwards.
    /// </summary>
    public sealed class FrozenVoxelShapeGraph
    {
        /// <summary>
        /// Sorted by default handle value, so Families has the same order whatever order the caller
        /// gave.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelShapeVariantFamily> _families;
        /// <summary>
        /// Every handle of every family, defaults included, mapped to its owning family and kind. A
        /// handle can appear here only once.
        /// </summary>
        private readonly Dictionary<ContentHandle, VariantEntry> _variants = new Dictionary<ContentHandle, VariantEntry>();
        private readonly Dictionary<ContentHandle, VoxelShapeVariantFamily> _familiesByDefault = new Dictionary<ContentHandle, VoxelShapeVariantFamily>();
        /// <summary>
        /// Holds unordered pairs: ConnectionPair sorts its two handles, so a rule between A and B
        /// also answers a query from B toward A.
        /// </summary>
        private readonly HashSet<ConnectionPair> _connections = new HashSet<ConnectionPair>();
        /// <summary>
        /// Per-content faces that accept connections. When content has an entry here, CanConnect
        /// decides from it alone and skips the variant and pair checks.
        /// </summary>
        private readonly Dictionary<ContentHandle, VoxelFenceMask> _surfaces = new Dictionary<ContentHandle, VoxelFenceMask>();

        public FrozenVoxelShapeGraph(FrozenContentRegistry content, IEnumerable<VoxelShapeVariantFamily> families, IEnumerable<VoxelFenceConnection> connections, IEnumerable<VoxelShapeConnectionSurface> surfaces = null)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (families == null) throw new ArgumentNullException("families");
            if (connections == null) throw new ArgumentNullException("connections");
            // The copy is validated here and later sorted in place.
            var copied = ChunkRevisionStore.CopyToArray(families);
            if (copied.Length == 0) throw new ArgumentException("A frozen shape graph requires at least one family.", "families");
            for (var i = 0; i < copied.Length; i++)
            {
                var family = copied[i] ?? throw new ArgumentException("Shape families cannot contain null.", "families");
                if (!_familiesByDefault.TryAdd(family.DefaultContent, family))
                    throw new ArgumentException("Shape family defaults must be unique.", "families");
                // Kinds come from position in EnumerateHandles: slot 0 is the default, slots 1–2
                // are slabs, then come Stairs.Count stairs and Fences.Count fences, and the rest
                // are walls. With 4 stairs and 2 fences, stairStart is 6 and fenceStart is 8, so
                // slots 3–6 are stairs, 7–8 are fences and 9 onward are walls.
                var slot = 0;
                var stairStart = 2 + family.Stairs.Count;
                var fenceStart = stairStart + family.Fences.Count;
                foreach (var handle in family.EnumerateHandles())
                {
                    ValidateVoxel(content, handle, "families");
                    var kind = slot == 0 ? VariantKind.Default : slot <= 2 ? VariantKind.Slab :
                        slot <= stairStart ? VariantKind.Stair : slot <= fenceStart ? VariantKind.Fence : VariantKind.Wall;
                    // TryAdd also rejects a handle that repeats inside the same family, not only
                    // one shared across families.
                    if (!_variants.TryAdd(handle, new VariantEntry(family, kind)))
                        throw new ArgumentException("A content handle cannot alias variants across shape families.", "families");
                    slot++;
                }
            }
            // Connections are checked only after every family is registered, so
            // ValidateConnectionEndpoint sees the complete variant table.
            foreach (var connection in connections)
            {
                // The first end must be a family default. The second may be any voxel content
                // except a non-default variant.
                if (!_familiesByDefault.ContainsKey(connection.FenceFamilyDefault))
                    throw new ArgumentException("Each connection must start at a registered family default.", "connections");
                ValidateConnectionEndpoint(content, connection.CompatibleContent, "connections");
                var pair = new ConnectionPair(connection.FenceFamilyDefault, connection.CompatibleContent);
                // Pairs are unordered, so A→B followed by B→A counts as a duplicate.
                if (!_connections.Add(pair)) throw new ArgumentException("Fence connections must be unique.", "connections");
            }
            // Surfaces are optional. With null, every neighbor goes through the variant and pair
            // checks.
            if (surfaces != null)
            {
                foreach (var surface in surfaces)
                {
                    ValidateVoxel(content, surface.Content, "surfaces");
                    if (!_surfaces.TryAdd(surface.Content, surface.Faces))
                        throw new ArgumentException("Connection surfaces must be unique.", "surfaces");
                }
            }
            // Sorting comes last, after all validation has passed. Defaults are unique, so each
            // family has its own sort key.
            Array.Sort(copied, (left, right) => left.DefaultContent.Value.CompareTo(right.DefaultContent.Value));
            _families = Array.AsReadOnly(copied);
        }

        public IReadOnlyList<VoxelShapeVariantFamily> Families { get { return _families; } }
        internal bool ContainsVariantHandle(ContentHandle handle) { return _variants.ContainsKey(handle); }

        public bool TryGetFamilyByDefault(ContentHandle content, out VoxelShapeVariantFamily family) { return _familiesByDefault.TryGetValue(content, out family); }
        /// <summary>
        /// Only Fence-tagged handles qualify. If the family's mask lookup fails, the method returns
        /// false with family still set.
        /// </summary>
        public bool TryGetFence(ContentHandle content, out VoxelShapeVariantFamily family, out VoxelFenceMask mask)
        {
            VariantEntry entry;
            if (_variants.TryGetValue(content, out entry) && entry.Kind == VariantKind.Fence)
            {
                family = entry.Family;
                return family.TryGetFenceMask(content, out mask);
            }
            family = null;
            mask = VoxelFenceMask.None;
            return false;
        }
        public bool CanConnect(ContentHandle fenceFamilyDefault, ContentHandle neighborContent)
        {
            return CanConnect(fenceFamilyDefault, neighborContent, VoxelFenceMask.None);
        }

        /// <summary>
        /// towardNeighbor is either None, meaning a check with no direction, or exactly one
        /// direction from the fence toward the neighbor. Any other value returns false.
        /// </summary>
        public bool CanConnect(ContentHandle fenceFamilyDefault, ContentHandle neighborContent, VoxelFenceMask towardNeighbor)
        {
            if (!_familiesByDefault.ContainsKey(fenceFamilyDefault) || !neighborContent.IsValid) return false;
            if (towardNeighbor != VoxelFenceMask.None && !VoxelGridLayout.IsSingleDirection(towardNeighbor)) return false;
            VoxelFenceMask direct;
            // With a direction, the neighbor must expose the face pointing back at the fence. For
            // example, a fence looking PositiveX needs the neighbor's NegativeX face. Without a
            // direction, any exposed face counts.
            if (_surfaces.TryGetValue(neighborContent, out direct))
                return towardNeighbor != VoxelFenceMask.None ? (direct & Opposite(towardNeighbor)) != 0 : direct != VoxelFenceMask.None;
            var connectedNeighbor = neighborContent;
            VariantEntry entry;
            // Slabs and stairs never connect. Fence and wall variants stand for their family
            // default, so one pair between two defaults covers every fence and wall variant of the
            // neighbor family. Defaults and handles outside any family are looked up as they are.
            if (_variants.TryGetValue(neighborContent, out entry))
            {
                if (entry.Kind == VariantKind.Slab || entry.Kind == VariantKind.Stair) return false;
                if (entry.Kind == VariantKind.Fence || entry.Kind == VariantKind.Wall)
                    connectedNeighbor = entry.Family.DefaultContent;
            }
            return _connections.Contains(new ConnectionPair(fenceFamilyDefault, connectedNeighbor));
        }

        /// <summary>
        /// Returns true for any fence or wall variant, or for content that at least one family
        /// default can connect to with no direction given. CanConnect runs once per family, so the
        /// cost grows with the family count.
        /// </summary>
        public bool AffectsFenceConnections(ContentHandle content)
        {
            if (!content.IsValid) return false;
            VoxelShapeVariantFamily ignored;
            VoxelFenceMask ignoredMask;
            VoxelWallMask ignoredWalls;
            if (TryGetFence(content, out ignored, out ignoredMask) ||
                TryGetWall(content, out ignored, out ignoredWalls))
                return true;
            foreach (var family in _families)
            {
                if (CanConnect(family.DefaultContent, content)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only Stair-tagged handles qualify. A family-side failure returns false with family still
        /// set. A miss gives Straight, yaw 0 and not inverted.
        /// </summary>
        public bool TryGetStair(ContentHandle content, out VoxelShapeVariantFamily family, out VoxelStairShape shape, out int yawQuarterTurns, out bool inverted)
        {
            VariantEntry entry;
            if (_variants.TryGetValue(content, out entry) && entry.Kind == VariantKind.Stair)
            {
                family = entry.Family;
                return family.TryGetStairState(content, out shape, out yawQuarterTurns, out inverted);
            }
            family = null; shape = VoxelStairShape.Straight; yawQuarterTurns = 0; inverted = false;
            return false;
        }

        /// <summary>
        /// Works like TryGetFence, but for Wall-tagged handles.
        /// </summary>
        public bool TryGetWall(ContentHandle content, out VoxelShapeVariantFamily family, out VoxelWallMask mask)
        {
            VariantEntry entry;
            if (_variants.TryGetValue(content, out entry) && entry.Kind == VariantKind.Wall)
            {
                family = entry.Family;
                return family.TryGetWallMask(content, out mask);
            }
            family = null;
            mask = VoxelWallMask.None;
            return false;
        }

        public bool CanWallConnect(ContentHandle wallContent, ContentHandle neighborContent)
        {
            return CanWallConnect(wallContent, neighborContent, VoxelFenceMask.None);
        }
        /// <summary>
        /// The wall side must itself be a wall variant. Any wall variant from any family is
        /// accepted as a neighbor in every direction. Other neighbors fall back to the wall family
        /// default's fence rules, so surfaces and connection pairs apply to walls too.
        /// </summary>
        public bool CanWallConnect(ContentHandle wallContent, ContentHandle neighborContent, VoxelFenceMask towardNeighbor)
        {
            VoxelShapeVariantFamily family;
            VoxelWallMask mask;
            if (!TryGetWall(wallContent, out family, out mask) || !neighborContent.IsValid) return false;
            if (towardNeighbor != VoxelFenceMask.None && !VoxelGridLayout.IsSingleDirection(towardNeighbor)) return false;
            VoxelShapeVariantFamily neighborFamily;
            // mask is reused only as a discard here.
            return TryGetWall(neighborContent, out neighborFamily, out mask) ||
                   CanConnect(family.DefaultContent, neighborContent, towardNeighbor);
        }

        /// <summary>
        /// Walls share the fence test: AffectsFenceConnections already counts wall variants, and it
        /// checks the same family defaults that wall connections fall back to.
        /// </summary>
        public bool AffectsWallConnections(ContentHandle content) { return AffectsFenceConnections(content); }

        /// <summary>
        /// Maps each of the four single directions to its opposite, and anything else to None.
        /// </summary>
        private static VoxelFenceMask Opposite(VoxelFenceMask direction)
        {
            switch (direction)
            {
                case VoxelFenceMask.NegativeX: return VoxelFenceMask.PositiveX;
                case VoxelFenceMask.PositiveX: return VoxelFenceMask.NegativeX;
                case VoxelFenceMask.NegativeZ: return VoxelFenceMask.PositiveZ;
                case VoxelFenceMask.PositiveZ: return VoxelFenceMask.NegativeZ;
                default: return VoxelFenceMask.None;
            }
        }

        /// <summary>
        /// Runs after families are registered. A handle outside every family is accepted if it is
        /// voxel content.
        /// </summary>
        private void ValidateConnectionEndpoint(FrozenContentRegistry content, ContentHandle endpoint, string parameter)
        {
            ValidateVoxel(content, endpoint, parameter);
            VariantEntry entry;
            if (_variants.TryGetValue(endpoint, out entry) && entry.Kind != VariantKind.Default)
                throw new ArgumentException("Fence connection endpoints cannot name slab, stair, fence, or wall variants; use a family default.", parameter);
        }

        /// <summary>
        /// An ArgumentOutOfRangeException from the registry lookup is rethrown as an
        /// ArgumentException for the caller's parameter, with the original kept as the inner
        /// exception.
        /// </summary>
        private static void ValidateVoxel(FrozenContentRegistry content, ContentHandle handle, string parameter)
        {
            try
            {
                if (content.GetDeclaration(handle).Kind != ContentKind.Voxel)
                    throw new ArgumentException("Every shape graph handle must resolve to voxel content.", parameter);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                throw new ArgumentException("Every shape graph handle must belong to the frozen content registry.", parameter, ex);
            }
        }

        private enum VariantKind : byte { Default, Slab, Stair, Fence, Wall }
        private readonly struct VariantEntry
        {
            public VariantEntry(VoxelShapeVariantFamily family, VariantKind kind) { Family = family; Kind = kind; }
            public VoxelShapeVariantFamily Family { get; }
            public VariantKind Kind { get; }
        }

        private readonly struct ConnectionPair : IEquatable<ConnectionPair>
        {
            public ConnectionPair(ContentHandle first, ContentHandle second)
            {
                // Orders the two handles by Value, so (5, 2) and (2, 5) both store First 2 and
                // Second 5 and compare equal.
                if (first.Value <= second.Value) { First = first; Second = second; }
                else { First = second; Second = first; }
            }
            public ContentHandle First { get; }
            public ContentHandle Second { get; }
            public bool Equals(ConnectionPair other) { return First == other.First && Second == other.Second; }
            public override bool Equals(object obj) { return obj is ConnectionPair && Equals((ConnectionPair)obj); }
            public override int GetHashCode() { unchecked { return First.GetHashCode() * 397 ^ Second.GetHashCode(); } }
        }
    }

    public static class VoxelShapeResolver
    {
        /// <summary>
        /// quantizedLocalHeight ranges from 0 to 15. Top and bottom faces decide the half directly.
        /// Side faces split at 8, so heights 0–7 give Lower and 8–15 give Upper.
        /// </summary>
        public static VoxelSlabHalf SelectHalf(VoxelHitFace hitFace, byte quantizedLocalHeight)
        {
            if (quantizedLocalHeight > 15) throw new ArgumentOutOfRangeException("quantizedLocalHeight");
            switch (hitFace)
            {
                case VoxelHitFace.PositiveY: return VoxelSlabHalf.Lower;
                case VoxelHitFace.NegativeY: return VoxelSlabHalf.Upper;
                case VoxelHitFace.NegativeX:
                case VoxelHitFace.PositiveX:
                case VoxelHitFace.NegativeZ:
                case VoxelHitFace.PositiveZ:
                    // Exactly one half is the deterministic midpoint tie.
                    return quantizedLocalHeight >= 8 ? VoxelSlabHalf.Upper : VoxelSlabHalf.Lower;
                default: throw new ArgumentOutOfRangeException("hitFace");
            }
        }

        public static ContentHandle ResolveSlab(VoxelShapeVariantFamily family, VoxelHitFace hitFace, byte quantizedLocalHeight)
        {
            if (family == null) throw new ArgumentNullException("family");
            return family.ResolveSlab(SelectHalf(hitFace, quantizedLocalHeight));
        }

        public static ContentHandle ResolveStair(VoxelShapeVariantFamily family, VoxelHitFace hitFace, byte quantizedLocalHeight, int yawQuarterTurns)
        {
            if (family == null) throw new ArgumentNullException("family");
            // An upper half means an inverted stair. The placed stair always starts Straight, and
            // yaw is passed through here without a check.
            var inverted = SelectHalf(hitFace, quantizedLocalHeight) == VoxelSlabHalf.Upper;
            return family.ResolveStair(yawQuarterTurns, inverted, VoxelStairShape.Straight);
        }
        /// <summary>
        /// The front neighbor takes priority. Matching inversion plus a one-quarter-turn offset
        /// gives an outer corner and returns without looking at the back. Offsets 0 or 2, different
        /// inversion or no front neighbor fall through to the back neighbor, which can give an
        /// inner corner.
        /// </summary>
        public static VoxelStairShape ResolveStairShape(
            int yawQuarterTurns, bool inverted, bool hasFront, int frontYawQuarterTurns, bool frontInverted,
            bool hasBack, int backYawQuarterTurns, bool backInverted)
        {
            ValidateYaw(yawQuarterTurns, "yawQuarterTurns");
            if (hasFront)
            {
                ValidateYaw(frontYawQuarterTurns, "frontYawQuarterTurns");
                if (frontInverted == inverted)
                {
                    // Yaws are validated to 0–3, so adding 4 keeps the difference non-negative and
                    // &3 wraps it. Yaw 0 with front 3 gives 7&3 = 3, which is OuterLeft. Yaw 3
                    // with front 0 gives 1, which is OuterRight.
                    var relative = (frontYawQuarterTurns - yawQuarterTurns + 4) & 3;
                    if (relative == 3) return VoxelStairShape.OuterLeft;
                    if (relative == 1) return VoxelStairShape.OuterRight;
                }
            }
            if (hasBack)
            {
                // The back yaw is checked only when a back neighbor is present and the front gave
                // no corner.
                ValidateYaw(backYawQuarterTurns, "backYawQuarterTurns");
                if (backInverted == inverted)
                {
                    var relative = (backYawQuarterTurns - yawQuarterTurns + 4) & 3;
                    if (relative == 3) return VoxelStairShape.InnerLeft;
                    if (relative == 1) return VoxelStairShape.InnerRight;
                }
            }
            return VoxelStairShape.Straight;
        }

        private static void ValidateYaw(int yawQuarterTurns, string parameter)
        {
            if (yawQuarterTurns < 0 || yawQuarterTurns > 3) throw new ArgumentOutOfRangeException(parameter, "Yaw must be a quarter-turn index from 0 through 3.");
        }
    }
}
