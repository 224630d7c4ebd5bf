/*
 * Installs a group of current chunk records into live VoxelPlay chunks and later releases them.
 * Install loans the image, snapshots each member chunk's buffer, metadata and cells, resolves
 * definitions through the owner's codec, and may prepare property, Micro and boundary families. It
 * then decodes and materializes every member payload, checks the snapshots, families and tree ring
 * again, and only then writes the prepared buffers and graphs into the chunks. RequireInstalled
 * and RequireRingState check that state afterwards. Release takes it apart only after a retirement
 * proof for the child. The derived vegetation methods rebuild a growth witness from the image and
 * child and compare it with the recorded facts.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    sealed partial class NativeOwnedPaintBindingsPreparation
    {
        sealed partial class CurrentChunkDataGroupInstallation
        {
            /// <summary>
            /// Checks that each member chunk still holds the exact array captured as OldBuffer,
            /// that its metadata still matches the captured OldMetadata, and that every cell still
            /// equals the cloned snapshot, then checks the path witness. Install runs it once right
            /// after capture and again just before the commit loop, so any change to a member chunk
            /// between preparation and publication is caught.
            /// </summary>
            void RequireOld()
            {
                for (int i = 0; i < _members.Length; i++)
                {
                    Passive();
                    TargetMember member = _members[i];
                    NativeCurrentChunkLayout.NullGraphs(member.Chunk);
                    NativeCurrentChunkLayout.Need(
                        member.Chunk.voxels == member.OldBuffer && member.OldMetadata.Matches(member.Chunk, false),
                        "group OLD metadata/buffer drift");
                    for (int k = 0; k < member.OldCells.Length; k++)
                    {
                        Passive();
                        NativeCurrentChunkLayout.Need(
                            NativeCurrentChunkLayout.RawSame(member.OldBuffer[k], member.OldCells[k]),
                            "group OLD raw drift");
                    }
                }
                // The path witness is checked after every member, against the same child it was
                // built from.
                _path.RequireCurrent(_child, Passive);
            }

            /// <summary>
            /// Runs in three phases. First it prepares everything while the chunks keep their old
            /// buffers. Then it checks every snapshot and family again. Last it commits all members
            /// and verifies the installed state. Chunk fields are only written in the final loop,
            /// so any check that fails earlier leaves the chunks holding their old buffers and
            /// metadata.
            /// </summary>
            internal void Install()
            {
                Passive();
                _image.Loan();
                // The flag is set right after Loan, so Release returns the image even if a later
                // step fails.
                _loan = true;
                _imageMembers = _image.Members;
                _imageKeys = _image.Keys;
                _memberCount = _imageMembers.Length;
                _keyCount = _imageKeys.Length;
                // The Prepare steps run before any member chunk is resolved. PrepareNativeSeed
                // returns early unless _derivedFacts is already set and records random use.
                PrepareGrowth();
                PrepareOrientation();
                PrepareNativeSeed();
                PrepareReadyWrite();
                PrepareWholeTree();
                _members = new TargetMember[_memberCount];
                // Fills the header fields of every member first. The next loop then replaces each
                // element with a full TargetMember that also carries the resolved chunk and its
                // snapshot.
                for (int i = 0; i < _members.Length; i++)
                {
                    NativeRequiredCurrentMember source = _imageMembers[i];
                    _members[i].Coordinate = source.Coordinate;
                    _members[i].Revision = source.Revision;
                    _members[i].Alias = source.Alias;
                    _members[i].Origin = source.Origin;
                }
                for (int i = 0; i < _members.Length; i++)
                {
                    Passive();
                    NativeRequiredCurrentMember source = _imageMembers[i];
                    // Each member's chunk is resolved by its alias through the tree ring
                    // installation.
                    VoxelChunk chunk = _owner._treeRingInstallation.ResolveDeferredChunk(source.Alias);
                    _members[i] = new TargetMember
                    {
                        Coordinate = source.Coordinate,
                        Revision = source.Revision,
                        Alias = source.Alias,
                        Origin = source.Origin,
                        Chunk = chunk,
                        OldBuffer = chunk.voxels,
                        OldMetadata = new NativeCurrentMetadata(chunk),
                        Metadata = source.Metadata
                    };
                    // Clone gives a separate array, so later element writes into the live buffer
                    // leave this snapshot as it was for RequireOld to compare.
                    _members[i].OldCells = (Voxel[])chunk.voxels.Clone();
                }
                // The path witness is built only after all members are captured, and RequireOld
                // then checks the fresh snapshots together with the path.
                RequireOrigins();
                _path = new CurrentPathWitness(_child, Passive);
                RequireOld();
                // The codec is created on first use. The loan taken from it is held in _codecLoan
                // and disposed in Release.
                if (_owner._codec == null)
                {
                    _owner.CreateCodec();
                }
                _codecLoan = _owner._codec.BorrowOwnedPaintBindings();
                _definitions = new VoxelDefinition[_keyCount];
                for (int i = 0; i < _definitions.Length; i++)
                {
                    Passive();
                    // _definitions[i] lines up with _imageKeys[i]. Each key is parsed as a
                    // ContentKey and must have a paint binding in the codec.
                    _definitions[i] = _owner._codec.RequirePaintBinding(ContentKey.Parse(_imageKeys[i]));
                }
                RequireDefinitions();
                // The resident reservation starts at 1 byte and grows from there: 8 bytes per
                // member for the boundary chunk array, whatever MaterializePaid charges per
                // member, and 48 bytes for each rebuilt PreparedChunk.
                _resident = _owner._budget.ReserveGrowing(1L);
                if (_image.Properties != null)
                {
                    // Families are indexed by member position, so the image must declare exactly
                    // one property root per member.
                    NativeCurrentChunkLayout.Need(
                        _image.Properties.MemberRoots != null && _image.Properties.MemberRoots.Length == _memberCount,
                        "CURRENT property member root count differs");
                    try
                    {
                        _propertyFamily = PrepareMemberProperties(_child, _image.Properties, _owner._propertyRows, _owner._budget, _owner._deadline);
                    }
                    catch (NativeModelCaptureCleanupFailure failure)
                    {
                        // The partly built owner carried by the failure is handed to
                        // AdoptPhysicalFamilyFailure before the exception is rethrown, so it is
                        // not dropped.
                        AdoptPhysicalFamilyFailure(failure.CleanupOwner);
                        throw;
                    }
                }
                if (_image.Micro != null)
                {
                    // As with properties, the Micro image must have exactly one root per member.
                    NativeCurrentChunkLayout.Need(
                        _image.Micro.MemberRoots != null && _image.Micro.MemberRoots.Length == _memberCount,
                        "CURRENT Micro member root count differs");
                    try
                    {
                        _microFamily = PrepareMemberMicro(_child, _image.Micro, _owner._bindings, _owner._content, _owner._budget, _owner._deadline);
                    }
                    catch (NativeModelCaptureCleanupFailure failure)
                    {
                        AdoptPhysicalFamilyFailure(failure.CleanupOwner);
                        throw;
                    }
                }
                if (_image.Boundary != null)
                {
                    _resident.Add(NativeBoundaryLayout.ArrayBytes(8, _members.Length));
                    // A temporary array of member chunks is passed to the boundary preparation.
                    // The finally clears it, so it holds no chunk references whether or not
                    // preparation throws.
                    VoxelChunk[] chunks = new VoxelChunk[_members.Length];
                    try
                    {
                        for (int i = 0; i < chunks.Length; i++)
                        {
                            chunks[i] = _members[i].Chunk;
                        }
                        try
                        {
                            _boundaryFamily = PrepareMemberLightingConfiguration(_child, _image.Boundary, _image.LightQueues, chunks, _owner._budget, _owner._deadline);
                        }
                        catch (NativeModelCaptureCleanupFailure failure)
                        {
                            AdoptPhysicalFamilyFailure(failure.CleanupOwner);
                            throw;
                        }
                    }
                    finally
                    {
                        Array.Clear(chunks, 0, chunks.Length);
                    }
                }
                for (int i = 0; i < _members.Length; i++)
                {
                    Passive();
                    // A decode scope is opened for each member and closed by DropDecodedScratch at
                    // the end of the iteration. If an iteration throws, the open scope stays in
                    // _decode, and Release disposes it.
                    _decode = NativeStableDecodeScope.Enter(_owner._budget, null);
                    _decoded = VoxelPlay4ChunkCodec.DecodeStable(_imageMembers[i].Payload);
                    // A decoded payload may carry Micro data only when a Micro family exists. It
                    // may carry properties or property keys only when a property family exists.
                    NativeCurrentChunkLayout.Need(
                        (_microFamily != null || _decoded.Micro.Count == 0)
                        && (_propertyFamily != null || _decoded.Properties.Count == 0 && _decoded.PropertyKeys.Count == 0),
                        "group decoded graph is not declared property/absent profile");
                    if (_microFamily != null)
                    {
                        // When both families exist, the property family checks its part in
                        // composed form before the Micro family checks the payload.
                        if (_propertyFamily != null)
                        {
                            _propertyFamily.RequireLogicalComposed(i, _decoded);
                        }
                        _microFamily.RequireLogical(i, _decoded);
                    }
                    else if (_propertyFamily != null)
                    {
                        _propertyFamily.RequireLogical(i, _decoded);
                    }
                    // MaterializePaid charges its output to _resident. Prepared starts as the same
                    // object and may be replaced below, while Materialized keeps the codec's
                    // version.
                    _members[i].Materialized = _owner._codec.MaterializePaid(_decoded, _resident);
                    _members[i].Prepared = _members[i].Materialized;
                    // Whatever the codec materialized must not carry a graph for a family this
                    // group does not have.
                    NativeCurrentChunkLayout.Need(
                        (_microFamily != null || _members[i].Prepared.MicroVoxels == null)
                        && (_propertyFamily != null || _members[i].Prepared.Properties == null),
                        "group materialized graph violates declared profile");
                    // With any family present, Prepared is rebuilt from the materialized voxels
                    // plus the family's own per-member objects. For example, with only a property
                    // family it gets Properties[i] and a null Micro map. This way the chunk later
                    // receives exactly the instances that the families track.
                    if (_propertyFamily != null || _microFamily != null)
                    {
                        _resident.Add(48L);
                        _members[i].Prepared = new VoxelPlay4ChunkCodec.PreparedChunk(
                            _members[i].Prepared.Voxels,
                            _propertyFamily == null ? null : _propertyFamily.Properties[i],
                            _microFamily == null ? null : _microFamily.Maps[i]);
                    }
                    DropDecodedScratch();
                    RequireCells(i, _members[i].Prepared.Voxels);
                }
                RequireReadyWrite();
                RequireWholeTree();
                _owner.RequireInactiveCurrentQueues(_image);
                // Staging order after all members are prepared: the boundary family stages its
                // lighting, then the tree ring prepares adoption, then each family prepares its
                // passive current state.
                if (_boundaryFamily != null)
                {
                    _boundaryFamily.StageMemberLightingConfiguration();
                }
                _owner._treeRingInstallation.PrepareCurrentGroupAdoption(this, _image);
                if (_propertyFamily != null)
                {
                    _propertyFamily.PreparePassiveCurrent(2);
                }
                if (_microFamily != null)
                {
                    _microFamily.PreparePassiveCurrent(2);
                }
                if (_boundaryFamily != null)
                {
                    _boundaryFamily.PreparePassiveCurrent(2);
                }
                // From here to the commit loop, every earlier check is repeated: the image,
                // queues, portable shape, origins, old snapshots, definitions, prepared cells and
                // member headers. Nothing has been written to the chunks yet at this point.
                _image.Check(true);
                _owner.RequireInactiveCurrentQueues(_image);
                RequirePortableShape();
                RequireOrigins();
                Passive();
                RequireOld();
                RequireDefinitions();
                for (int i = 0; i < _members.Length; i++)
                {
                    RequireCells(i, _members[i].Prepared.Voxels);
                    TargetMember member = _members[i];
                    NativeRequiredCurrentMember source = _imageMembers[i];
                    // Each member's header fields and metadata must still equal what the image
                    // held when the member was captured.
                    NativeCurrentChunkLayout.Need(
                        member.Coordinate == source.Coordinate
                        && member.Revision == source.Revision
                        && member.Alias == source.Alias
                        && member.Origin == source.Origin
                        && member.Metadata.Equals((object)source.Metadata),
                        "group portable header/metadata drift");
                }
                RequireReadyWrite();
                RequireWholeTree();
                // The tree ring, the model installation and any deferred voxel write or vegetation
                // installations on the owner must all still be current before the commit.
                _owner._treeRingInstallation.RequireCurrent();
                _owner._modelInstallation.RequireCurrent();
                if (_owner._deferredVoxelWriteInstallation != null)
                {
                    _owner._deferredVoxelWriteInstallation.RequireInstalled();
                }
                if (_owner._deferredVegetationInstallation != null)
                {
                    _owner._deferredVegetationInstallation.RequireInstalled();
                }
                Passive();
                if (_propertyFamily != null)
                {
                    _propertyFamily.RequireCurrentPrepaid();
                }
                if (_microFamily != null)
                {
                    _microFamily.RequireCurrentPrepaid();
                }
                if (_boundaryFamily != null)
                {
                    _boundaryFamily.RequireCurrentPrepaid();
                }
                // Commit loop. Each chunk receives its prepared voxels, property graph and Micro
                // map, and publishes its metadata. The boundary family and tree ring then record
                // the commit for that member. Published is set per member, so if a later member
                // fails, RequireRingState already compares the earlier members against their
                // prepared buffers.
                for (int i = 0; i < _members.Length; i++)
                {
                    TargetMember member = _members[i];
                    member.Chunk.voxels = member.Prepared.Voxels;
                    member.Chunk.voxelsProperties = member.Prepared.Properties;
                    member.Chunk.microVoxels = member.Prepared.MicroVoxels;
                    member.Metadata.Publish(member.Chunk);
                    if (_microFamily != null)
                    {
                        member.Chunk.usesMicroVoxels = _microFamily.MemberFlags[i];
                    }
                    if (_boundaryFamily != null)
                    {
                        _boundaryFamily.CommitMember(i, member.Prepared.Voxels);
                    }
                    _owner._treeRingInstallation.CommitCurrentGroupAdoption(member.Alias, this, i, member.Prepared.Voxels);
                    member.Published = true;
                    // member is a copy taken from the array, so the updated fields, including
                    // Published, are stored back into _members[i].
                    _members[i] = member;
                }
                if (_boundaryFamily != null)
                {
                    _boundaryFamily.CompleteInstall();
                }
                // The group counts as published only after every member is committed and the
                // boundary install has completed.
                _published = true;
                RequireReadyWrite();
                RequireWholeTree();
                // The final check uses the prepaid family checks, unlike RequireInstalled.
                RequireInstalledCore(true);
            }

            /// <summary>
            /// Checks a tree ring callback against this group's view of member number member.
            /// Before publication the chunk must hold OldBuffer and match OldMetadata. After
            /// publication it must hold the prepared voxels and match Metadata with true.
            /// </summary>
            internal void RequireRingState(int member, VoxelChunk chunk, Voxel[] buffer)
            {
                TargetMember target = _members[member];
                bool same = ReferenceEquals(chunk, target.Chunk)
                    && buffer == (target.Published ? target.Prepared.Voxels : target.OldBuffer)
                    && (target.Published
                        ? target.Metadata.Matches(chunk, true)
                        : target.OldMetadata.Matches(chunk, false));
                NativeCurrentChunkLayout.Need(same, "group ring buffer/state differs");
            }

            internal void RequireInstalled()
            {
                RequireInstalledCore(false);
            }

            /// <summary>
            /// Shared check behind Install's final step and RequireInstalled. prepaidFamilies
            /// chooses RequireCurrentPrepaid on the families, for the end of Install, or
            /// RequireCurrent and RequireInstalled, for later callers.
            /// </summary>
            void RequireInstalledCore(bool prepaidFamilies)
            {
                Passive();
                RequirePortableShape();
                RequireOrigins();
                NativeCurrentChunkLayout.Need(_published, "group adoption incomplete");
                RequireDefinitions();
                RequireReadyWrite();
                RequireWholeTree();
                _path.RequireCurrent(_child, Passive);
                for (int i = 0; i < _members.Length; i++)
                {
                    Passive();
                    TargetMember member = _members[i];
                    // With no family, NullGraphs is applied to each chunk. With any family, the
                    // chunk's property graph and Micro map must be the very objects the families
                    // hold for that index, and usesMicroVoxels must equal the Micro family's flag,
                    // or false when there is no Micro family.
                    if (_propertyFamily == null && _microFamily == null)
                    {
                        NativeCurrentChunkLayout.NullGraphs(member.Chunk);
                    }
                    else
                    {
                        bool same = ReferenceEquals(member.Chunk.voxelsProperties, _propertyFamily == null ? null : _propertyFamily.Properties[i])
                            && ReferenceEquals(member.Chunk.microVoxels, _microFamily == null ? null : _microFamily.Maps[i])
                            && member.Chunk.usesMicroVoxels == (_microFamily != null && _microFamily.MemberFlags[i]);
                        NativeCurrentChunkLayout.Need(same, "CURRENT installed property/Micro graph changed");
                    }
                    NativeCurrentChunkLayout.Need(
                        member.Published
                        && member.Chunk.voxels == member.Prepared.Voxels
                        && member.Metadata.Matches(member.Chunk, true),
                        "group resident metadata/buffer drift");
                    // The live voxels of each published chunk are checked with the same
                    // RequireCells used on the prepared buffers.
                    RequireCells(i, member.Chunk.voxels);
                }
                if (prepaidFamilies)
                {
                    if (_propertyFamily != null)
                    {
                        _propertyFamily.RequireCurrentPrepaid();
                    }
                    if (_microFamily != null)
                    {
                        _microFamily.RequireCurrentPrepaid();
                    }
                    if (_boundaryFamily != null)
                    {
                        _boundaryFamily.RequireCurrentPrepaid();
                    }
                }
                else
                {
                    if (_propertyFamily != null)
                    {
                        _propertyFamily.RequireCurrent();
                    }
                    if (_microFamily != null)
                    {
                        _microFamily.RequireCurrent();
                    }
                    if (_boundaryFamily != null)
                    {
                        _boundaryFamily.RequireInstalled();
                    }
                }
                _owner._treeRingInstallation.RequireCurrent();
                Passive();
            }

            /// <summary>
            /// Can be called more than once: _decoded is cleared, and the scope is disposed only if
            /// one is open.
            /// </summary>
            internal void DropDecodedScratch()
            {
                _decoded = null;
                if (_decode != null)
                {
                    _decode.Dispose();
                    _decode = null;
                }
            }

            /// <summary>
            /// Undoes an install only after the proof confirms the child is retired and the child,
            /// world, terrain and every owned definition have been cleared. Members are detached
            /// from the tree ring, then the families are released and disposed, then owned
            /// resources are disposed. The image is returned last, and _image and _owner are
            /// cleared at the end.
            /// </summary>
            internal void Release(NativeWorkerRetirementProof proof)
            {
                NativeCurrentChunkLayout.Need(proof != null, "group needs exact child retirement proof");
                proof.RequireRetired(_child);
                NativeCurrentChunkLayout.Need(
                    _child == null && _world == null && _terrain == null,
                    "group child/assets remain live");
                if (_definitions != null)
                {
                    foreach (VoxelDefinition definition in _definitions)
                    {
                        NativeCurrentChunkLayout.Need(definition == null, "group owned definition remains live");
                    }
                }
                if (_members != null)
                {
                    for (int i = 0; i < _members.Length; i++)
                    {
                        TargetMember member = _members[i];
                        NativeCurrentChunkLayout.Need(member.Chunk == null, "group native member remains live");
                        if (!ReferenceEquals(member.Chunk, null))
                        {
                            NativeCurrentChunkLayout.Need(
                                member.Chunk.voxelsProperties == null
                                || member.Prepared != null && ReferenceEquals(member.Chunk.voxelsProperties, member.Prepared.Properties),
                                "retired CURRENT member has foreign property graph");
                            NativeCurrentChunkLayout.Need(
                                member.Chunk.microVoxels == null
                                || member.Prepared != null && ReferenceEquals(member.Chunk.microVoxels, member.Prepared.MicroVoxels),
                                "retired CURRENT member has foreign Micro graph");
                        }
                    }
                    // Every member is detached from the tree ring, passing its prepared voxels, or
                    // null if it never got that far. Its references are then cleared and stored
                    // back.
                    for (int i = 0; i < _members.Length; i++)
                    {
                        TargetMember member = _members[i];
                        NativeCurrentChunkLayout.Need(member.Chunk == null, "group native member remains live");
                        if (!ReferenceEquals(member.Chunk, null))
                        {
                            NativeCurrentChunkLayout.Need(
                                member.Chunk.voxelsProperties == null
                                || member.Prepared != null && ReferenceEquals(member.Chunk.voxelsProperties, member.Prepared.Properties),
                                "retired CURRENT member has foreign property graph");
                            member.Chunk.voxelsProperties = null;
                            member.Chunk.microVoxels = null;
                            member.Chunk.usesMicroVoxels = false;
                        }
                        _owner._treeRingInstallation.DetachCurrentGroupAdoption(
                            member.Alias,
                            this,
                            i,
                            member.Prepared == null ? null : member.Prepared.Voxels,
                            proof);
                        member.Prepared = null;
                        member.Materialized = null;
                        member.OldBuffer = null;
                        member.OldCells = null;
                        member.Chunk = null;
                        _members[i] = member;
                    }
                }
                // The boundary family is released before the ready-write and whole-tree state is
                // cleared, and the Micro and property families after it. Each family is released
                // with the proof before it is disposed.
                if (_boundaryFamily != null)
                {
                    _boundaryFamily.Release(proof);
                    _boundaryFamily.Dispose();
                    _boundaryFamily = null;
                }
                ClearReadyWrite();
                ClearWholeTree();
                _derivedFacts = null;
                if (_microFamily != null)
                {
                    _microFamily.Release(proof);
                    _microFamily.Dispose();
                    _microFamily = null;
                }
                if (_propertyFamily != null)
                {
                    _propertyFamily.Release(proof);
                    _propertyFamily.Dispose();
                    _propertyFamily = null;
                }
                _growthReads = null;
                _growthHeader = default(NativeExplicitVegetationGrowthHeader);
                _orientationReads = null;
                _orientationHeader = default(NativeVegetationOrientationHeader);
                _members = null;
                _imageMembers = null;
                _imageKeys = null;
                _producer = default(NativeNextVegetationDestination);
                _definitions = null;
                _path = null;
                DropDecodedScratch();
                if (_derivedSeedOwner != null)
                {
                    _derivedSeedOwner.Dispose();
                    _derivedSeedOwner = null;
                }
                if (_seedCaptureFailure != null)
                {
                    _seedCaptureFailure.Dispose();
                    _seedCaptureFailure = null;
                }
                if (_resident != null)
                {
                    _resident.Dispose();
                    _resident = null;
                }
                if (_ticket != null)
                {
                    _ticket.Dispose();
                    _ticket = null;
                }
                if (_codecLoan != null)
                {
                    _codecLoan.Dispose();
                    _codecLoan = null;
                }
                // _image.Return matches the Loan in Install and runs only if that Loan completed.
                if (_loan)
                {
                    _image.Return();
                    _loan = false;
                }
                _image = null;
                _owner = null;
            }

            /// <summary>
            /// Gives the number of growth read slots. It is 1, covering only the root voxel read,
            /// when the root is not writable, the header is not vegetation, or there is no
            /// remaining growth or direction. Otherwise MeasurePotential derives the count from the
            /// resolved remaining and direction.
            /// </summary>
            static long NativeDerivedPotential(NativeDerivedGrowthWitness witness, NativeExplicitVegetationGrowthHeader h)
            {
                if (!witness.RootWritable
                    || !h.IsVegetation
                    || witness.ResolvedRemaining <= 0
                    || witness.ResolvedDirection == 0)
                {
                    return 1L;
                }
                return NativeExplicitVegetationGrowth.MeasurePotential(witness.ResolvedRemaining, witness.ResolvedDirection);
            }

            /// <summary>
            /// Runs only when the recorded witness used randomness. The recorded hash must be 64
            /// characters long, and the child world seed must equal the witness seed cast to int.
            /// After capture, the owned seed context hash must match the recorded one exactly.
            /// </summary>
            void PrepareNativeSeed()
            {
                if (_derivedFacts == null || !_derivedFacts.Witness.RandomUsed)
                {
                    return;
                }
                NativeDerivedGrowthWitness witness = _derivedFacts.Witness;
                NativeCurrentChunkLayout.Need(
                    witness.SeedContextHash != null
                    && witness.SeedContextHash.Length == 64
                    && _child.world.seed == (int)witness.Seed,
                    "native derived vegetation child seed/hash profile differs");
                try
                {
                    _derivedSeedOwner = NativeRootSeedInputs.CaptureOwned(_child, witness.Seed, _owner._budget);
                }
                catch (NativeRootSeedInputs.OwnedCaptureFailure failure)
                {
                    // The failure's cleanup owner is kept so that Release can dispose it, and the
                    // exception is rethrown.
                    _seedCaptureFailure = failure.CleanupOwner;
                    throw;
                }
                if (!string.Equals(_derivedSeedOwner.ContextHash, witness.SeedContextHash, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("native derived vegetation complete child seed context differs");
                }
            }

            /// <summary>
            /// Validates the header's slot and definition key against the ring's plant rows and
            /// keys, and the row at that slot must carry that key. It then scans every voxel
            /// binding for content declared under the key string. Several bindings may share a key
            /// only if they point to the same definition, and that definition must be registered in
            /// the child at its own index, with the same isVegetation as the header.
            /// </summary>
            VoxelDefinition NativeDerivedDefinition()
            {
                NativeTreeRingImage ring = _image.Ring;
                NativeExplicitVegetationGrowthHeader h = _growthHeader;
                NativeCurrentChunkLayout.Need(
                    ring.PlantRows != null
                    && h.Slot >= 0
                    && h.Slot < ring.PlantRows.Length
                    && ring.PlantKeys != null
                    && h.DefinitionKey >= 0
                    && h.DefinitionKey < ring.PlantKeys.Length
                    && ring.PlantRows[h.Slot].Key == h.DefinitionKey,
                    "native derived vegetation selected key/slot changed");
                string key = ring.PlantKeys[h.DefinitionKey];
                VoxelDefinition definition = null;
                foreach (VoxelPlay4Binding binding in _owner._bindings.VoxelBindings)
                {
                    if (_owner._content.GetDeclaration(binding.Content).Key.Value == key)
                    {
                        if (definition != null && !ReferenceEquals(definition, binding.Definition))
                        {
                            throw new InvalidOperationException("native derived vegetation child key aliases VDs");
                        }
                        definition = binding.Definition;
                    }
                }
                NativeCurrentChunkLayout.Need(
                    definition != null
                    && definition.index < _child.voxelDefinitionsCount
                    && ReferenceEquals(_child.voxelDefinitions[definition.index], definition)
                    && definition.isVegetation == _growthHeader.IsVegetation,
                    "native derived vegetation owned child VD changed");
                return definition;
            }

            /// <summary>
            /// Rebuilds the witness step by step. Each early return leaves the later fields at
            /// their defaults, so the result is comparable field by field with the recorded
            /// witness.
            /// </summary>
            NativeDerivedGrowthWitness ComputeNativeDerived()
            {
                VoxelDefinition definition = NativeDerivedDefinition();
                NativeDeferredVegetationRow row = _image.Ring.PlantRows[_growthHeader.Slot];
                NativeDerivedGrowthWitness witness = new NativeDerivedGrowthWitness
                {
                    Profile = 2,
                    OriginalRemaining = row.Remaining
                };
                if (!_growthHeader.EnableVegetation)
                {
                    return witness;
                }
                int index = -1;
                // The loop does not break, so if several members match the producer's coordinate
                // and alias, the last one is used as the root.
                for (int i = 0; i < _imageMembers.Length; i++)
                {
                    if (_imageMembers[i].Coordinate == _producer.Coordinate
                        && _imageMembers[i].Alias == _producer.Alias)
                    {
                        index = i;
                    }
                }
                NativeCurrentChunkLayout.Need(index >= 0, "native derived vegetation root absent");
                NativeRequiredCurrentMember root = _imageMembers[index];
                // Stops when the root has no trees, or when the row is unmodified while the root
                // metadata is modified.
                if (!root.Metadata.Trees || !row.Modified && root.Metadata.Modified)
                {
                    return witness;
                }
                NativeCurrentChunkLayout.Need(
                    root.Cells != null && root.Cells.Length == Limit,
                    "native derived vegetation root cells changed");
                // An opacity of 15 or more at the producer voxel leaves RootWritable false.
                if (root.Cells[_producer.VoxelIndex].Value.opaque >= 15)
                {
                    return witness;
                }
                NativeCurrentChunkLayout.Need(
                    !definition.usesMicroVoxels && definition.lightIntensity == 0,
                    "native derived vegetation write profile changed");
                witness.RootWritable = true;
                if (!definition.isVegetation)
                {
                    return witness;
                }
                // A row Remaining of zero or more is used as given. A direction is recorded only
                // when Remaining is positive and Direction is nonzero, and it must then be 1 or
                // -1.
                if (row.Remaining >= 0)
                {
                    witness.ResolvedRemaining = row.Remaining;
                    if (row.Remaining > 0 && row.Direction != 0)
                    {
                        NativeCurrentChunkLayout.Need(
                            row.Direction == 1 || row.Direction == -1,
                            "native explicit continuation direction unsupported");
                        witness.ResolvedDirection = row.Direction;
                    }
                    return witness;
                }
                // A negative row Remaining means growth is derived from the definition's min and
                // max. It is resolved first with a sample of 0 to get the clamped range and learn
                // whether a random sample is needed.
                witness.MinRaw = definition.vegetationMinGrow;
                witness.MaxRaw = definition.vegetationMaxGrow;
                NativeDerivedVegetationRemaining remaining = NativeDerivedVegetationGrowth.ResolveDerivedRemaining(witness.MinRaw, witness.MaxRaw, 0f);
                witness.MinClamped = remaining.MinClamped;
                witness.MaxClamped = remaining.MaxClamped;
                if (remaining.MaxClamped <= 0)
                {
                    return witness;
                }
                int voxelIndex = _producer.VoxelIndex;
                // The anchor is the voxel centre in world units, using x = index % 16, z = index /
                // 16 % 16 and y = index / 256. For example, index 273 in chunk (2,0,-1) gives x =
                // 1, y = 1, z = 1 and an anchor of (33.5, 1.5, -14.5).
                witness.Anchor = new Vector3d(
                    _producer.Coordinate.X * 16d + 0.5 + voxelIndex % 16,
                    _producer.Coordinate.Y * 16d + 0.5 + voxelIndex / 256,
                    _producer.Coordinate.Z * 16d + 0.5 + voxelIndex / 16 % 16);
                // When a random sample is needed, the seed comes from the child world and the seed
                // owner must be bound to that child and seed. The sample read at the anchor's
                // stateless index must lie in [0,1). Remaining is then resolved again with that
                // sample.
                if (remaining.RandomUsed)
                {
                    NativeCurrentChunkLayout.Need(_derivedSeedOwner != null, "native derived vegetation seed owner missing");
                    witness.Seed = (uint)_child.world.seed;
                    _derivedSeedOwner.RequireBoundOwner(_child, witness.Seed);
                    witness.RandomIndex = NativeDerivedVegetationGrowth.StatelessIndex(witness.Anchor);
                    float sample = _derivedSeedOwner.ReadBoundSample(witness.RandomIndex);
                    NativeCurrentChunkLayout.Need(
                        !float.IsNaN(sample) && sample >= 0f && sample < 1f,
                        "native derived vegetation sample provenance outside [0,1)");
                    NativeSampleBits bits = default(NativeSampleBits);
                    bits.Value = sample;
                    witness.RandomBits = bits.Bits;
                    witness.SeedContextHash = _derivedSeedOwner.ContextHash;
                    remaining = NativeDerivedVegetationGrowth.ResolveDerivedRemaining(witness.MinRaw, witness.MaxRaw, sample);
                    witness.RandomUsed = true;
                }
                witness.ResolvedRemaining = remaining.Remaining;
                if (!remaining.NeedsOrientation)
                {
                    return witness;
                }
                witness.IsUpsideDown = definition.isUpsideDown;
                // Reaching orientation requires an enabled orientation header. A true Result gives
                // direction -1, and false gives 1.
                NativeCurrentChunkLayout.Need(_orientationHeader.Enabled, "native derived vegetation reached orientation absent");
                witness.OrientationCount = _orientationHeader.Count;
                witness.ResolvedDirection = _orientationHeader.Result ? -1 : 1;
                return witness;
            }

            /// <summary>
            /// Checks the recorded derived-growth facts against the ring and header, rebuilds the
            /// witness with ComputeNativeDerived and requires it to match. It then checks
            /// orientation reachability, the seed owner, the potential and array shapes, and each
            /// captured growth read up to the stop.
            /// </summary>
            void RequireNativeDerived()
            {
                NativeTreeRingImage ring = _image.Ring;
                NativeTargetDerivedGrowthFacts facts = _derivedFacts;
                NativeDerivedGrowthWitness witness = facts.Witness;
                NativeCurrentChunkLayout.Need(
                    ReferenceEquals(ring.DerivedGrowth, facts.Identity)
                    && facts.Identity != null
                    && witness.Same(facts.Identity.Witness)
                    && witness.Profile == 2
                    && _growthHeader.Same(ring.GrowthHeader),
                    "native derived vegetation original holder/header changed");
                NativeDerivedGrowthWitness computed = ComputeNativeDerived();
                NativeCurrentChunkLayout.Need(witness.Same(computed), "native derived vegetation child input/result differs");
                // Orientation is reachable only for derived growth, meaning an original Remaining
                // below zero, with a writable vegetation root that still has growth left. The
                // orientation header must be enabled exactly in that case.
                bool reachesOrientation = witness.OriginalRemaining < 0
                    && witness.RootWritable
                    && _growthHeader.IsVegetation
                    && witness.ResolvedRemaining > 0;
                NativeCurrentChunkLayout.Need(
                    _orientationHeader.Enabled == reachesOrientation
                    && (reachesOrientation || ring.OrientationReads == null),
                    "native derived vegetation exact orientation reachability changed");
                // A seed owner must exist exactly when randomness was used, and its context hash
                // must then equal the witness hash.
                NativeCurrentChunkLayout.Need(
                    witness.RandomUsed == (_derivedSeedOwner != null)
                    && (!witness.RandomUsed || string.Equals(_derivedSeedOwner.ContextHash, witness.SeedContextHash, StringComparison.Ordinal)),
                    "native derived vegetation complete seed context drift");
                long potential = NativeDerivedPotential(witness, _growthHeader);
                // Both the captured and ring growth arrays must have exactly potential entries.
                // ReachedCount must lie between 0 and potential, and the header's remaining,
                // direction and potential must match the witness.
                NativeCurrentChunkLayout.Need(
                    _growthHeader.Remaining == witness.ResolvedRemaining
                    && _growthHeader.Direction == witness.ResolvedDirection
                    && _growthHeader.Potential == potential
                    && _growthReads != null
                    && _growthReads.Length == potential
                    && ring.GrowthReads != null
                    && ring.GrowthReads.Length == potential
                    && _growthHeader.ReachedCount >= 0
                    && _growthHeader.ReachedCount <= potential
                    && _growthHeader.RefreshTrue,
                    "native derived vegetation potential/shape changed");
                int reached = 0;
                // Stop starts at 1 when vegetation is disabled, because no read is walked, and at
                // 0 otherwise.
                int stop = !_growthHeader.EnableVegetation ? 1 : 0;
                if (_growthHeader.EnableVegetation)
                {
                    for (long i = 0L; i < potential; i++)
                    {
                        Passive();
                        TargetGrowth g = _growthReads[i];
                        NativeExplicitVegetationGrowthRead read = g.Value;
                        NativeCurrentChunkLayout.Need(
                            g.Identity == ring.GrowthReads && read.Same(ring.GrowthReads[i]),
                            "native derived vegetation captured growth record changed");
                        // Read 0 is the producer voxel itself. Later reads are addressed from the
                        // resolved remaining and direction, and Remaining must drop by one per
                        // step. For example, a resolved remaining of 3 gives 3, 2 and 1 for reads
                        // 0, 1 and 2.
                        NativeExplicitVegetationAddress address = i == 0L
                            ? new NativeExplicitVegetationAddress(_producer.Coordinate, _producer.VoxelIndex)
                            : NativeExplicitVegetationGrowth.Address(_producer.Coordinate, _producer.VoxelIndex, witness.ResolvedRemaining, i, witness.ResolvedDirection);
                        NativeCurrentChunkLayout.Need(
                            read.Coordinate == address.Coordinate
                            && read.VoxelIndex == address.VoxelIndex
                            && read.Remaining == witness.ResolvedRemaining - i,
                            "native derived vegetation reached address changed");
                        // The reached coordinate and alias must match exactly one image member.
                        int index = -1;
                        for (int k = 0; k < _imageMembers.Length; k++)
                        {
                            if (_imageMembers[k].Coordinate == read.Coordinate
                                && _imageMembers[k].Alias == read.Alias)
                            {
                                NativeCurrentChunkLayout.Need(index < 0, "native growth member duplicated");
                                index = k;
                            }
                        }
                        NativeCurrentChunkLayout.Need(index >= 0, "native growth reached member missing");
                        NativeRequiredCurrentMember member = _imageMembers[index];
                        // Stop reason codes: 3 when the member has no trees, 4 when it is modified
                        // and the header does not allow modified chunks, 5 when the cell opacity
                        // is 15 or more, and 6 when the header is not vegetation. 0 means growth
                        // continues.
                        byte reason = 0;
                        byte opaque = 0;
                        if (!member.Metadata.Trees)
                        {
                            reason = 3;
                        }
                        else if (!_growthHeader.AllowModified && member.Metadata.Modified)
                        {
                            reason = 4;
                        }
                        else
                        {
                            NativeCurrentChunkLayout.Need(
                                member.Cells != null && member.Cells.Length == Limit,
                                "native growth cells shape");
                            opaque = member.Cells[read.VoxelIndex].Value.opaque;
                            if (opaque >= 15)
                            {
                                reason = 5;
                            }
                            else if (!_growthHeader.IsVegetation)
                            {
                                reason = 6;
                            }
                        }
                        NativeCurrentChunkLayout.Need(
                            read.Opaque == opaque && read.StopReason == reason,
                            "native growth guard/opacity changed");
                        // The stopping read is counted. For example, a stop with reason 5 at read
                        // 2 gives a reached count of 3.
                        reached++;
                        if (reason != 0)
                        {
                            stop = reason;
                            break;
                        }
                    }
                }
                NativeCurrentChunkLayout.Need(
                    reached == _growthHeader.ReachedCount && stop == _growthHeader.StopReason,
                    "native growth prefix/stop changed");
                // Every slot after the reached prefix must be default in both the captured and the
                // ring arrays.
                for (int i = reached; i < _growthReads.Length; i++)
                {
                    Passive();
                    bool blank = _growthReads[i].Identity == ring.GrowthReads
                        && _growthReads[i].Value.Same(default(NativeExplicitVegetationGrowthRead))
                        && ring.GrowthReads[i].Same(default(NativeExplicitVegetationGrowthRead));
                    NativeCurrentChunkLayout.Need(blank, "native growth inactive tail changed");
                }
            }

            /// <summary>
            /// Returns 0 when the ring has no ready-write envelope. Otherwise the envelope shape is
            /// checked against the ring's chunk count (0 when Chunks is null), and the size is
            /// summed with overflow checking. For example, L = 10 and K = 4 give 2176 + 960 + 480 +
            /// 32 + 200 = 3848. The third term stops growing once 2L reaches 256.
            /// </summary>
            internal static long ReadyTargetBytes(NativeTreeRingImage ring)
            {
                NativeReadyWriteEnvelope envelope = ring.ReadyWrite;
                if (envelope == null)
                {
                    return 0L;
                }
                NativeReadyWriteEnvelope.RequireShape(envelope, ring.Chunks == null ? 0 : ring.Chunks.Length);
                return checked(
                    2176L
                    + 48L * (2L * envelope.Header.L)
                    + 24L * Math.Min(256L, 2L * envelope.Header.L)
                    + 8L * envelope.Header.K
                    + 20L * envelope.Header.L);
            }
        }
    }
}
