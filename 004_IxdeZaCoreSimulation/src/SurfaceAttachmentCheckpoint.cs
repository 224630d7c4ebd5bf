/*
 * Validates and freezes a saved set of surface attachment objects together with per-owner sequence
 * counters, checked against a configuration hash and a chunk edge. A small value type beside it
 * reports the counts from one sweep.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
namespace IxdeZa.Core.Simulation
{
    // Simulation-owned, non-executing durable state. Policy is an identity/consistency check, not a redistributed policy DTO.
    public sealed class SurfaceAttachmentCheckpoint
    {
        public SurfaceAttachmentCheckpoint(Hash256 configurationHash, int chunkEdge, IEnumerable<SurfaceAttachmentObject> objects, IEnumerable<KeyValuePair<EntityId,ulong>> sequences)
        {
            if (configurationHash.IsZero) throw new ArgumentException("Missing policy hash.", nameof(configurationHash));
            // The layout is built from chunkEdge and then used to recompute each object's target
            // from its support and face.
            var layout = new VoxelGridLayout(chunkEdge);
            if (objects == null) throw new ArgumentNullException(nameof(objects));
            var list = AbilityRuntimeState.CopyToArray(objects);
            var seq = new Dictionary<EntityId,ulong>();
            // Each sequence owner must be valid with a nonzero value; a repeated owner makes
            // Dictionary.Add throw.
            foreach (var e in sequences ?? throw new ArgumentNullException(nameof(sequences))) { if (!e.Key.IsValid || e.Value == 0) throw new ArgumentException("Invalid sequence owner/value."); seq.Add(e.Key, e.Value); }
            var ids = new HashSet<EntityId>(); var occ = new HashSet<VoxelAddress>();
            // Each object must be non-null, have an unused id, occupy an unused target voxel, have
            // an owner with a sequence, not itself own a sequence, and have a target equal to the
            // one recomputed from its support and face.
            foreach (var o in list) { if (o == null || !ids.Add(o.Id) || !occ.Add(o.Target) || !seq.ContainsKey(o.Owner) || seq.ContainsKey(o.Id) || !SurfaceAttachmentPlacement.TryGetTarget(layout, o.Support, o.Face, out var t) || t != o.Target) throw new ArgumentException("Invalid/duplicate attachment or missing owner sequence."); }
            // Sorting by Id makes Objects independent of the order the caller supplied.
            if (list.Length>1) Array.Sort(list,(a,b)=>a.Id.CompareTo(b.Id));
            ConfigurationHash=configurationHash; ChunkEdge=chunkEdge; Objects=Array.AsReadOnly(list); Sequences=new ReadOnlyDictionary<EntityId,ulong>(seq);
        }
        public Hash256 ConfigurationHash {get;} public int ChunkEdge {get;} public IReadOnlyList<SurfaceAttachmentObject> Objects {get;} public IReadOnlyDictionary<EntityId,ulong> Sequences {get;}
    }
    /// <summary>
    /// Three counts from one sweep: objects scanned, attempted and retired.
    /// </summary>
    public readonly struct SurfaceAttachmentSweepResult { public SurfaceAttachmentSweepResult(int scanned,int attempted,int retired){Scanned=scanned;Attempted=attempted;Retired=retired;} public int Scanned {get;} public int Attempted {get;} public int Retired {get;} }
}
