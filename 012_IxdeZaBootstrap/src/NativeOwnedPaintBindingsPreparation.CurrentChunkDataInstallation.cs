/*
 * Installs a replacement voxel buffer for one chunk from a loaned portable image, and checks a
 * multi-member group image before it is installed. `CurrentChunkDataInstallation.Install` loans
 * the image and records the chunk's old buffer, metadata and a cloned copy of its cells. It then
 * resolves a definition for every image key, decodes and materializes the payload, and checks
 * everything twice before swapping `chunk.voxels` and publishing metadata. The tree ring
 * installation is told of the adoption before the swap, committed after it and detached in
 * `Release`. `CurrentChunkDataGroupInstallation` keeps a `Passive` guard over the environment,
 * snapshots growth and orientation reads from the ring, and rechecks those snapshots and each
 * member's `Origin` against the producer destination and the source dependencies.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    sealed partial class NativeOwnedPaintBindingsPreparation
    {
        sealed partial class CurrentChunkDataInstallation
        {
            /// <summary>
            /// Rebuilds the expected voxel for every index from the image cell and compares it raw
            /// with `values[i]`. A cell whose key equals 65535 is kept as stored and must carry
            /// `typeIndex` 0 or 2. Any other key is an ordinal into `_definitions`, and the
            /// resolved definition's `index` replaces `typeIndex`. `Install` runs this on
            /// `_prepared.Voxels` before the swap, and `RequireInstalled` runs it on
            /// `_chunk.voxels` after the swap, so both arrays must have exactly `Limit` entries.
            /// </summary>
            void RequireCells(Voxel[] values)
            {
                NativeCurrentChunkLayout.Need(values != null && values.Length == Limit && _image.Cells != null && _image.Cells.Length == Limit, "resident/raw cell array shape");
                for (int i = 0; i < Limit; i++)
                {
                    // `Passive` runs once per cell, so its guard is repeated all through this long
                    // loop instead of only once before it.
                    Passive();
                    var c = _image.Cells[i];
                    Voxel v = c.Value;
                    if (c.Key == 65535)
                        NativeCurrentChunkLayout.Need(v.typeIndex == 0 || v.typeIndex == 2, "unknown literal reserved tag");
                    else
                    {
                        // The bounds check must come before indexing `_definitions`, because a key
                        // beyond the resolved table has no definition to map to.
                        NativeCurrentChunkLayout.Need(c.Key < _definitions.Length, "cell key is outside owned key table");
                        // Only `typeIndex` is rewritten; every other voxel field must already
                        // match the staged value byte for byte.
                        v.typeIndex = _definitions[c.Key].index;
                    }
                    NativeCurrentChunkLayout.Need(NativeCurrentChunkLayout.RawSame(v, values[i]), "resident/staged raw voxel differs");
                }
            }

            /// <summary>
            /// Confirms that the chunk still holds exactly the buffer and metadata captured in
            /// `Install`. It also checks that no old voxel changed since the clone was taken, and
            /// that the path witness still holds for `_child`.
            /// </summary>
            void RequireOld()
            {
                Passive();
                NativeCurrentChunkLayout.NullGraphs(_chunk);
                NativeCurrentChunkLayout.Need(_chunk.voxels == _oldBuffer && _oldMetadata.Matches(_chunk, false), "OLD native buffer/metadata drift");
                for (int i = 0; i < Limit; i++)
                {
                    Passive();
                    // Compares against `_oldCells`, the clone taken at capture, so an in-place
                    // write into the old buffer between capture and publication is detected.
                    NativeCurrentChunkLayout.Need(NativeCurrentChunkLayout.RawSame(_oldBuffer[i], _oldCells[i]), "OLD private voxel fields drift");
                }
                _path.RequireCurrent(_child, Passive);
            }

            /// <summary>
            /// Each check before the swap is run twice: once after preparation, and again after
            /// `_image.Check(true)` just before `chunk.voxels` is replaced. Any change in between
            /// therefore stops installation while the old buffer is still in place.
            /// </summary>
            internal void Install()
            {
                Passive();
                // `_loan` is set immediately after `Loan`, so `Release` returns the image only
                // when a loan was actually taken.
                _image.Loan();
                _loan = true;
                _metadata = _image.Metadata;
                // The old metadata, the old buffer reference and a clone of its contents are the
                // reference points that `RequireOld` and `RequireRingState` compare against until
                // publication.
                _oldMetadata = new NativeCurrentMetadata(_chunk);
                _oldBuffer = _chunk.voxels;
                _oldCells = (Voxel[])_oldBuffer.Clone();
                // The witness is taken from the same `_child` and `Passive` that `RequireOld` and
                // `RequireInstalled` later use to recheck it.
                _path = new CurrentPathWitness(_child, Passive);
                RequireOld();
                // The codec is created on first use only, and then reused by later installations
                // through the owner.
                if (_owner._codec == null) _owner.CreateCodec();
                // The borrowed binding loan stays in `_codecLoan` until `Release` disposes it.
                _codecLoan = _owner._codec.BorrowOwnedPaintBindings();
                // `_definitions` is parallel to `_image.Keys`: entry i resolves key ordinal i,
                // which is the value that non-literal cell keys refer to in `RequireCells`.
                _definitions = new VoxelDefinition[_image.Keys.Length];
                for (int i = 0; i < _definitions.Length; i++)
                {
                    Passive();
                    _definitions[i] = _owner._codec.RequirePaintBinding(ContentKey.Parse(_image.Keys[i]));
                }
                RequireDefinitions();
                // The decode scope is charged to the owner's budget and stays open only until
                // `DropDecodedScratch` runs, after materialization.
                _decode = NativeStableDecodeScope.Enter(_owner._budget);
                _decoded = VoxelPlay4ChunkCodec.DecodeStable(_image.Payload);
                // Any decoded properties, micro entries or property keys stop installation. Only
                // plain voxel payloads pass this point.
                NativeCurrentChunkLayout.Need(_decoded.Properties.Count == 0 && _decoded.Micro.Count == 0 && _decoded.PropertyKeys.Count == 0, "decoded property/micro profile is not absent");
                // Materialization is paid from the same budget; the reservation returned in
                // `_resident` is disposed in `Release`.
                _prepared = _owner._codec.MaterializePaid(_decoded, _owner._budget, out _resident);
                NativeCurrentChunkLayout.Need(_prepared.Properties == null && _prepared.MicroVoxels == null, "materialized graph violates physical-null profile");
                // The decoded image is not needed once materialized; only `_prepared.Voxels` is
                // used from here on.
                DropDecodedScratch();
                RequireCells(_prepared.Voxels);
                // The ring is told of the pending adoption before the swap.
                // `CommitCurrentAdoption` follows the swap, and `DetachCurrentAdoption` undoes it
                // in `Release`.
                _owner._treeRingInstallation.PrepareCurrentAdoption(_image.Alias, this);

                // The second pass of checks starts here, after the image has been rechecked with
                // `true`.
                _image.Check(true);
                Passive();
                RequireOld();
                RequireDefinitions();
                RequireCells(_prepared.Voxels);
                // `_metadata` was taken from the image at loan time and must still equal what the
                // image reports now.
                NativeCurrentChunkLayout.Need(_metadata.Equals(_image.Metadata), "portable raw metadata drift");
                _owner._treeRingInstallation.RequireCurrent();
                _owner._modelInstallation.RequireCurrent();
                _owner._deferredVoxelWriteInstallation?.RequireInstalled();
                _owner._deferredVegetationInstallation?.RequireInstalled();
                // This is the last guard before the swap; no check stands between it and the
                // assignment to `chunk.voxels`.
                Passive();
                // The buffer is swapped before the metadata is published, and `_published` is only
                // set after the ring commit has run.
                _chunk.voxels = _prepared.Voxels;
                _metadata.Publish(_chunk);
                _owner._treeRingInstallation.CommitCurrentAdoption(_image.Alias, this, _prepared.Voxels);
                _published = true;
                // The installed state is verified at once, so a failed publication surfaces inside
                // `Install` itself.
                RequireInstalled();
            }

            /// <summary>
            /// `_published` selects which state is expected. Before publication, the buffer must be
            /// `_oldBuffer` and the old metadata must match with `false`. After publication, the
            /// buffer must be `_prepared.Voxels` and `_metadata` must match with `true`. The chunk
            /// must also be the very instance this installation holds.
            /// </summary>
            internal void RequireRingState(VoxelChunk chunk, Voxel[] buffer)
            {
                NativeCurrentChunkLayout.Need(ReferenceEquals(chunk, _chunk) && buffer == (_published ? _prepared.Voxels : _oldBuffer) && (_published ? _metadata.Matches(chunk, true) : _oldMetadata.Matches(chunk, false)), "adopted ring raw metadata/buffer state changed");
            }

            /// <summary>
            /// Rechecks the published state: the chunk still holds the prepared buffer with
            /// matching metadata, definitions and cells are unchanged, the path witness still
            /// holds, and the ring is current.
            /// </summary>
            internal void RequireInstalled()
            {
                Passive();
                NativeCurrentChunkLayout.Need(_published && _chunk.voxels == _prepared.Voxels && _metadata.Matches(_chunk, true), "resident publication/metadata drift");
                NativeCurrentChunkLayout.NullGraphs(_chunk);
                RequireDefinitions();
                // This passes the chunk's live buffer rather than `_prepared.Voxels`, so a
                // replacement of `chunk.voxels` and an in-place edit are both caught.
                RequireCells(_chunk.voxels);
                _path.RequireCurrent(_child, Passive);
                _owner._treeRingInstallation.RequireCurrent();
                Passive();
            }

            /// <summary>
            /// Can be called more than once: the scope is disposed only when it is still set, and
            /// `Release` repeats the same guarded disposal.
            /// </summary>
            internal void DropDecodedScratch()
            {
                _decoded = null;
                if (_decode != null) { _decode.Dispose(); _decode = null; }
            }

            /// <summary>
            /// Requires a retirement proof for `_child`. It also requires that `_child`, `_world`,
            /// `_terrain`, `_chunk` and every definition slot are already null before anything is
            /// detached or disposed.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                NativeCurrentChunkLayout.Need(proof != null, "resident requires exact retirement proof");
                proof.RequireRetired(_child);
                NativeCurrentChunkLayout.Need(_child == null && _world == null && _terrain == null && _chunk == null, "resident native/asset owner remains live");
                if (_definitions != null) foreach (var v in _definitions) NativeCurrentChunkLayout.Need(v == null, "resident owned definition remains live");
                // Passes a null buffer when nothing was ever materialized, so the ring detaches
                // the adoption either way.
                _owner._treeRingInstallation.DetachCurrentAdoption(_image.Alias, this, _prepared == null ? null : _prepared.Voxels, proof);
                _oldBuffer = null; _oldCells = null; _prepared = null; _decoded = null; _definitions = null; _path = null;
                if (_decode != null) { _decode.Dispose(); _decode = null; }
                if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
                if (_resident != null) { _resident.Dispose(); _resident = null; }
                if (_codecLoan != null) { _codecLoan.Dispose(); _codecLoan = null; }
                // The image is returned only if `Install` got as far as taking the loan.
                if (_loan) { _image.Return(); _loan = false; }
                // `_image` and `_owner` are cleared last, because the detach and the return above
                // still use them.
                _image = null; _owner = null;
            }
        }

        sealed partial class CurrentChunkDataGroupInstallation
        {
            /// <summary>
            /// Checks unmanaged record sizes once: `TargetMember` must be exactly 128 bytes, and
            /// `TargetOrientation` and `TargetGrowth` at most 64 bytes each. Any other size throws
            /// `NotSupportedException`.
            /// </summary>
            internal static void Qualify()
            {
                if (UnsafeUtility.SizeOf<TargetMember>() != 128
                    || UnsafeUtility.SizeOf<TargetOrientation>() > 64
                    || UnsafeUtility.SizeOf<TargetGrowth>() > 64)
                    throw new System.NotSupportedException("Required CURRENT target record exceeds paid stride.");
            }

            NativeOwnedPaintBindingsPreparation _owner;
            NativeRequiredCurrentChunkDataGroupImage _image;
            NativeNextVegetationDestination _producer;
            NativeExplicitVegetationGrowthHeader _growthHeader;
            TargetGrowth[] _growthReads;
            NativeVegetationOrientationHeader _orientationHeader;
            TargetOrientation[] _orientationReads;
            /// <summary>
            /// Copied from the owner at construction and never reassigned. `Passive` requires
            /// `_child` to remain the environment singleton.
            /// </summary>
            readonly VoxelPlayEnvironment _child;
            readonly WorldDefinition _world;
            readonly TerrainDefaultGenerator _terrain;
            /// <summary>
            /// `_members` is parallel to `_imageMembers` by index: `RequireOrigins` reads both with
            /// the same i, up to `_memberCount`.
            /// </summary>
            TargetMember[] _members;
            NativeRequiredCurrentMember[] _imageMembers;
            string[] _imageKeys;
            /// <summary>
            /// The counts are recorded so `RequirePortableShape` can detect a resized member or key
            /// array, even when the array references look the same.
            /// </summary>
            int _memberCount, _keyCount;
            /// <summary>
            /// Indexed by cell key ordinals in `RequireCells`, in the same way as the single-chunk
            /// installation.
            /// </summary>
            VoxelDefinition[] _definitions;
            CurrentPathWitness _path;
            NativeStorageBudget.GrowingReservation _resident;
            IDisposable _ticket, _codecLoan;
            NativeStableDecodeScope _decode;
            VoxelPlay4ChunkCodec.StableChunkImage _decoded;
            bool _loan, _published;
            NativePreparedMemberProperties _propertyFamily;
            NativeCurrentMicroPrepared _microFamily;
            NativeCurrentBoundaryPrepared _boundaryFamily;
            NativeTargetDerivedGrowthFacts _derivedFacts;
            NativeRootSeedInputs _derivedSeedOwner;
            /// <summary>
            /// Holds at most one cleanup object; `AdoptPhysicalFamilyFailure` refuses to replace an
            /// occupied slot.
            /// </summary>
            IDisposable _seedCaptureFailure;
            /// <summary>
            /// When set, `_wholeTree` and then `_readyWrite` take precedence in the alias
            /// resolution of `IsOrientation`. `RequireOrigins` checks declared aliases against
            /// whichever of them is set.
            /// </summary>
            ReadyTarget _readyWrite;
            WholeTreeTarget _wholeTree;

            /// <summary>
            /// Only stores references. A null `derived` leaves `_derivedFacts` null, which selects
            /// the explicit measuring path in `PrepareGrowth` and `RequireGrowth`.
            /// </summary>
            internal CurrentChunkDataGroupInstallation(NativeOwnedPaintBindingsPreparation owner, NativeRequiredCurrentChunkDataGroupImage image, NativeNextVegetationDestination producer, NativeExplicitVegetationGrowthHeader growth, NativeDerivedGrowthValue derived)
            {
                _derivedFacts = derived == null ? null : new NativeTargetDerivedGrowthFacts(derived);
                _growthHeader = growth;
                _producer = producer;
                _owner = owner;
                _image = image;
                _child = owner._child;
                _world = owner._world;
                _terrain = owner._terrain;
            }
            internal void Retain(IDisposable ticket) { _ticket = ticket; }
            /// <summary>
            /// Accepts the cleanup only if it is non-null and no earlier failure cleanup is held.
            /// </summary>
            void AdoptPhysicalFamilyFailure(IDisposable cleanup)
            {
                NativeCurrentChunkLayout.Need(cleanup != null && _seedCaptureFailure == null, "CURRENT target family cleanup slot occupied");
                _seedCaptureFailure = cleanup;
            }

            /// <summary>
            /// Checks in this order: the image, the owner's expiry, the owner's context, and
            /// finally the environment. `_child` must be the singleton, initialized, disabled as a
            /// behaviour and with no pending tasks, and the terrain generator must be initialized.
            /// The loops call it once per step.
            /// </summary>
            void Passive()
            {
                _image.Check(false);
                _owner.CheckExpiry();
                _owner.RequireContext();
                NativeCurrentChunkLayout.Need(VoxelPlayEnvironment.instance == _child && _child.initialized && ((VoxelPlayTerrainGenerator)_terrain).isInitialized && !((Behaviour)_child).enabled && !_child.executePendingTasks, "group target must stay disabled owned singleton");
            }

            /// <summary>
            /// The member and key arrays must be the same references captured earlier, with the
            /// recorded lengths. Each optional family must exist exactly when its image descriptor
            /// exists, and a family that exists rechecks its descriptor. Boundary and light queues
            /// must be present or absent together.
            /// </summary>
            void RequirePortableShape()
            {
                NativeCurrentChunkLayout.Need(_image.Members == _imageMembers && _image.Keys == _imageKeys && _imageMembers != null && _imageMembers.Length == _memberCount && _imageKeys != null && _imageKeys.Length == _keyCount, "group portable top-level shape/identity drift");
                NativeCurrentChunkLayout.Need((_propertyFamily == null) == (_image.Properties == null), "CURRENT property descriptor presence changed");
                _propertyFamily?.RequireImage(_image.Properties);
                NativeCurrentChunkLayout.Need((_microFamily == null) == (_image.Micro == null), "CURRENT Micro descriptor presence changed");
                _microFamily?.RequireImage(_image.Micro);
                NativeCurrentChunkLayout.Need((_boundaryFamily == null) == (_image.Boundary == null), "CURRENT boundary descriptor presence changed");
                _boundaryFamily?.RequireImage(_image.Boundary);
                // Because of the null-conditional call, the argument on the next line is not
                // evaluated when `_boundaryFamily` is null. When the family exists, the presence
                // check above ensures `_image.Boundary` exists too.
                _boundaryFamily?.RequireMemberLightQueueImage(_image.LightQueues);
                _boundaryFamily?.RequireMemberLightingConfigurationImage(_image.Boundary._lightingConfiguration);
                _image.RequireLightQueueOwner();
                NativeCurrentChunkLayout.Need((_image.Boundary == null) == (_image.LightQueues == null), "CURRENT queue descriptor presence changed");
            }

            /// <summary>
            /// Snapshots the ring's growth reads once the header matches. A disabled header must
            /// come with no reads. Otherwise the potential is measured on either the explicit or
            /// the derived path, and it must equal `header.Potential`, fit in an int and equal the
            /// ring array length. For example, a measured potential of 3 yields three
            /// `TargetGrowth` entries, each holding a read and the ring array reference.
            /// </summary>
            void PrepareGrowth()
            {
                NativeTreeRingImage ring = _image.Ring;
                NativeCurrentChunkLayout.Need(_growthHeader.Same(ring.GrowthHeader), "growth target admission header changed");
                if (!_growthHeader.Enabled) { NativeCurrentChunkLayout.Need(ring.GrowthReads == null, "orientation-only growth data present"); return; }
                long measured = _derivedFacts == null ? NativeExplicitVegetationGrowth.MeasurePotential(_growthHeader.Remaining, _growthHeader.Direction) : NativeDerivedPotential(_derivedFacts.Witness, _growthHeader);
                NativeCurrentChunkLayout.Need(measured == _growthHeader.Potential && measured <= int.MaxValue && ring.GrowthReads != null && ring.GrowthReads.LongLength == measured, "growth potential/backing shape changed");
                // The cast cannot truncate, because the measured value was just required to be at
                // most `int.MaxValue`.
                _growthReads = new TargetGrowth[(int)measured];
                for (int i = 0; i < _growthReads.Length; i++) { Passive(); _growthReads[i] = new TargetGrowth { Value = ring.GrowthReads[i], Identity = ring.GrowthReads }; }
            }
            /// <summary>
            /// Replays the explicit growth walk step by step and requires every captured read to
            /// agree with it. The derived path is handed to `RequireNativeDerived` instead.
            /// </summary>
            void RequireGrowth()
            {
                if (_derivedFacts != null) { RequireNativeDerived(); return; }
                NativeCurrentChunkLayout.Need(_image.Ring.DerivedGrowth == null, "old growth profile acquired native witness");
                NativeTreeRingImage ring = _image.Ring;
                NativeExplicitVegetationGrowthHeader header = _growthHeader;
                NativeCurrentChunkLayout.Need(header.Same(ring.GrowthHeader), "growth portable header drift");
                if (!header.Enabled) { NativeCurrentChunkLayout.Need(ring.GrowthReads == null && _growthReads == null, "orientation-only growth authority drift"); return; }
                // Growth and orientation exclude each other here: enabled growth requires a
                // disabled orientation header with no reads and no result. The slot and definition
                // key must also index the ring's plant rows and keys.
                NativeCurrentChunkLayout.Need(!ring.OrientationHeader.Enabled && ring.OrientationReads == null && !ring.OrientationResult && header.RefreshTrue && header.Slot == _producer.Slot && header.Slot >= 0 && ring.PlantRows != null && header.Slot < ring.PlantRows.Length && ring.PlantKeys != null && header.DefinitionKey >= 0 && header.DefinitionKey < ring.PlantKeys.Length, "growth/orientation exact profile/slot drift");
                NativeDeferredVegetationRow selected = ring.PlantRows[header.Slot];
                NativeCurrentChunkLayout.Need(selected.Key == header.DefinitionKey && selected.Remaining == header.Remaining && selected.Direction == header.Direction && selected.Modified == header.AllowModified, "growth selected row drift");
                string definitionKey = ring.PlantKeys[header.DefinitionKey]; VoxelDefinition child = null;
                // Scans every binding for the row's key. Several bindings may share the key only
                // if they bind the same definition object; otherwise this throws.
                foreach (VoxelPlay4Binding binding in _owner._bindings.VoxelBindings)
                    if (_owner._content.GetDeclaration(binding.Content).Key.Value == definitionKey)
                    {
                        if (child != null && !ReferenceEquals(child, binding.Definition)) throw new InvalidOperationException("Growth child stable key aliases definitions.");
                        child = binding.Definition;
                    }
                // The matched definition must sit at its own `index` in the environment's
                // definition table, with a vegetation flag equal to the header's.
                NativeCurrentChunkLayout.Need(child != null && child.index < _child.voxelDefinitionsCount && ReferenceEquals(_child.voxelDefinitions[child.index], child) && child.isVegetation == header.IsVegetation, "growth child owned VD identity/flags drift");
                long potential = NativeExplicitVegetationGrowth.MeasurePotential(header.Remaining, header.Direction);
                NativeCurrentChunkLayout.Need(header.Potential == potential && ring.GrowthReads != null && ring.GrowthReads.LongLength == potential && _growthReads != null && _growthReads.LongLength == potential && header.ReachedCount >= 0 && header.ReachedCount <= potential && ReferenceEquals(_growthReads[0].Identity, ring.GrowthReads), "growth whole array identity/shape drift");
                // With vegetation disabled, no step is walked, so the header must report zero
                // reached and stop reason 1. Otherwise `stop` starts at 0 and is set by the first
                // step that stops.
                int reached = 0, stop = header.EnableVegetation ? 0 : 1;
                if (header.EnableVegetation) for (long d = 0; d < potential; d++)
                {
                    Passive(); TargetGrowth target = _growthReads[d]; NativeExplicitVegetationGrowthRead record = target.Value;
                    NativeCurrentChunkLayout.Need(ReferenceEquals(target.Identity, ring.GrowthReads) && record.Same(ring.GrowthReads[d]), "growth captured record drift");
                    // The expected address for step d comes from the producer coordinate and voxel
                    // index, the header's remaining count and its direction. The record's
                    // remaining count must equal `header.Remaining - d`.
                    NativeExplicitVegetationAddress address = NativeExplicitVegetationGrowth.Address(_producer.Coordinate, _producer.VoxelIndex, header.Remaining, d, header.Direction);
                    NativeCurrentChunkLayout.Need(record.Coordinate == address.Coordinate && record.VoxelIndex == address.VoxelIndex && record.Remaining == header.Remaining - d, "growth reached address/remaining drift");
                    int found = -1;
                    // Exactly one image member may carry the record's coordinate and alias; a
                    // second match fails here and no match fails on the next check.
                    for (int i = 0; i < _imageMembers.Length; i++) if (_imageMembers[i].Coordinate == record.Coordinate && _imageMembers[i].Alias == record.Alias) { NativeCurrentChunkLayout.Need(found < 0, "growth duplicate member"); found = i; }
                    NativeCurrentChunkLayout.Need(found >= 0, "growth reached CURRENT member missing");
                    NativeRequiredCurrentMember member = _imageMembers[found]; byte rowStop = 0, opaque = 0;
                    // Each step gets a stop reason by priority. 3 means the member's `Trees`
                    // metadata is unset, and 4 means it is modified while that is not allowed.
                    // Otherwise the cell's opacity decides: 5 if it is at least 15, else 6 if the
                    // header is not vegetation, and 0 to continue. For example, with potential 4
                    // and opacity 15 at d = 2, reached becomes 3 and stop becomes 5.
                    if (!member.Metadata.Trees) rowStop = 3;
                    else if (!header.AllowModified && member.Metadata.Modified) rowStop = 4;
                    else { NativeCurrentChunkLayout.Need(member.Cells != null && member.Cells.LongLength == Limit, "growth CURRENT cells shape"); opaque = member.Cells[record.VoxelIndex].Value.opaque;
                        if (opaque >= 15) rowStop = 5;
                        else { NativeCurrentChunkLayout.Need(!child.usesMicroVoxels && child.lightIntensity == 0, "growth child emission/micro profile drift"); if (!header.IsVegetation) rowStop = 6; }
                    }
                    // `reached` includes the step that stopped, so it counts the whole prefix that
                    // the captured reads cover.
                    NativeCurrentChunkLayout.Need(record.StopReason == rowStop && record.Opaque == opaque, "growth guard/opacity drift"); reached++; if (rowStop != 0) { stop = rowStop; break; }
                }
                NativeCurrentChunkLayout.Need(reached == header.ReachedCount && stop == header.StopReason, "growth reached prefix/result drift");
                // Every step past the reached prefix must be a default record, both in the
                // snapshot and in the ring array.
                for (long d = reached; d < potential; d++) { Passive(); NativeCurrentChunkLayout.Need(ReferenceEquals(_growthReads[d].Identity, ring.GrowthReads) && _growthReads[d].Value.Same(default(NativeExplicitVegetationGrowthRead)) && ring.GrowthReads[d].Same(default(NativeExplicitVegetationGrowthRead)), "growth inactive/default record drift"); }
            }
            /// <summary>
            /// Snapshots up to two orientation reads. The reads array must be null exactly when the
            /// header count is 0, and otherwise have exactly that length.
            /// </summary>
            void PrepareOrientation()
            {
                _orientationHeader = _image.Ring.OrientationHeader;
                NativeVegetationOrientationOperand[] reads = _image.Ring.OrientationReads;
                NativeCurrentChunkLayout.Need(_orientationHeader.Count >= 0 && _orientationHeader.Count <= 2 && (_orientationHeader.Count == 0 ? reads == null : reads != null && reads.LongLength == _orientationHeader.Count), "orientation target shape changed");
                if (_orientationHeader.Count != 0)
                {
                    _orientationReads = new TargetOrientation[_orientationHeader.Count];
                    for (int i = 0; i < _orientationReads.Length; i++) _orientationReads[i] = new TargetOrientation { Value = reads[i], Identity = reads };
                }
            }
            /// <summary>
            /// Answers from the most specific source present: whole-tree declared alias, then
            /// ready-write declared alias, then growth reads within the reached count, then
            /// orientation reads. It returns `false` when none of them matches.
            /// </summary>
            bool IsOrientation(ChunkCoord coordinate, int alias)
            {
                if (_wholeTree != null)
                    return _wholeTree.Input.ResolveDeclaredAlias(_image.Ring.Chunks, coordinate, 2, _image.Ring.Models) == alias;
                if (_readyWrite != null)
                    return _readyWrite.Input.ResolveDeclaredAlias(_image.Ring.Chunks, coordinate, 2) == alias;
                if (_growthReads != null)
                    for (int i = 0; i < _growthHeader.ReachedCount; i++) if (_growthReads[i].Value.Coordinate == coordinate && _growthReads[i].Value.Alias == alias) return true;
                if (_orientationReads != null)
                    foreach (TargetOrientation read in _orientationReads) { var value = read.Value; if (value.Coordinate == coordinate && value.Alias == alias) return true; }
                return false;
            }
            /// <summary>
            /// Replays the orientation decision and checks the captured reads, the selected plant
            /// row and the bound definition's flags against the ring.
            /// </summary>
            void RequireOrientation()
            {
                NativeTreeRingImage ring = _image.Ring;
                NativeVegetationOrientationHeader header = _orientationHeader;
                NativeCurrentChunkLayout.Need(header.Same(ring.OrientationHeader) && ring.OrientationResult == header.Result, "orientation portable header drift");
                if (!header.Enabled) { NativeCurrentChunkLayout.Need(ring.OrientationReads == null && _orientationReads == null, "legacy orientation authority changed"); return; }
                NativeCurrentChunkLayout.Need(header.Slot == _producer.Slot && ring.PlantRows != null && header.Slot >= 0 && header.Slot < ring.PlantRows.Length && ring.PlantKeys != null && header.DefinitionKey >= 0 && header.DefinitionKey < ring.PlantKeys.Length && ring.PlantRows[header.Slot].Key == header.DefinitionKey, "orientation selected key/slot changed");
                string definitionKey = ring.PlantKeys[header.DefinitionKey]; VoxelDefinition child = null;
                foreach (VoxelPlay4Binding binding in _owner._bindings.VoxelBindings)
                    if (_owner._content.GetDeclaration(binding.Content).Key.Value == definitionKey) { if (child != null && !ReferenceEquals(child, binding.Definition)) throw new InvalidOperationException("Orientation child key aliases different definitions.");
                        child = binding.Definition; }
                NativeCurrentChunkLayout.Need(child != null && child.index < _child.voxelDefinitionsCount && ReferenceEquals(_child.voxelDefinitions[child.index], child) && child.isVegetation == header.IsVegetation && child.isUpsideDown == header.IsUpsideDown, "orientation child stable VD flags drift");
                // With no reads, the header may only be non-vegetation or upside-down. The result
                // must be `true` exactly when it is both vegetation and upside-down.
                if (header.Count == 0) { NativeCurrentChunkLayout.Need(ring.OrientationReads == null && _orientationReads == null && (!header.IsVegetation || header.IsUpsideDown) && header.Result == (header.IsVegetation && header.IsUpsideDown), "orientation shortcut drift"); return; }
                // Reads exist only for vegetation that is not upside-down, and both the snapshot
                // and the ring array must have exactly `header.Count` entries.
                NativeCurrentChunkLayout.Need(header.IsVegetation && !header.IsUpsideDown && _orientationReads != null && _orientationReads.Length == header.Count && ReferenceEquals(_orientationReads[0].Identity, ring.OrientationReads) && ring.OrientationReads.Length == header.Count, "orientation array identity/shape drift");
                for (int i = 0; i < header.Count; i++)
                {
                    NativeVegetationOrientationOperand o = _orientationReads[i].Value;
                    // The first read must point in direction +1 and a second read in direction -1.
                    NativeCurrentChunkLayout.Need(ReferenceEquals(_orientationReads[i].Identity, ring.OrientationReads) && o.Same(ring.OrientationReads[i]) && o.Direction == (i == 0 ? 1 : -1), "orientation reached record drift");
                    // The neighbor row is the producer's row plus the direction. A row outside
                    // 0..15 moves to the adjacent chunk in Y and wraps to row 0 or 15. For
                    // example, producer index 3850 gives row 15; direction +1 gives 16, so the
                    // coordinate's Y grows by one and the expected index is 0 * 256 + 3850 % 256 =
                    // 10.
                    int y = _producer.VoxelIndex / 256 + o.Direction, voxelIndex = o.VoxelIndex;
                    ChunkCoord coordinate = _producer.Coordinate;
                    if (y < 0 || y >= 16) { coordinate = new ChunkCoord(coordinate.X, checked(coordinate.Y + (y < 0 ? -1 : 1)), coordinate.Z); y = y < 0 ? 15 : 0; }
                    NativeCurrentChunkLayout.Need(coordinate == o.Coordinate && voxelIndex == y * 256 + _producer.VoxelIndex % 256, "orientation native neighbor address drift");
                    int matches = 0;
                    // Every member at the read's coordinate and alias must hold the recorded
                    // opacity at that index, and exactly one such member must exist.
                    foreach (NativeRequiredCurrentMember member in _imageMembers) if (member.Coordinate == coordinate && member.Alias == o.Alias) { matches++; NativeCurrentChunkLayout.Need(member.Cells != null && member.Cells.LongLength == Limit && member.Cells[voxelIndex].Value.opaque == o.Opaque, "orientation CURRENT opacity drift"); }
                    NativeCurrentChunkLayout.Need(matches == 1, "orientation reached member absent/duplicated");
                }
                // An opacity of 15 in the first read requires a second read, and the result is
                // `true` only if that second opacity is not 15. Otherwise there is one read and
                // the result must be `false`.
                bool base15 = _orientationReads[0].Value.Opaque == 15;
                NativeCurrentChunkLayout.Need(header.Count == (base15 ? 2 : 1) && header.Result == (base15 && _orientationReads[1].Value.Opaque != 15), "orientation reached branch/result drift");
            }
            /// <summary>
            /// Rechecks the producer, orientation and growth, then checks each member's `Origin`
            /// against its role. Members listed as source dependencies must have `Origin` 3.
            /// `Origin` 1 must be the producer destination, `Origin` 2 must be a reached
            /// orientation or growth address, and any other value must be 0.
            /// </summary>
            void RequireOrigins()
            {
                NativeCurrentChunkLayout.Need(_producer.Same(_image.Ring.GroupDestination), "group producer witness changed");
                RequireOrientation();
                RequireGrowth();
                int producerOnly = 0, producerMatches = 0, sources = 0;
                for (int i = 0; i < _memberCount; i++)
                {
                    NativeRequiredCurrentMember source = _imageMembers[i];
                    TargetMember target = _members[i];
                    NativeCurrentChunkLayout.Need(source.Origin == target.Origin, "group Origin changed");
                    NativeCurrentChunkLayout.Need(source.Coordinate == target.Coordinate && source.Revision == target.Revision && source.Alias == target.Alias, "group portable header/metadata drift");
                    if (_image.SourceDependencies != null && _image.SourceDependencies.Contains(source.Coordinate, source.Alias))
                        NativeCurrentChunkLayout.Need(source.Origin == 3, "Source dependency cannot acquire Core/producer/operand authority");
                    // An `Origin` 3 member must be at revision 0 and listed in the dependency
                    // membership. It must not sit at the producer's coordinate or any operand's
                    // coordinate. It is counted and then skipped for all later checks.
                    if (source.Origin == 3)
                    {
                        NativeSourceReadDependencyMembership root = _image.SourceDependencies;
                        NativeCurrentChunkLayout.Need(root != null && source.Revision == 0u && root.Contains(source.Coordinate, source.Alias), "SourceReadDependency has no exact owned membership");
                        root.RequireImage(_image);
                        NativeCurrentChunkLayout.Need(!_producer.Enabled || source.Coordinate != _producer.Coordinate, "Source dependency replaced producer");
                        for (int operand = 0; operand < _image.Ring.OperandCount; operand++)
                            NativeCurrentChunkLayout.Need(_image.Ring.OperandCoordinate(operand) != source.Coordinate, "Source dependency replaced operand");
                        sources++;
                        continue;
                    }
                    // Declared aliases are only checked for members with a nonzero `Origin`, and
                    // only against whichever whole-tree or ready-write input is present.
                    if (_wholeTree != null && target.Origin != 0)
                        NativeWholeTreeEnvelope.Need(_wholeTree.Input.ResolveDeclaredAlias(_image.Ring.Chunks, source.Coordinate, target.Origin, _image.Ring.Models) == source.Alias, "target declared wholeTREE Origin differs");
                    if (_readyWrite != null && target.Origin != 0)
                        NativeCurrentChunkLayout.Need(_readyWrite.Input.ResolveDeclaredAlias(_image.Ring.Chunks, source.Coordinate, target.Origin) == source.Alias, "READY target declared coordinate/Origin alias differs");
                    if (target.Origin == 1)
                    {
                        NativeCurrentChunkLayout.Need(_producer.Enabled && source.Revision == 0u && source.Coordinate == _producer.Coordinate && source.Alias == _producer.Alias, "ProducerOnly is not exact NON-Core revision0 destination");
                        producerOnly++;
                    }
                    else if (target.Origin == 2)
                        NativeCurrentChunkLayout.Need(source.Revision == 0u && source.Coordinate != _producer.Coordinate && IsOrientation(source.Coordinate, source.Alias), "OrientationOnly lacks exact reached NON-Core revision0 authority");
                    else NativeCurrentChunkLayout.Need(target.Origin == 0, "unknown group member Origin");
                    // Any member at the producer coordinate must carry the producer's alias; this
                    // counts such members for the cardinality check below.
                    if (_producer.Enabled && source.Coordinate == _producer.Coordinate)
                    {
                        NativeCurrentChunkLayout.Need(source.Alias == _producer.Alias, "producer/Core overlap alias changed");
                        producerMatches++;
                    }
                }
                // The number of `Origin` 3 members must equal the membership count, so every
                // listed dependency appears as a member.
                NativeCurrentChunkLayout.Need(sources == (_image.SourceDependencies?.Count ?? 0), "Source dependency exact target coverage differs");
                // At most one `Origin` 1 member is allowed. A disabled producer allows none, and
                // an enabled producer needs exactly one member at its coordinate.
                NativeCurrentChunkLayout.Need(producerOnly <= 1 && (!_producer.Enabled ? producerOnly == 0 : producerMatches == 1), "group producer/Core union cardinality changed");
                // Without ready-write or whole-tree input, the producer must use the slot right
                // after `PlantFirst`, wrapping to 0 at 20000. For example, `PlantFirst` 19999
                // expects slot 0. That row's position must decode to the producer's coordinate and
                // voxel index.
                if (_producer.Enabled && _image.Ring.ReadyWrite == null && _image.Ring.WholeTree == null)
                {
                    NativeCurrentChunkLayout.Need(_image.Ring.PlantRows != null && _image.Ring.PlantFirst != _image.Ring.PlantLast, "producer immediate ring is unavailable");
                    int expectedFirst = _image.Ring.PlantFirst + 1; if (expectedFirst == 20000) expectedFirst = 0;
                    NativeCurrentChunkLayout.Need(expectedFirst == _producer.Slot && expectedFirst >= 0 && expectedFirst < _image.Ring.PlantRows.Length, "producer selected slot changed");
                    ChunkCoord coordinate; int voxelIndex;
                    NativeNextVegetationDestination.Address(_image.Ring.PlantRows[expectedFirst].Position, out coordinate, out voxelIndex);
                    NativeCurrentChunkLayout.Need(coordinate == _producer.Coordinate && voxelIndex == _producer.VoxelIndex, "producer immediate row/address changed");
                }
            }
            /// <summary>
            /// Same rebuild-and-compare as the single-chunk check, applied to one member's cells:
            /// key 65535 is kept with `typeIndex` 0 or 2, and other keys are mapped through
            /// `_definitions`.
            /// </summary>
            void RequireCells(int member, Voxel[] values)
            {
                NativeCurrentCell[] cells = _imageMembers[member].Cells;
                NativeCurrentChunkLayout.Need(values != null && values.LongLength == Limit && cells != null && cells.LongLength == Limit, "group raw cell shape");
                for (int i = 0; i < values.Length; i++) { Passive(); NativeCurrentCell cell = cells[i]; Voxel value = cell.Value;
                    if (cell.Key == 65535) NativeCurrentChunkLayout.Need(value.typeIndex == 0 || value.typeIndex == 2, "group unsupported literal tag");
                    else { NativeCurrentChunkLayout.Need(cell.Key < _definitions.Length, "group key ordinal outside union"); value.typeIndex = _definitions[cell.Key].index; }
                    NativeCurrentChunkLayout.Need(NativeCurrentChunkLayout.RawSame(value, values[i]), "group staged/resident raw differs"); }
            }
        }
    }
}
