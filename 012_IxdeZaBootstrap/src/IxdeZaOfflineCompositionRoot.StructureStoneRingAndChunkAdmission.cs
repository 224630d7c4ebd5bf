using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        #region System notices
        /// <summary>A plain (not urgent) system line.</summary>
        private void AnnounceSystem(string line) => AnnounceSystem(line, false);
        #endregion

        #region Status window title
        /// <summary>
        /// Puts the title the player has earned on the status window: the judged hero's title
        /// first, then the demon route's heir once the steward has met the player, then the seal of
        /// the kept arrival outfit. With none of them the window shows its default title.
        /// </summary>
        private void RefreshStatusTitle()
        {
            if (_playerUi == null) return;
            string title = null;
            if (IsJudgedHero)
                title = IsekaiHeroTrialContent.JudgedHeroTitle;
            else if (HasDemonRouteRecord && DemonRouteStep >= IsekaiDemonRoute.Step.MetSteward)
                title = "Danh hiệu: Ma vương kế vị (chưa thức tỉnh)";
            else
            {
                string seal = ReceivedSeal;
                if (seal != null) title = "Danh hiệu: " + seal;
            }
            _playerUi.StatusTitle = title;
        }
        #endregion

        #region Template source thread
        /// <summary>Template source work belongs to the thread that ran Awake.</summary>
        private void RequireTemplateSourceThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != _templateSourceThread)
                throw new InvalidOperationException("Template source work belongs to the root's authority thread.");
        }

        private sealed partial class TemplateSourceCaptureRequest
        {
            /// <summary>True once the caller's cancellation token is cancelled.</summary>
            internal bool IsCancellationRequested => _cancellation.IsCancellationRequested;
        }

        /// <summary>
        /// Posts one template source capture: under the same exclusive admission as canonical
        /// paint (no pool preload, paint or source posting or request, agent enrollment or open
        /// Root scene mutation), it builds the request over the root's current world, session and
        /// authority, pays its 4096-byte request proof from the budget, binds the retirement
        /// handle, value transfer and tracking lease the caller owns, and installs it for
        /// ServiceTemplateSourceRequest to step. The task ends with the outbound bundle, or
        /// cancelled or faulted as FinishTemplateSourceRequest decides.
        /// </summary>
        private Task<NativeTemplateOutboundSourceBundleV2> PostTemplateSourceCaptureCore(
            VoxelAddress anchor, int turns, ulong sequence, uint inventoryRevision, int selectedSlot,
            NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation,
            bool captureHeightCache, NativeRootSourceRetirementHandle retirement,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking, NativeCurrentValueTransfer transfer,
            bool readInputIntent, bool readDirectory)
        {
            RequireTemplateSourceThread();
            if (budget == null || deadline == null) throw new ArgumentNullException();
            if (!IsReady || environment == null || !environment.initialized || _identitySession == null || _templateAuthority == null
                || VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(environment.world)
                || _canonicalPaintPosting || _canonicalPaintRequest != null
                || _templateSourcePosting || _templateSourceRequest != null
                || _templateAgentEnrollmentOwner != null || _templateRootSceneMutationDepth != 0)
                throw new InvalidOperationException("Template source admission is unavailable.");
            cancellation.ThrowIfCancellationRequested();
            // The posting flag is raised before anything can throw; the finally lowers it.
            _templateSourcePosting = true;
            IDisposable proof = null;
            try
            {
                proof = budget.ReserveAuthorityProof(4096);
                var request = new TemplateSourceCaptureRequest(this, anchor, turns, sequence, inventoryRevision,
                    selectedSlot, budget, deadline, cancellation, proof, captureHeightCache, readInputIntent,
                    readDirectory, false);
                // The request owns the proof from here; FinishTemplateSourceRequest disposes it.
                proof = null;
                request.Retirement = retirement;
                request.Transfer = transfer;
                request.TrackingMetadata = tracking;
                _templateSourceRequest = request;
                request.Registration = cancellation.Register(request.Cancel);
                return request.Completion.Task;
            }
            finally
            {
                proof?.Dispose();
                _templateSourcePosting = false;
            }
        }
        #endregion

        #region Summoning overlays
        /// <summary>Adds a centred caption of the given size, colour and row height to a laid-out
        /// summoning or review panel.</summary>
        private static Text AddSummoningLabel(Transform parent, string name, string text, int fontSize, Color color, float height)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            Text label = go.GetComponent<Text>();
            label.font = IxdeZaUiTheme.LoadBodyFont();
            label.fontSize = fontSize;
            label.color = color;
            label.text = text;
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            LayoutElement row = go.GetComponent<LayoutElement>();
            row.minHeight = height;
            row.preferredHeight = height;
            return label;
        }
        #endregion

        #region Structure placement
        /// <summary>The job's build profile, made on first use.</summary>
        private static StructureBuildProfile StructureProfile(StructurePlacementJob job)
        {
            return job.Profile ??= new StructureBuildProfile();
        }

        /// <summary>
        /// A structure chunk the terrain has not made yet goes to the world's generated-write
        /// overlay instead of waiting for it: the chunk takes the writes (and sheds the trees the
        /// generator grows into it) as it is created. False when there is no overlay, the chunk
        /// already exists or the backend refuses the writes; the chunk then takes the ordinary
        /// commit.
        /// </summary>
        private bool TryRegisterStructureChunk(StructurePlacementJob job, ChunkCoord coord, List<VoxelWrite> writes)
        {
            if (_backend == null || !VoxelGeneratedWriteOverlay.Enabled || _backend.GeneratedWrites == null
                || writes == null || writes.Count == 0 || _backend.IsChunkPopulated(coord))
                return false;
            if (!_backend.TryRegisterGeneratedWrites(coord, writes, true).IsSuccess) return false;
            _structureGenerationChunks.Add(coord);
            _structureGenerationRegistered++;
            if (StructureGenerationTrace)
                Debug.Log("IXDEZA_STRUCTURE_GENERATION registered site=" + job.Site.Key + " chunk=" + coord);
            return true;
        }

        /// <summary>
        /// Full redraws a structure commit asks for: chunks within StructureRedrawNearActorChunks
        /// of the player are redrawn at once, farther ones wait in the dirty set until a later
        /// commit finds the player near them.
        /// </summary>
        private void NoteStructureRedraw(VoxelChunk chunk)
        {
            if (chunk == null || environment == null) return;
            var coord = new ChunkCoord((int)Math.Floor(chunk.position.x / 16d), (int)Math.Floor(chunk.position.y / 16d), (int)Math.Floor(chunk.position.z / 16d));
            _structureRedrawDirty.Add(coord);
            Vector3 actor = controller != null ? controller.transform.position
                : new Vector3((float)chunk.position.x, (float)chunk.position.y, (float)chunk.position.z);
            int ax = Mathf.FloorToInt(actor.x / 16f), ay = Mathf.FloorToInt(actor.y / 16f), az = Mathf.FloorToInt(actor.z / 16f);
            _structureRedrawReady.Clear();
            foreach (ChunkCoord dirty in _structureRedrawDirty)
            {
                if (Mathf.Abs(dirty.X - ax) <= StructureRedrawNearActorChunks && Mathf.Abs(dirty.Y - ay) <= StructureRedrawNearActorChunks
                    && Mathf.Abs(dirty.Z - az) <= StructureRedrawNearActorChunks)
                    _structureRedrawReady.Add(dirty);
            }
            foreach (ChunkCoord ready in _structureRedrawReady)
            {
                _structureRedrawDirty.Remove(ready);
                VoxelChunk target = chunk;
                if (ready != coord && (!environment.GetChunk(new Vector3d((ready.X + 0.5) * 16d, (ready.Y + 0.5) * 16d, (ready.Z + 0.5) * 16d), out target, false) || target == null))
                    continue;
                environment.ChunkRedraw(target, true, true, true, false);
            }
            _structureRedrawReady.Clear();
        }

        /// <summary>
        /// A finished site sweeps the trees the generator grew round it into its generated chunks
        /// (a round of StructureStrayTreeChunksPerFrame recorded trees); the cells cleared count
        /// toward the generation summary.
        /// </summary>
        private void ClearGrowthRoundSite(StructurePlacementJob job)
        {
            if (_backend == null || _structureGenerationChunks.Count == 0) return;
            int cleared = _backend.SweepStrayTreesInGeneratedChunks(StructureStrayTreeChunksPerFrame);
            _structureGenerationRingCleared += cleared;
            if (cleared > 0 && StructureGenerationTrace)
                Debug.Log("IXDEZA_STRUCTURE_GENERATION swept site=" + job.Site.Key + " cleared=" + cleared);
        }

        /// <summary>The generated-structure counters, for the placement profile line.</summary>
        private string StructureGenerationSummary()
        {
            return " generationRegistered=" + _structureGenerationRegistered
                + " generationRepaired=" + _structureGenerationRepaired
                + " generationLateApplied=" + _structureGenerationLateApplied
                + " generationSweepRedraws=" + _structureGenerationSweepRedraws
                + " generationRingCleared=" + _structureGenerationRingCleared;
        }

        /// <summary>The job's earthworks and generated cut, for the placement profile line.</summary>
        private static string StructureGenerationCutSummary(StructurePlacementJob job)
        {
            return " cut=" + job.CutVolume + " fill=" + job.FillVolume + " earthworks=" + job.EarthworksVolume
                + " generatedCutCleared=" + job.GeneratedCutCleared + " generatedCutColumns=" + job.GeneratedCutColumns;
        }
        #endregion
        #region Stone ring
        /// <summary>
        /// Raises or crumbles one layer of the stone ring, one commit per chunk. A raise fills each
        /// planned cell of the layer that still reads empty and keeps it as standing; a crumble
        /// empties each standing cell of the layer that still holds its stone (a stone the player
        /// took is left alone).
        /// </summary>
        private void WriteStoneLayer(int layer, bool raise)
        {
            List<RaisedStoneCell> source = raise ? _stoneRingPlanned : _stoneRingStanding;
            var byChunk = new Dictionary<ChunkCoord, List<RaisedStoneCell>>();
            foreach (RaisedStoneCell cell in source)
            {
                if (cell.Layer != layer || !VoxelCallers.TryRead(cell.Address, out VoxelValue existing)) continue;
                if (raise ? !existing.IsEmpty : existing != cell.Value) continue;
                if (!byChunk.TryGetValue(cell.Address.Chunk, out List<RaisedStoneCell> cells))
                    byChunk.Add(cell.Address.Chunk, cells = new List<RaisedStoneCell>());
                cells.Add(cell);
            }
            foreach (KeyValuePair<ChunkCoord, List<RaisedStoneCell>> chunk in byChunk)
            {
                _stoneRingWrites.Clear();
                foreach (RaisedStoneCell cell in chunk.Value)
                    _stoneRingWrites.Add(new VoxelWrite(cell.Address, raise ? cell.Value : VoxelValue.Empty));
                // A refused chunk (a ward, a fenced store) only forgoes its own cells.
                if (!VoxelCallers.Commit(chunk.Key, _stoneRingWrites).IsSuccess) continue;
                _chunkRevisions.CommitAccepted(chunk.Key);
                foreach (RaisedStoneCell cell in chunk.Value)
                {
                    if (raise) _stoneRingStanding.Add(cell);
                    else _stoneRingStanding.RemoveAll(standing => standing.Address == cell.Address);
                }
            }
            _stoneRingWrites.Clear();
        }

        /// <summary>
        /// Ends the ring: stones still standing crumble top-down while the ring's dimension is the
        /// live one (another dimension's cells are not written), the lights go dark and the plan is
        /// forgotten, so a new ring can be raised.
        /// </summary>
        private void EndStoneRing()
        {
            if (IsReady && ActiveDimension == _stoneRingDimension)
            {
                for (int layer = _stoneRingTopLayer; layer >= 0 && _stoneRingStanding.Count > 0; layer--)
                    WriteStoneLayer(layer, false);
            }
            _stoneRingStanding.Clear();
            _stoneRingPlanned.Clear();
            _stoneRingTops.Clear();
            _stoneRingStartedAt = -1f;
            _stoneRingLayersRaised = 0;
            _stoneRingLastCrumbled = -1;
            if (_stoneRingGlow != null) _stoneRingGlow.enabled = false;
            for (int i = 0; i < _stoneRuneLights.Length; i++)
                if (_stoneRuneLights[i] != null) _stoneRuneLights[i].enabled = false;
        }
        #endregion
        #region Agent save pose
        public sealed partial class OfflineAgentSession
        {
            /// <summary>
            /// Puts the agent's current pose (the motor's feet raised by the session offset, as a
            /// tick does) into the ability authority before a save captures it, under the root's
            /// pose lease when one is held. False for a disposed or retired session, a pose that is
            /// not finite, or an authority that no longer knows the actor.
            /// </summary>
            internal bool TrySynchronizeSavePose(AbilityAuthority.TemplatePoseLease poseLease)
            {
                RequireAgentOwnerThread();
                if (_disposed || _retired || _motor == null || _authority == null) return false;
                AbilityVector feet = _motor.FootPosition;
                var position = new AbilityVector(feet.X + _offset.X, feet.Y + _offset.Y, feet.Z + _offset.Z);
                if (!position.IsFinite || !_authority.TryGetActor(Actor, out _)) return false;
                return poseLease == null
                    ? _authority.TrySynchronizePosition(Actor, position, out _)
                    : _authority.TrySynchronizePosition(Actor, position, poseLease, out _);
            }
        }
        #endregion
        #region Canonical paint witness
        internal sealed partial class CanonicalPaintWitnessRequest
        {
            /// <summary>
            /// Admits the installed request: the context is current and inside its deadline, the
            /// engine's chunk cache and its row's chunk field are the pinned ones (and, when the
            /// request waits for vegetation, the pending vegetation ring cursors), the coordinate
            /// has no resident chunk, cached row, recorded history or saved baseline, and the
            /// caller's token cancels the request from here on.
            /// </summary>
            internal void Admit()
            {
                RequireCurrent();
                CheckOriginalDeadline();
                if (_backend == null || _content == null || _session == null)
                    throw new NotSupportedException("UnsupportedGenerationAdmission: canonical paint needs the backend, content and session.");
                _cacheField = typeof(VoxelPlayEnvironment).GetField("cachedChunks", BindingFlags.Instance | BindingFlags.NonPublic);
                _chunkField = typeof(CachedChunk).GetField("chunk", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _cache = _cacheField == null || _cacheField.IsStatic ? null : _cacheField.GetValue(_environment) as IDictionary;
                if (_cache == null || _chunkField == null || _chunkField.IsStatic || _chunkField.FieldType != typeof(VoxelChunk))
                    throw new NotSupportedException("UnsupportedGenerationAdmission: pinned native chunk cache changed.");
                if (_waitForVegetation)
                {
                    _vegetationFirst = PendingCursor("vegetationRequestFirst");
                    _vegetationLast = PendingCursor("vegetationRequestLast");
                }
                RequireAbsent();
                if (_root._chunkRevisions.HasRecordedHistory(_coordinate) || _root._identitySession.HasSavedChunkBaseline(_coordinate))
                    throw new InvalidOperationException("SourceHistoryRequiresHydration: canonical paint.");
                Registration = _cancellation.Register(Cancel);
            }

            /// <summary>
            /// Asks the engine to create the requested chunk while the paint scope is installed:
            /// through the pinned single-create entry when one was qualified, otherwise by a forced
            /// chunk fetch at the centre. The scope records whether the paint entry ran.
            /// </summary>
            internal void InvokeNativeCreate()
            {
                RequireCurrent();
                CheckSharedExpiry();
                if (_phase != 0 || !Generating)
                    throw new InvalidOperationException("Canonical native creation is duplicated or outside its generation window.");
                if (_singleCreateMethod != null)
                {
                    try
                    {
                        _singleCreateMethod.Invoke(_environment, new object[]
                            { Hash, _coordinate.X, _coordinate.Y, _coordinate.Z, false, false, false });
                    }
                    catch (TargetInvocationException invocation) when (invocation.InnerException != null)
                    {
                        throw invocation.InnerException;
                    }
                }
                else
                {
                    _environment.GetChunk(Center, true);
                }
            }

        }
        #endregion

        #region Bounded empty creation
        private sealed partial class BoundedEmptyAttempt
        {
            /// <summary>
            /// Creates the prepared candidate through the pinned seven-argument entry while the
            /// generator's all-air paint scope is borrowed, then verifies the outcome: the very
            /// candidate came back, it sits in the coordinate's row, every cell is empty and the
            /// ore, vegetation and tree toggles did not move.
            /// </summary>
            internal void Execute()
            {
                RequirePreentry();
                Need(_scope != null && _create != null && _candidate != null && _receipt != null, "execution borrow");
                _entered = true;
                _createdBefore = _environment.chunksCreated;
                _flagsBefore = MutableFlags();
                object created;
                try
                {
                    created = _create.Invoke(_environment, new object[]
                        { _hash, _coordinate.X, _coordinate.Y, _coordinate.Z, false, false, false });
                }
                catch (TargetInvocationException invocation) when (invocation.InnerException != null)
                {
                    throw invocation.InnerException;
                }
                VoxelChunk chunk = created as VoxelChunk;
                Need(ReferenceEquals(chunk, _candidate) && _environment.chunksCreated >= _createdBefore, "created candidate");
                Need(MutableFlags() == _flagsBefore, "environment toggles");
                Need(_cache.TryGetValue(_hash, out CachedChunk row) && ReferenceEquals(row.chunk, chunk), "created coordinate row");
                Voxel[] voxels = chunk.voxels;
                Need(voxels != null, "created voxels");
                for (int i = 0; i < voxels.Length; i++)
                    Need(!voxels[i].hasContent, "all-air paint");
                _verified = true;
            }
        }
        #endregion
        #region Known-empty completion
        private sealed partial class KnownEmptyCompletion
        {
            /// <summary>
            /// Completes the installed candidate as its coordinate's known-empty chunk, once: every
            /// cell cleared to air (keeping its light), the chunk populated and held by the
            /// coordinate's cache row, linked both ways to the resident neighbours Capture saw, and
            /// handed to the engine to redraw (an empty mesh).
            /// </summary>
            internal void Execute()
            {
                Need(_thread == Thread.CurrentThread.ManagedThreadId && !_joined && _storage != null
                    && _candidate != null && _neighbors != null && _cache != null, "execution owner");
                Need(ReferenceEquals(_environment.world, _world) && ReferenceEquals(_candidate.voxels, _voxels)
                    && !_candidate.isPopulated && !_candidate.modified && !_candidate.isCloud, "execution candidate");
                _cache.TryGetValue(_hash, out CachedChunk row);
                Need(row == null ? _row == null : ReferenceEquals(row, _row) && (row.chunk == null || ReferenceEquals(row.chunk, _candidate)),
                    "execution coordinate row");
                for (int i = 0; i < _voxels.Length; i++)
                    if (_voxels[i].hasContent) _voxels[i].Clear(_voxels[i].light);
                if (row == null)
                {
                    row = new CachedChunk();
                    _cache[_hash] = row;
                    _row = row;
                }
                row.chunk = _candidate;
                _candidate.isPopulated = true;
                for (int face = 0; face < _neighbors.Length; face++)
                {
                    VoxelChunk neighbour = _neighbors[face].Chunk;
                    if (neighbour == null) continue;
                    switch (face)
                    {
                        case 0: _candidate.top = neighbour; neighbour.bottom = _candidate; break;
                        case 1: _candidate.bottom = neighbour; neighbour.top = _candidate; break;
                        case 2: _candidate.left = neighbour; neighbour.right = _candidate; break;
                        case 3: _candidate.right = neighbour; neighbour.left = _candidate; break;
                        case 4: _candidate.forward = neighbour; neighbour.back = _candidate; break;
                        default: _candidate.back = neighbour; neighbour.forward = _candidate; break;
                    }
                    _neighbors[face].Reciprocal = _candidate;
                }
                _environment.ChunkRedraw(_candidate, true, true, true, false);
            }
        }
        #endregion
    }
}
