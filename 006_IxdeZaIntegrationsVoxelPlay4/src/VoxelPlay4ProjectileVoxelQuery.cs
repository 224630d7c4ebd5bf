/*
 * Sweeps a sphere of a given radius along a segment through loaded voxel chunks and reports the
 * earliest blocking fraction, returning false when the answer cannot be decided. Each sweep reads
 * a snapshot of per-definition flags and custom geometry. The snapshot is taken afresh per call,
 * or once for a same-frame batch opened by TryBeginBatch and closed by disposing the returned
 * handle. Cells are tested by kind: plain cubes, micro-voxel shapes, custom geometry, or uncertain
 * cells. An uncertain cell that comes before any definite hit makes the whole sweep fail. When
 * that earliest uncertainty was an absent chunk, its origin is exposed through MissingChunkOrigin
 * for the rest of the frame.
 */
using VoxelPlay;
using System;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4ProjectileVoxelQuery : IDisposable
    {
        public const double MaximumCoordinate = 32768.0;
        public const double MaximumRadius = 1.0;
        public const double MaximumSegmentLength = 64.0;
        /// <summary>
        /// Caps the box of cells a sweep may scan (32768 = 32 × 32 × 32). A 64-unit diagonal
        /// segment with radius 1 already needs about 41 × 41 × 41 cells and is refused.
        /// </summary>
        private const long MaximumCandidateCells = 32768L;
        private sealed class AuthoringSnapshot
        {
            public readonly DefinitionState[] Entries; public readonly double Reach;
            private readonly VoxelDefinition[] _registry;
            public AuthoringSnapshot(VoxelDefinition[] registry, DefinitionState[] entries, double reach) { _registry = registry; Entries = entries; Reach = reach; }
            /// <summary>
            /// The registry must be the very same array, and each slot must hold the same object as
            /// at capture. A slot that is a non-null reference yet compares equal to null, as a
            /// destroyed Unity object does, also fails. A slot that was destroyed at capture was
            /// stored with a null Source, so it fails here too, and no batch can begin while one
            /// exists.
            /// </summary>
            public bool MatchesRegistry(VoxelDefinition[] current)
            {
                if (!ReferenceEquals(_registry, current)) return false;
                for (int i = 0; i < Entries.Length; i++) if (!ReferenceEquals(Entries[i].Source, current[i]) || (!ReferenceEquals(current[i], null) && current[i] == null)) return false;
                return true;
            }
        }
        private sealed class AuthoringBatch : IDisposable
        {
            private VoxelPlay4ProjectileVoxelQuery _owner; private bool _invalid;
            public AuthoringSnapshot Snapshot { get; private set; }
            public readonly int Frame;
            public AuthoringBatch(VoxelPlay4ProjectileVoxelQuery owner, AuthoringSnapshot snapshot, int frame) { _owner = owner; Snapshot = snapshot; Frame = frame; }
            /// <summary>
            /// Invalidation is sticky through the |=, so once the frame advances or the registry
            /// changes, this batch never reports current again, even if the registry is restored.
            /// </summary>
            public bool IsCurrent(VoxelDefinition[] registry) { _invalid |= Frame != Time.frameCount || !Snapshot.MatchesRegistry(registry); return !_invalid; }
            /// <summary>
            /// Idempotent; it clears the owner's slot only if this batch still occupies it, which
            /// lets a new batch begin.
            /// </summary>
            public void Dispose()
            {
                if (_owner == null) return;
                if (ReferenceEquals(_owner._batch, this)) _owner._batch = null;
                _owner = null; Snapshot = null;
            }
        }
        // Rendering metadata is captured once for the collision query, then immutable
        // geometry parts and hit mapping come from the shared custom builder.
        private readonly struct DefinitionState
        {
            public readonly VoxelDefinition Source;
            public readonly bool isLiquid, isSolid, generateColliders,
                                 hasCustomRenderingProvider;
            public readonly RenderType renderType;
            public readonly VoxelPlay4CustomVoxelGeometry Geometry;
            public DefinitionState(VoxelDefinition source, VoxelPlay4CustomVoxelGeometry geometry)
            {
                Source = source; isLiquid = source.isLiquid; isSolid = source.isSolid;
                generateColliders = source.generateColliders;
                hasCustomRenderingProvider = source.customVoxelDefinitionForRendering != null;
                renderType = source.renderType; Geometry = geometry;
            }
        }
        private readonly VoxelPlayEnvironment _environment;
        private readonly VoxelPlay4MeshQuerySession _meshes = new VoxelPlay4MeshQuerySession();
        private bool _disposed;
        private AuthoringBatch _batch;
        /// <summary>
        /// Pairs with _missingChunk so a missing-chunk report is only visible in the frame of the
        /// sweep that produced it.
        /// </summary>
        private int _missingFrame = -1;
        private Vector3Int? _missingChunk;
        // A client outer detail task and this query must not happen to share an uncommitted chunk.
        public Vector3Int? MissingChunkOrigin => _missingFrame == Time.frameCount ? _missingChunk : null;
        /// <summary>
        /// Chunk requests are refused while a batch is open, so the chunk set stays the same for
        /// every sweep that shares the snapshot.
        /// </summary>
        public bool CanRequestChunks => !_disposed && _batch == null;
        public VoxelPlay4ProjectileVoxelQuery(VoxelPlayEnvironment environment) { _environment = environment; }
        public void Dispose() { _disposed = true; _missingChunk = null; _batch?.Dispose(); _meshes.Dispose(); }
        public bool TryBeginBatch(out IDisposable batch)
        {
            _missingChunk = null; batch = null;
            // After capture, the registry is checked again so that a snapshot holding a destroyed
            // definition is not turned into a batch.
            if (_disposed || _batch != null || !Application.isPlaying || _environment == null ||
                !_environment.initialized || !TryCaptureAuthoring(out AuthoringSnapshot snapshot) ||
                !snapshot.MatchesRegistry(_environment.voxelDefinitions)) return false;
            batch = _batch = new AuthoringBatch(this, snapshot, Time.frameCount); return true;
        }
        private bool TryCaptureAuthoring(out AuthoringSnapshot snapshot)
        {
            snapshot = null; VoxelDefinition[] registry = _environment.voxelDefinitions; if (registry == null) return false;
            // The starting reach is half the diagonal of a unit cube, about 0.866. That is the
            // distance from a cell center to its corner. Custom geometry can only widen it.
            var entries = new DefinitionState[registry.Length]; double reach = Math.Sqrt(3.0) * 0.5;
            for (int i = 0; i < registry.Length; i++)
            {
                VoxelDefinition source = registry[i]; if (source == null) continue;
                VoxelPlay4CustomVoxelGeometry geometry = null;
                // Only non-liquid Custom definitions without a rendering provider get captured
                // geometry. If any one of them cannot be captured, the whole snapshot is refused,
                // not partly built.
                if (source.customVoxelDefinitionForRendering == null && !source.isLiquid && source.renderType == RenderType.Custom)
                {
                    if (!VoxelPlay4CustomVoxelGeometry.TryCapture(source, out geometry)) return false;
                    reach = Math.Max(reach, geometry.MaximumReach);
                }
                entries[i] = new DefinitionState(source, geometry);
            }
            snapshot = new AuthoringSnapshot(registry, entries, reach); return true;
        }
        public bool TrySweep(AbilityVector start, AbilityVector end, double radius,
                             out TimedProjectileSweep result)
        {
            return TrySweep(start, end, radius, null, out result);
        }
        public bool TrySweepIgnoringVoxel(AbilityVector start, AbilityVector end, double radius,
                                          VoxelAddress ignoredAddress,
                                          out TimedProjectileSweep result)
        {
            return TrySweep(start, end, radius, ignoredAddress, out result);
        }
        private bool TrySweep(AbilityVector start, AbilityVector end, double radius, VoxelAddress? ignoredAddress,
                              out TimedProjectileSweep result)
        {
            // Stamping the frame before any early return means a failed validation still hides a
            // stale missing-chunk report from an earlier frame.
            _missingChunk = null; _missingFrame = Time.frameCount;
            result = new TimedProjectileSweep();
            if (_disposed || _environment == null || !_environment.initialized
                || !Representable(start) || !Representable(end)
                || double.IsNaN(radius) || radius < 0.0 || radius > MaximumRadius) return false;
            double dx=end.X-start.X,dy=end.Y-start.Y,dz=end.Z-start.Z;
            // The length is compared squared, against 4096, to avoid a square root.
            if (dx*dx+dy*dy+dz*dz>MaximumSegmentLength*MaximumSegmentLength) return false;
            // Outside a batch, every sweep captures its own snapshot.
            AuthoringSnapshot authoring = _batch != null ? _batch.Snapshot : (TryCaptureAuthoring(out AuthoringSnapshot captured) ? captured : null);
            if (_batch != null && !_batch.IsCurrent(_environment.voxelDefinitions)) return false;
            if (authoring == null) return false;
            DefinitionState[] definitions = authoring.Entries;
            // This padded box is the swept sphere's bounds. Plain solid cells outside it are never
            // tested. Custom-render and unknown cells skip this filter because their shapes can
            // reach past the cell.
            double bodyMinX=Math.Min(start.X,end.X)-radius-1e-5, bodyMinY=Math.Min(start.Y,end.Y)-radius-1e-5,
                   bodyMinZ=Math.Min(start.Z,end.Z)-radius-1e-5, bodyMaxX=Math.Max(start.X,end.X)+radius+1e-5,
                   bodyMaxY=Math.Max(start.Y,end.Y)+radius+1e-5, bodyMaxZ=Math.Max(start.Z,end.Z)+radius+1e-5;
            double interest=radius+authoring.Reach;
            // These bounds keep every cell whose center lies within interest of the segment's box,
            // and the 0.00001 offsets lean toward taking one more cell. Example: X from 10.2 to
            // 10.2 with interest 0.866 gives floor(8.834) = 8 through floor(10.566) = 10.
            int minX=(int)Math.Floor(Math.Min(start.X,end.X)-interest-0.50001), minY=(int)Math.Floor(Math.Min(start.Y,end.Y)-interest-0.50001), minZ=(int)Math.Floor(Math.Min(start.Z,end.Z)-interest-0.50001),
                maxX=(int)Math.Floor(Math.Max(start.X,end.X)+interest-0.49999), maxY=(int)Math.Floor(Math.Max(start.Y,end.Y)+interest-0.49999), maxZ=(int)Math.Floor(Math.Max(start.Z,end.Z)+interest-0.49999);
            if ((long)(maxX-minX+1)*(maxY-minY+1)*(maxZ-minZ+1)>MaximumCandidateCells) return false;
            // best starts at the segment end, 1.0. uncertainBlocker tracks the earliest fraction
            // where the answer is unknowable. firstMissing tracks the earliest such fraction that
            // came from an absent chunk.
            double best=1.0, uncertainBlocker=double.PositiveInfinity; bool blocked=false;
            double firstMissing=double.PositiveInfinity;Vector3Int firstMissingOrigin=default;
            const int cs=16;
            // Chunk origins are aligned down to multiples of 16. For example, minY = -3 starts at
            // -16. Each chunk is looked up once, and its cells are then clipped to the candidate
            // box.
            for (int originY=(int)Math.Floor((double)minY/cs)*cs;originY<=maxY;originY+=cs)
            for (int originZ=(int)Math.Floor((double)minZ/cs)*cs;originZ<=maxZ;originZ+=cs)
            for (int originX=(int)Math.Floor((double)minX/cs)*cs;originX<=maxX;originX+=cs)
            {
                // A chunk that is not found or not yet populated makes every cell in it unknown,
                // not empty.
                bool present=_environment.GetVoxelIndex(new Vector3d(originX+.5,originY+.5,originZ+.5),out VoxelChunk chunk,out int _,false)
                          && chunk!=null && chunk.isPopulated;
                for (int y=Math.Max(minY,originY);y<=Math.Min(maxY,originY+cs-1);y++)
                for (int z=Math.Max(minZ,originZ);z<=Math.Min(maxZ,originZ+cs-1);z++)
                for (int x=Math.Max(minX,originX);x<=Math.Min(maxX,originX+cs-1);x++)
                {
                    int voxelIndex=_environment.GetVoxelIndex(x-originX,y-originY,z-originZ);
                    // Because origins are exact multiples of 16, dividing by 16 gives the chunk
                    // coordinate without rounding trouble, even for negative origins.
                    if (ignoredAddress.HasValue && new ChunkCoord(originX/cs,originY/cs,originZ/cs)==ignoredAddress.Value.Chunk && voxelIndex==ignoredAddress.Value.LocalIndex) continue;
                    Voxel voxel=present?chunk.voxels[voxelIndex]:default(Voxel);
                    // Cells with a type index of 0 to 2 in a present chunk are skipped without any
                    // test.
                    if (present && voxel.typeIndex<=2) continue;
                    bool known=present&&voxel.typeIndex<definitions.Length&&!ReferenceEquals(definitions[voxel.typeIndex].Source,null);
                    DefinitionState definition=known?definitions[voxel.typeIndex]:default(DefinitionState);
                    // A cell becomes a candidate if it is unknown, or if it is non-liquid and
                    // either custom-rendered or solid or collider-generating and inside the body
                    // box. Liquids never block.
                    if (!known || (!definition.isLiquid && (definition.renderType==RenderType.Custom || ((definition.isSolid||definition.generateColliders) && !(x+1<bodyMinX||x>bodyMaxX||y+1<bodyMinY||y>bodyMaxY||z+1<bodyMinZ||z>bodyMaxZ)))))
                    {
                    AbilityVector cellMinimum=new AbilityVector(x,y,z),cellMaximum=new AbilityVector(x+1,y+1,z+1),center=new AbilityVector(x+.5,y+.5,z+.5);
                    // This coarse test checks whether the segment passes within interest of the
                    // cell center. Cells whose coarse fraction already lies past the best definite
                    // hit cannot change the outcome.
                    if (!VoxelPlay4SphereSweep.TryHit(start,end,interest,center,center,out double fraction)||fraction > best) continue;
                    // Unknown cells only record uncertainty. Those in absent chunks also remember
                    // the earliest chunk origin.
                    if (!known) { uncertainBlocker=Math.Min(uncertainBlocker,fraction); if (!present && fraction<firstMissing){firstMissing=fraction;firstMissingOrigin=new Vector3Int(originX,originY,originZ);} continue; }
                    // A definition with a rendering provider has unknown shape, so a hit on its
                    // cube counts only as uncertainty.
                    if (definition.hasCustomRenderingProvider) { if (VoxelPlay4SphereSweep.TryHit(start,end,radius,cellMinimum,cellMaximum,out fraction)) uncertainBlocker=Math.Min(uncertainBlocker,fraction); continue; }
                    if (chunk.microVoxels!=null && chunk.microVoxels.TryGetValue(voxelIndex,out MicroVoxels micro))
                    {
                        if ((!definition.isSolid && !definition.generateColliders) || !VoxelPlay4SphereSweep.TryHit(start,end,radius,cellMinimum,cellMaximum,out fraction)) continue;
                        // Malformed authored data uses the source's cube collider; valid shapes honour holes.
                        if (micro==null || micro.gridData==null || micro.gridData.Length!=64) { uncertainBlocker=Math.Min(uncertainBlocker,fraction); continue; }
                        if (!TryHitMicroShape(start,end,radius,cellMinimum,micro,voxel.GetTextureRotation(),out fraction)) continue;
                        // A representable shape is geometric truth for both outcomes.
                    }
                    else
                    {
                        if (definition.renderType==RenderType.Custom)
                        {
                            // This bound is broadphase only.
                            VoxelPlay4CustomVoxelGeometry geometry=definition.Geometry;
                            // Custom geometry with no parts never collides. The widened sphere
                            // test rejects far-off sweeps before the exact test runs.
                            if (geometry.PartCount==0 || !VoxelPlay4SphereSweep.TryHit(start,end,radius+geometry.MaximumReach,center,center,out fraction)) continue;
                            // If the exact geometry sweep fails, the broadphase fraction is
                            // counted as uncertainty, not as a hit.
                            if (!geometry.TrySweep(center,voxel.GetTextureRotation(),start,end,radius,out TimedProjectileSweep providerSweep,_meshes)) { uncertainBlocker=Math.Min(uncertainBlocker,fraction); continue; }
                            if (!providerSweep.Collided) continue;
                            fraction=providerSweep.Fraction;
                        }
                        else
                        {
                            if ((!definition.isSolid && !definition.generateColliders) || !VoxelPlay4SphereSweep.TryHit(start,end,radius,cellMinimum,cellMaximum,out fraction)) continue;
                            // Transp6tex cubes that are hit count only as uncertain.
                            if (definition.renderType==RenderType.Transp6tex) { uncertainBlocker=Math.Min(uncertainBlocker,fraction); continue; }
                        }
                    }
                    if (fraction<=best) { best=fraction; blocked=true; }
                    }
                }
            }
            // Uncertainty later than the best definite hit is harmless. So is uncertainty exactly
            // tied with a definite hit. Otherwise the sweep fails. For example, a hit at 0.4 with
            // uncertainty at 0.4 returns blocked at 0.4, but uncertainty at 0.3 returns false.
            if (uncertainBlocker <= best)
            {
                if (!blocked || uncertainBlocker < best)
                {
                    // A missing chunk is reported only when it supplied the very fraction that
                    // decided the failure.
                    if (firstMissing==uncertainBlocker) _missingChunk=firstMissingOrigin;
                    return false;
                }
            }
            result=new TimedProjectileSweep(blocked,best); return true;
        }

        /// <summary>
        /// Throws on an incomplete grid or a rotation outside 0 to 3. It tests the whole cell
        /// first, then each x-run of occupied sixteenths in every (y, z) row as one box, and keeps
        /// the earliest fraction; ties go to the later box.
        /// </summary>
        public static bool TryHitMicroShape(AbilityVector start,AbilityVector end,double radius,
                                            AbilityVector cellMinimum,MicroVoxels shape,int rotation,
                                            out double fraction)
        {
            if (shape == null || shape.gridData == null || shape.gridData.Length != 64 || rotation < 0 || rotation > 3)
                throw new ArgumentException("Micro shape must be a complete 16-cube occupancy grid with quarter-turn rotation.");
            fraction=1.0;
            if(!VoxelPlay4SphereSweep.TryHit(start,end,radius,cellMinimum,new AbilityVector(cellMinimum.X+1.0,cellMinimum.Y+1.0,cellMinimum.Z+1.0),out double cellFraction)) return false;
            bool hit=false;
            for(int y=0;y<16;y++)
            for(int z=0;z<16;z++)
            {
                int start16=-1;
                // Running x to 16 acts as a sentinel that closes a run reaching the row's end.
                // Example: occupied x 3 to 6 gives one box from 3/16 to 7/16 of the cell.
                for(int x=0;x<=16;x++)
                {
                    bool occupied=x<16 && shape.IsOccupied(RotatedIndex(x,y,z,rotation));
                    if(occupied)
                    {
                        if(start16<0)start16=x;
                        continue;
                    }
                    if(start16<0)continue;
                    AbilityVector a=new AbilityVector(cellMinimum.X+start16/16.0,cellMinimum.Y+y/16.0,cellMinimum.Z+z/16.0);
                    AbilityVector b=new AbilityVector(cellMinimum.X+x/16.0,cellMinimum.Y+(y+1)/16.0,cellMinimum.Z+(z+1)/16.0);
                    if(VoxelPlay4SphereSweep.TryHit(start,end,radius,a,b,out double partFraction) && partFraction<=fraction)
                    {
                        fraction=partFraction; hit=true;
                    }
                    start16=-1;
                }
            }
            return hit;
        }
        /// <summary>
        /// Turns (x, z) by quarter turns about Y, then packs the index as x + 16z + 256y, from 0 to
        /// 4095. Rotation 1 maps local (0, y, 0) to x = 15, z = 0. Any other value leaves
        /// coordinates unturned.
        /// </summary>
        private static int RotatedIndex(int x,int y,int z,int rotation)
        {
            if(rotation==1){int ox=15-z;z=x;x=ox;}
            else if(rotation==2){x=15-x;z=15-z;}
            else if(rotation==3){int oz=z;z=15-x;x=oz;}
            return x+(z<<4)+(y<<8);
        }
        /// <summary>
        /// Coordinates must be finite and strictly inside ±32768 on every axis.
        /// </summary>
        private static bool Representable(AbilityVector p)
            => p.IsFinite && Math.Abs(p.X) < MaximumCoordinate
               && Math.Abs(p.Y) < MaximumCoordinate && Math.Abs(p.Z) < MaximumCoordinate;
    }
}
