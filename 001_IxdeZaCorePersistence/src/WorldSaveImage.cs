/*
 * Holds one world save: its header, optional generation provenance, and the chunk, crop and
 * gathering-node snapshots. The constructor rejects inconsistent input before the image exists.
 * Provenance must match what the header's schema allows, and gathering nodes need a schema that
 * supports them. No collection may hold null entries or duplicates. Each collection is sorted,
 * chunks by Chunk and crops and nodes by Id, so the lists exposed afterwards have a fixed order
 * whatever order the input had.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

public sealed class WorldSaveImage
{
    private readonly WorldChunkSnapshot[] _chunks;
    private readonly CropState[] _crops;
    private readonly GatheringNodeSaveState[] _gatheringNodes;

    /// <summary>
    /// Builds an image without provenance. If the header's schema is generation-aware, this
    /// constructor always throws, because the private constructor demands provenance for that
    /// schema.
    /// </summary>
    public WorldSaveImage(
        WorldSaveHeader header,
        IEnumerable<WorldChunkSnapshot> chunks,
        IEnumerable<CropState>? crops = null,
        IEnumerable<GatheringNodeSaveState>? gatheringNodes = null)
        : this(header, chunks, crops, gatheringNodes, default, false)
    {
    }

    /// <summary>
    /// Builds an image that carries provenance. The header's schema must be generation-aware, and
    /// the provenance must report IsValid.
    /// </summary>
    public WorldSaveImage(
        WorldSaveHeader header,
        Generation.WorldGenerationProvenance generationProvenance,
        IEnumerable<WorldChunkSnapshot> chunks,
        IEnumerable<CropState>? crops = null,
        IEnumerable<GatheringNodeSaveState>? gatheringNodes = null)
        : this(header, chunks, crops, gatheringNodes, generationProvenance, true)
    {
    }

    private WorldSaveImage(
        WorldSaveHeader header,
        IEnumerable<WorldChunkSnapshot> chunks,
        IEnumerable<CropState>? crops,
        IEnumerable<GatheringNodeSaveState>? gatheringNodes,
        Generation.WorldGenerationProvenance generationProvenance,
        bool hasGenerationProvenance)
    {
        // The rule is enforced both ways: a generation-aware schema needs valid provenance, and
        // any other schema must have none.
        if (WorldSaveHeader.IsGenerationAwareSchema(header.SchemaVersion))
        {
            if (!hasGenerationProvenance || !generationProvenance.IsValid)
            {
                throw new ArgumentException(
                    "Generation-aware world saves require valid generation provenance.",
                    nameof(generationProvenance));
            }
        }
        else if (hasGenerationProvenance)
        {
            throw new ArgumentException(
                "Generation provenance requires the generation-aware world-save schema.",
                nameof(generationProvenance));
        }

        Header = header;
        GenerationProvenance = generationProvenance;
        HasGenerationProvenance = hasGenerationProvenance;
        _chunks = AbilityActorSaveState.CopyToArray(chunks);
        _crops = AbilityActorSaveState.CopyToArray(crops);
        _gatheringNodes = AbilityActorSaveState.CopyToArray(gatheringNodes);
        // An empty node list passes under any schema, so saves without nodes can be built with any
        // schema version. Only a non-empty list requires SupportsGatheringNodes.
        if (_gatheringNodes.Length != 0 &&
            !WorldSaveHeader.SupportsGatheringNodes(header.SchemaVersion))
        {
            throw new ArgumentException(
                "Gathering-node snapshots require the current world-save schema.",
                nameof(gatheringNodes));
        }
        // Nulls are rejected before sorting because the sort comparers below dereference every
        // element.
        for (var index = 0; index < _chunks.Length; index++)
        {
            if (_chunks[index] == null)
            {
                throw new ArgumentException("Chunk snapshots cannot contain null entries.", nameof(chunks));
            }
        }

        if (_chunks.Length > 1)
        {
            Array.Sort(_chunks, (a, b) => a.Chunk.CompareTo(b.Chunk));
        }

        // After sorting, equal chunks sit side by side, so comparing neighbours finds every
        // duplicate. For example, the input [B, A, B] sorts to [A, B, B], and index 2 matches
        // index 1.
        for (var index = 1; index < _chunks.Length; index++)
        {
            if (_chunks[index].Chunk == _chunks[index - 1].Chunk)
            {
                throw new ArgumentException(
                    $"Chunk {_chunks[index].Chunk} appears more than once.", nameof(chunks));
            }
        }

        for (var index = 0; index < _crops.Length; index++)
        {
            if (_crops[index] is null)
            {
                throw new ArgumentException("Crop snapshots cannot contain null entries.", nameof(crops));
            }
        }

        if (_crops.Length > 1)
        {
            Array.Sort(_crops, (a, b) => a.Id.CompareTo(b.Id));
        }

        // This uses the same sort-then-compare-neighbours check as the chunks, keyed on Id.
        for (var index = 1; index < _crops.Length; index++)
        {
            if (_crops[index].Id == _crops[index - 1].Id)
            {
                throw new ArgumentException(
                    $"Crop ID {_crops[index].Id} appears more than once.", nameof(crops));
            }
        }

        for (var index = 0; index < _gatheringNodes.Length; index++)
        {
            if (_gatheringNodes[index] == null)
            {
                throw new ArgumentException(
                    "Gathering-node snapshots cannot contain null entries.",
                    nameof(gatheringNodes));
            }
        }

        if (_gatheringNodes.Length > 1)
        {
            Array.Sort(_gatheringNodes, (a, b) => a.Id.CompareTo(b.Id));
        }

        // Address uniqueness can't rely on the Id ordering, so a set tracks the addresses seen.
        // The set is skipped for zero or one node, because a single node cannot collide with
        // another.
        HashSet<VoxelAddress>? addresses = _gatheringNodes.Length > 1
            ? new HashSet<VoxelAddress>(_gatheringNodes.Length)
            : null;
        for (var index = 0; index < _gatheringNodes.Length; index++)
        {
            var node = _gatheringNodes[index];
            // The index > 0 guard keeps the neighbour comparison in range. For nodes with Ids 3,
            // 5, 5, the third entry throws on its Id before its address is checked.
            if (index > 0 && node.Id == _gatheringNodes[index - 1].Id)
            {
                throw new ArgumentException(
                    $"Gathering node ID {node.Id} appears more than once.",
                    nameof(gatheringNodes));
            }

            if (addresses is not null && !addresses.Add(node.Address))
            {
                throw new ArgumentException(
                    $"Gathering node address {node.Address} appears more than once.",
                    nameof(gatheringNodes));
            }
        }
    }

    public WorldSaveHeader Header { get; }

    /// <summary>
    /// This is false for images built with the first public constructor; GenerationProvenance then
    /// holds the default value passed by that constructor.
    /// </summary>
    public bool HasGenerationProvenance { get; }

    public Generation.WorldGenerationProvenance GenerationProvenance { get; }

    /// <summary>
    /// These are views over the sorted internal arrays, so they follow the sort order rather than
    /// the order the caller passed in.
    /// </summary>
    public IReadOnlyList<WorldChunkSnapshot> Chunks => _chunks;

    public IReadOnlyList<CropState> Crops => _crops;

    public IReadOnlyList<GatheringNodeSaveState> GatheringNodes => _gatheringNodes;
}
