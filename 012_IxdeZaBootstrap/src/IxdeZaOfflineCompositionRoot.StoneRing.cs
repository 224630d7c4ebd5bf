/*
 * Plans road earthworks, keeps roads away from floating-island structures, completes known-empty
 * chunk captures, picks music cues, links native player health to the ability authority, and
 * raises a timed ring of stone columns. Road planning builds a three-wide strip of cells, samples
 * the ground around it and files the planner's runs under the road's stretches. The known-empty
 * completions validate, prepare and install a candidate under scene and chunk mutation guards, and
 * roll back if they fail before the candidate becomes visible. RaiseStoneRing fills the stone-ring
 * fields that repeated ServiceStoneRing calls then use to raise, light, hold and crumble the
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IxdeZa.Core.Presentation.IHotbarView
    {
        /// <summary>
        /// Returns the number of earthwork runs and reports their cut and fill volumes. Each run is
        /// added to the stretch of the earliest path cell whose strip or fan covers the run's
        /// column.
        /// </summary>
        private long PlanKingdomRoadEarthworks(KingdomRoad road, KingdomRoadPlanning planning, out long cut, out long fill)
        {
            var water = planning.Water;
            var roadColumns = planning.RoadColumns;
            var path = road.Path.Count;
            // Each path cell gives three columns (offsets -1, 0 and 1 across the road), hence the
            // capacity of path * 3.
            var cells = new List<IxdeZa.Core.World.EarthworksRoadCell>(path * 3);
            // Maps a column to a stretch index. The first path cell to reach a column keeps it, so
            // overlapping corners stay with the earlier stretch.
            var originHomestead = new Dictionary<Vector2Int, int>();
            for (var i = 0; i < path; i++)
            {
                var cell = road.Path[i];
                var across = road.Across[i];
                for (var offset = -1; offset <= 1; offset++)
                {
                    // Offsets run along the Across vector. For example, cell (10, y, 20) with
                    // across (0, 1) gives columns (10,19), (10,20) and (10,21).
                    var column = new Vector2Int(
                        cell.x + across.x * offset,
                        cell.z + across.y * offset);
                    // The target level is one below the path cell's y. The bridge flag is taken
                    // from the path index, so all three columns of a step share it.
                    cells.Add(new IxdeZa.Core.World.EarthworksRoadCell(column.x, column.y, cell.y - 1, road.Bridge[i]));
                    roadColumns.Add(column);
                    if (!originHomestead.ContainsKey(column))
                    {
                        // Stretch index is the path index divided by 24: indices 0 to 23 give
                        // stretch 0 and 24 to 47 give stretch 1.
                        originHomestead.Add(column, i / 24);
                    }
                }
            }
            // Time spent building the sample set and sampling it is added to the planning's
            // PrefetchMs.
            var sampling = Stopwatch.StartNew();
            var margin = KingdomRoadEarthworksSettings.Margin;
            // The key set lets each column enter needsX and needsZ only once, even though every
            // road cell adds a (2·margin+1)² square and neighbouring squares overlap. The two
            // lists stay parallel and in insertion order.
            var needs = new HashSet<long>();
            var needsX = new List<int>();
            var needsZ = new List<int>();
            foreach (var cell in cells)
            {
                for (var dz = -margin; dz <= margin; dz++)
                {
                    for (var dx = -margin; dx <= margin; dx++)
                    {
                        var nx = cell.X + dx;
                        var nz = cell.Z + dz;
                        if (needs.Add(KingdomRoadColumnKey(nx, nz)))
                        {
                            needsX.Add(nx);
                            needsZ.Add(nz);
                        }
                    }
                }
            }
            // All needed columns are sampled in one call before the planner runs, so GroundAt can
            // answer for every column it queries.
            planning.Sample(needsX.ToArray(), needsZ.ToArray(), new float[needsX.Count]);
            planning.PrefetchMs += sampling.Elapsed.TotalMilliseconds;
            var sites = planning.Sites;
            // The planner gets the three-wide cells, a ground callback and a keep-out test that
            // rejects columns inside any site footprint.
            var plan = IxdeZa.Core.World.EarthworksPlanner.PlanRoad(cells, new IxdeZa.Core.World.EarthworksGround((int gx, int gz, out int groundY) =>
            {
                // The top solid block sits one below the surface rounded up, as the road levels do.
                float surface = planning.GroundAt(gx, gz);
                // A NaN surface reports no ground, with groundY set to 0. Surface 12.3 gives ceil
                // 13 and groundY 12, while surface 12.0 gives groundY 11.
                groundY = float.IsNaN(surface) ? 0 : Mathf.CeilToInt(surface) - 1;
                return !float.IsNaN(surface);
            }), KingdomRoadEarthworksSettings, (x, z) =>
            {
                // Linear scan over the sites. Each footprint is half-open, so x runs from OriginX
                // up to but not including OriginX + SizeX.
                for (var s = 0; s < sites.Count; s++)
                {
                    var site = sites[s];
                    if (x >= site.OriginX && x < site.OriginX + site.Blueprint.SizeX && z >= site.OriginZ && z < site.OriginZ + site.Blueprint.SizeZ)
                    {
                        return true;
                    }
                }
                return false;
            });
            // Second pass, one column wider than the margin, so runs in margin columns outside the
            // three-wide strip still find a stretch. Entries from the first pass are never
            // overwritten.
            var fanRadius = KingdomRoadEarthworksSettings.Margin + 1;
            for (var i = 0; i < path; i++)
            {
                var cell = road.Path[i];
                for (var dz = -fanRadius; dz <= fanRadius; dz++)
                {
                    for (var dx = -fanRadius; dx <= fanRadius; dx++)
                    {
                        var column = new Vector2Int(cell.x + dx, cell.z + dz);
                        if (!originHomestead.ContainsKey(column))
                        {
                            originHomestead.Add(column, i / 24);
                        }
                    }
                }
            }
            foreach (var run in plan.Runs)
            {
                // A run whose column is unmapped goes to stretch 0. Mathf.Min sends indices past
                // the end to the last stretch: path index 99 gives 4, which becomes 3 when there
                // are four stretches.
                var stretch = originHomestead.TryGetValue(new Vector2Int(run.X, run.Z), out var home) ? home : 0;
                road.Stretches[Mathf.Min(stretch, road.Stretches.Count - 1)].Earthworks.Add(run);
            }
            cut = plan.CutVolume;
            fill = plan.FillVolume;
            return plan.Runs.Count;
        }

        /// <summary>True when the column lies within the margin around a settled or sited structure in the floating islands, from just below its foundations upward, so the road is never set down under a raised structure or its foundations.</summary>
        private bool IsKingdomRoadKeptOut(int x, int y, int z, int margin)
        {
            for (var j = 0; j < _structurePlacementJobs.Count; j++)
            {
                var job = _structurePlacementJobs[j];
                // Skips spread jobs, jobs that are neither settled nor sited, and jobs whose
                // nominal site is not in the floating-islands dimension.
                if (job.Spread || !(job.Settled || job.Sited) || StructureSiteDimension(job.Nominal) != BuiltInWorldPackIds.FloatingIslandsDimension)
                {
                    continue;
                }
                var site = job.Site;
                // Only a lower bound applies on y (OriginY - 8), so everything above it is kept
                // out. The horizontal box grows by margin on each side: origin 100, size 10 and
                // margin 2 cover x from 98 up to 112.
                if (site != null && y >= site.OriginY - 8 && x >= site.OriginX - margin && x < site.OriginX + site.Blueprint.SizeX + margin && z >= site.OriginZ - margin && z < site.OriginZ + site.Blueprint.SizeZ + margin)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Must run on the template-source thread. The argument, deadline and cancellation checks
        /// come before admission, so failing them needs no exit. Once the candidate is installed,
        /// no rollback runs.
        /// </summary>
        internal void CompleteCanonicalSuccessfulEmpty(CanonicalChunkPaintWitness witness, NativeStorageBudget budget, NativeDeadline deadline, CancellationToken cancellation)
        {
            RequireTemplateSourceThread();
            if (witness == null || budget == null || deadline == null)
                throw new ArgumentNullException();
            if (deadline.IsExpired)
                throw new System.TimeoutException("Original known-empty completion deadline expired.");
            cancellation.ThrowIfCancellationRequested();
            // Admission is taken outside the try, so a refused entry never calls
            // ExitTemplateRootSceneMutation.
            if (!TryEnterTemplateRootSceneMutation())
                throw new InvalidOperationException("Known-empty scene admission unavailable.");
            KnownEmptyCompletion completion = null;
            NativeRootPoolPreload preload = null;
            var candidateReachedVisibility = false;
            try
            {
                using (var mutation = _chunkRevisions.EnterMutation())
                {
                    if (!mutation.IsEntered)
                        throw new InvalidOperationException("Chunk mutations are reserved.");
                    var coordinate = witness.Coordinate;
                    // The first validation, made before preparation touches anything.
                    witness.ValidateSuccessfulEmpty(this, environment, environment.world, coordinate, budget);
                    RequireKnownEmptyHistoryAbsent(coordinate);
                    completion = KnownEmptyCompletion.Prepare(environment, coordinate, budget);
                    preload = NativeRootPoolPreload.PrepareExistingCandidate(environment, budget, coordinate, completion);
                    NativeRootReadyHeightCacheHit.TouchReadyColumnAfterClockAdmission(environment, coordinate, budget);
                    // Validation and the history check repeat after preparation and the column
                    // touch, so a change made during those steps is caught before anything becomes
                    // visible.
                    witness.ValidateSuccessfulEmpty(this, environment, environment.world, coordinate, budget);
                    RequireKnownEmptyHistoryAbsent(coordinate);
                    cancellation.ThrowIfCancellationRequested();
                    completion.RequirePreentry();
                    preload.InstallExistingCandidate();
                    // Set right after install. If the claim or Execute throws after this point,
                    // the finally block no longer drops the installed candidate.
                    candidateReachedVisibility = true;
                    witness.ClaimSuccessfulEmpty(this, environment, environment.world, coordinate, budget);
                    completion.Execute();
                }
            }
            finally
            {
                // The nested finally exits the scene mutation even if a drop throws.
                try
                {
                    if (!candidateReachedVisibility)
                    {
                        preload?.DropUninstalledCandidate();
                        completion?.DropUninstalled();
                    }
                }
                finally
                {
                    ExitTemplateRootSceneMutation();
                }
            }
        }

        private void RequireKnownEmptyHistoryAbsent(ChunkCoord coordinate)
        {
            // Drains the background save first, so a save still in flight shows up in the baseline
            // check.
            DrainBackgroundSave();
            if (_chunkRevisions.HasRecordedHistory(coordinate) || _identitySession.HasSavedChunkBaseline(coordinate))
                throw new InvalidOperationException("SourceHistoryRequiresHydration: known-empty completion.");
        }

        /// <summary>
        /// A variant that runs inside an admission its caller already holds, at depth exactly 1. It
        /// never enters or exits admission. It attaches the completion to the parent preload
        /// instead of installing its own candidate.
        /// </summary>
        private void CompleteBoundedSuccessfulEmptyWithinCurrentAdmission(
            TemplateSourceCaptureRequest request,
            ChunkCoord coordinate,
            NativeStorageBudget budget,
            NativeRootPoolPreload parent,
            BoundedEmptyAttempt attempt)
        {
            RequireTemplateSourceThread();
            // The attempt must have a successful empty outcome for this coordinate, and the
            // request must carry this exact budget object (compared by reference).
            if (_templateRootSceneMutationDepth != 1 || request == null || attempt == null || !attempt.HasSuccessfulEmptyOutcome || attempt.Coordinate != coordinate || !ReferenceEquals(request.Budget, budget))
                throw new InvalidOperationException("Same-parent completion requires its existing admitted attempt.");
            RequireBoundedEmptyRequestCurrentForSeal(request);
            RequireKnownEmptyHistoryAbsent(coordinate);
            KnownEmptyCompletion completion = null;
            var candidateReachedVisibility = false;
            try
            {
                completion = KnownEmptyCompletion.Prepare(environment, coordinate, budget);
                NativeRootReadyHeightCacheHit.TouchReadyColumnAfterClockAdmission(environment, coordinate, budget);
                // The request and history checks run again after preparation and the touch, before
                // the parent candidate is looked up.
                RequireBoundedEmptyRequestCurrentForSeal(request);
                RequireKnownEmptyHistoryAbsent(coordinate);
                completion.RequirePreentry();
                var candidate = parent.RequireExistingAttemptCandidate(environment, budget, coordinate, attempt);
                // The completion must refer to the same candidate the parent holds for this
                // attempt before it is attached.
                completion.RequireSameCandidate(candidate);
                candidate = null;
                parent.AttachKnownEmptyCompletion(environment, budget, coordinate, attempt, completion);
                candidateReachedVisibility = true;
                attempt.ClaimSuccessfulEmptyWithinCurrentAdmission(this, request, budget);
                completion.Execute();
            }
            finally
            {
                // Only the completion is dropped on failure. The parent preload and the attempt
                // are left to the caller.
                if (!candidateReachedVisibility)
                    completion?.DropUninstalled();
            }
        }

        #region Music

        /// <summary>
        /// Lifts the combat cue for a few seconds. It rises with trouble and falls back when there is none.
        /// </summary>
        private void NoteMusicCombat()
        {
            if (_wildlifeIsKingdom)
            {
                // The window runs 12 s of unscaled time from the latest call and never stacks:
                // calls at 100 s and 105 s give 117 s.
                _musicCombatUntil = Time.unscaledTime + 12f;
            }
        }

        /// <summary>
        /// Tells the music director what the clock can honestly tell apart — the dimension, whether combat has been seen recently, and whether the player is standing in the abyss — with a little hysteresis so standing at its edge does not flip the theme.
        /// Before the world is ready it asks for the title cue unless the launch shell is starting, and it asks for nothing while a travel veil or arrival hold is up.
        /// </summary>
        private void ServiceMusic()
        {
            if (Application.isBatchMode)
            {
                return;
            }
            if (!IsReady)
            {
                // While not ready, the title cue is requested unless the launch shell is active
                // and in its Starting state.
                if (!(_launchShell != null && _launchShell.isActiveAndEnabled && _launchShell.State == IxdeZaLaunchShellState.Starting))
                    IxdeZaMusic.Request(IxdeZaMusicCue.Title);
                return;
            }
            if (_travelVeilActive || _travelArrivalHoldActive)
            {
                // No cue is requested while a travel veil or arrival hold is up.
                return;
            }
            var dimension = ActiveDimension;
            IxdeZaMusicCue cue;
            // Summoning outranks every dimension cue.
            if (_summoningCircle.IsValid || IsSummoningDialogOpen || IsSummoningOfferPending)
            {
                cue = IxdeZaMusicCue.Summoning;
            }
            else if (dimension == BuiltInWorldPackIds.FloatingIslandsDimension)
            {
                // Hysteresis: the flag turns on at weight 0.35 and stays on down to 0.2. At weight
                // 0.3 it keeps whatever it held. It is updated only in this dimension, so
                // elsewhere it keeps its last value.
                _musicInAbyss = AbyssWeight >= (_musicInAbyss ? 0.2f : 0.35f);
                if (IsAbyssVisionActive)
                {
                    cue = IxdeZaMusicCue.Abyss;
                }
                else if (Time.unscaledTime < _musicCombatUntil)
                {
                    // The combat window set by NoteMusicCombat matters only in the
                    // floating-islands dimension, and only when abyss vision is off.
                    cue = IxdeZaMusicCue.Combat;
                }
                else
                {
                    cue = _musicInAbyss ? IxdeZaMusicCue.Island : IxdeZaMusicCue.Sky;
                }
            }
            else if (dimension == BuiltInWorldPackIds.GroundDimension)
            {
                cue = IxdeZaMusicCue.Ground;
            }
            else
            {
                // Any dimension other than the two known ones gets Silence.
                cue = IxdeZaMusicCue.Silence;
            }
            IxdeZaMusic.Request(cue);
        }

        #endregion

        private void ConfigureNativeHealthBridge()
        {
            // Any earlier bridge is released first, so reconfiguring never leaves two in place.
            // When the method returns early, no bridge remains.
            ReleaseNativeHealthBridge();
            if (_identityLaunchKind == null || _activePack == null || _activePack.CombatProfile == null)
                return;
            VoxelPlay.VoxelPlayPlayer player = controller.player as VoxelPlay.VoxelPlayPlayer;
            if (player == null)
                throw new NotSupportedException("Native health bridge requires a VP4 player projection.");
            // The bridge gets the two methods below as callbacks, to read health and to apply
            // damage.
            _nativeHealthBridge = new VoxelPlay4PlayerHealthBridge(
                player,
                TryApplyNativeDamage,
                CaptureNativeHealth);
        }

        private void ReleaseNativeHealthBridge()
        {
            _nativeHealthBridge?.Dispose();
            _nativeHealthBridge = null;
        }

        /// <summary>
        /// Returns null whenever health cannot be read: not ready, no valid actor, no combat
        /// profile or authority, or an identity launch whose session is missing or not admitted.
        /// </summary>
        private VoxelPlay4HealthView? CaptureNativeHealth()
        {
            var pack = _activePack;
            if (!isActiveAndEnabled || !IsReady || !_actor.IsValid || pack == null || pack.CombatProfile == null || _abilityAuthority == null || (_identityLaunchKind != null && (_identitySession == null || !_identitySession.IsAdmitted)))
                return null;
            var health = pack.CombatProfile.Health;
            if (!_abilityAuthority.TryGetActor(_actor, out var snapshot) || !snapshot.TryGetResource(health, out var value))
                return null;
            var resource = pack.GetStat(_content.GetDeclaration(health).Key);
            // The range is computed in long so that max minus min cannot overflow. A range of zero
            // or less, or one beyond int, throws.
            var range = (long)resource.Maximum - resource.Minimum;
            if (range <= 0 || range > int.MaxValue)
                throw new NotSupportedException("Health range cannot be projected to native life.");
            // The value is shifted so the minimum maps to 0. With min -50 and max 50, a value of 0
            // gives (50, 100). The checked subtraction throws on int overflow.
            return new VoxelPlay4HealthView(checked(value - resource.Minimum), (int)range);
        }

        private bool TryApplyNativeDamage(int magnitude)
        {
            var pack = _activePack;
            // Rejects non-positive damage, unreadable health, and any pending creative publication
            // before damage is applied.
            if (magnitude <= 0 || CaptureNativeHealth() == null || HasPendingCreativePublication || !_abilityAuthority.TryGetActor(_actor, out var actor))
                return false;
            // Damage is applied against the actor's current ability revision. A failed application
            // returns false.
            if (!_abilityAuthority.TryApplyDirectDamage(
                    _actor,
                    actor.AbilityState.Revision,
                    pack.CombatProfile.Health,
                    magnitude,
                    out _,
                    out var applied))
                return false;
            // Applied damage of 10 or more also tries to stun the player. The method returns true
            // even when 0 was applied.
            if (applied > 0)
                _statusMessage = "Nhận " + applied + " sát thương từ môi trường.";
            if (applied >= 10)
                TryAfflictPlayer(IsekaiAfflictions.Stun, StockCameraRise);
            return true;
        }

        #region Stonework

        /// <summary>
        /// Raises a ring of stone columns around the player's feet, each capped with spirit stone when that voxel resolves. Columns are never planned into occupied or warded cells. Does nothing while a ring is already standing.
        /// </summary>
        private void RaiseStoneRing()
        {
            if (Application.isBatchMode || !IsReady || _content == null || controller == null)
            {
                return;
            }
            // A non-negative start time marks a ring in progress.
            if (_stoneRingStartedAt >= 0f)
            {
                return;
            }
            var stone = default(ContentHandle);
            if (!_content.TryResolve(BuiltInWorldPackIds.ShrineStoneVoxel, ref stone))
            {
                return;
            }
            _stoneRingValue = new VoxelValue(stone);
            var spiritStone = default(ContentHandle);
            // The cap falls back to the shrine stone when the spirit-stone voxel does not resolve.
            _stoneRingCap = _content.TryResolve(BuiltInWorldPackIds.SpiritStoneVoxel, ref spiritStone) ? new VoxelValue(spiritStone) : _stoneRingValue;
            var feet = _avatar != null ? _avatar.Feet() : controller.transform.position;
            _stoneRingCentre = feet;
            _stoneRingPlanned.Clear();
            _stoneRingTops.Clear();
            _stoneRingSkipped = 0;
            // Ground is searched from scanTop + 5 down to scanTop - 8 in TryFindStoneGround.
            var scanTop = Mathf.FloorToInt(feet.y - KingdomTownPrepareFrameSeconds);
            _stoneRingTopLayer = 0;
            var seen = new HashSet<long>();
            var noGround = 0;
            var blocked = 0;
            var plant = 0;
            var warded = 0;
            // Ten columns at angles 36° apart. Each tries the StoneRingTurns offsets, then the
            // StoneRingRadii, and the first ready, unwarded cell wins.
            for (var ring = 0; ring < 10; ring++)
            {
                var angle = ring * Mathf.PI * 2f / 10f;
                var cellX = 0;
                var cellZ = 0;
                var ground = 0;
                var found = false;
                foreach (var turn in StoneRingTurns)
                {
                    foreach (var reach in StoneRingRadii)
                    {
                        cellX = Mathf.FloorToInt(feet.x + Mathf.Cos(angle + turn) * reach);
                        cellZ = Mathf.FloorToInt(feet.z + Mathf.Sin(angle + turn) * reach);
                        // Packs x into the high 32 bits and z as unsigned into the low bits, so a
                        // cell already tried by any column is not tried again. Example: x=1, z=-1
                        // gives 0x1FFFFFFFF.
                        if (!seen.Add((((long)cellX) << 32) ^ (uint)cellZ))
                        {
                            continue;
                        }
                        var column = TryFindStoneGround(cellX, scanTop, cellZ, out ground);
                        // A ready cell is checked for a ward one above ground. A warded cell
                        // counts but is not taken, and the search goes on.
                        if (column == StoneColumn.Ready && IsStructureWarded(StructureWorldAddress(cellX, ground + 1, cellZ)))
                        {
                            warded++;
                        }
                        else if (column == StoneColumn.Ready)
                        {
                            found = true;
                            break;
                        }
                        else if (column == StoneColumn.NoGround)
                        {
                            noGround++;
                        }
                        else if (column == StoneColumn.Plant)
                        {
                            plant++;
                        }
                        else
                        {
                            blocked++;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
                // A column with no usable cell at any turn or radius is counted as skipped.
                if (!found)
                {
                    _stoneRingSkipped++;
                    continue;
                }
                // Rings 0, 3, 6 and 9 plan 4 cells. Rings 1, 5 and 7 plan 3. Rings 2, 4 and 8 plan
                // 2.
                var height = 2 + ((ring % 3 == 0) ? 2 : (ring % 2));
                var placed = 0;
                for (var level = 0; level < height; level++)
                {
                    var y = ground + 1 + level;
                    EnsureStoneRingChunk(cellX, y, cellZ);
                    var address = StructureWorldAddress(cellX, y, cellZ);
                    // The column stops at the first cell that cannot be read, is not empty, or is
                    // warded above the base. The base ward was already tested.
                    if (!VoxelCallers.TryRead(address, out var existing) || !existing.IsEmpty || (level > 0 && IsStructureWarded(address)))
                    {
                        break;
                    }
                    _stoneRingPlanned.Add(new RaisedStoneCell { Address = address, Layer = level, Value = _stoneRingValue });
                    placed++;
                    if (level > _stoneRingTopLayer)
                    {
                        _stoneRingTopLayer = level;
                    }
                }
                // A column of fewer than two cells keeps its one planned cell but gets no cap and
                // no top marker.
                if (placed < 2)
                {
                    continue;
                }
                // The last planned entry is this column's top. It is a value copy, so it is
                // written back after the cap is set.
                var lastPlanned = _stoneRingPlanned[_stoneRingPlanned.Count - 1];
                lastPlanned.Value = _stoneRingCap;
                _stoneRingPlanned[_stoneRingPlanned.Count - 1] = lastPlanned;
                // The top marker sits 0.9 above the top cell and is pushed 0.9 horizontally toward
                // the player's feet.
                var inward = new Vector3(feet.x - (cellX + 0.5f), 0f, feet.z - (cellZ + 0.5f)).normalized;
                _stoneRingTops.Add(new Vector3(cellX + 0.5f, ground + placed + 0.9f, cellZ + 0.5f) + inward * 0.9f);
            }
            Debug.Log("IXDEZA_NIGHT_ARTS stone_ring feet=" + feet.x.ToString("0.0") + "," + feet.y.ToString("0.0") + "," + feet.z.ToString("0.0") + " cells=" + _stoneRingPlanned.Count + " skipped_columns=" + _stoneRingSkipped + " tried_no_ground=" + noGround + " tried_blocked=" + blocked + " tried_plant=" + plant + " tried_warded=" + warded);
            if (_stoneRingPlanned.Count == 0)
            {
                // With nothing planned, no ring starts. The second argument is true only when
                // wards turned cells away.
                AnnounceSystem(warded > 0 ? "Thạch trận: kết giới của thành giữ đất đá nơi đây. Hãy ra ngoài tường thành để dựng trận." : "Thạch trận: không còn chỗ dựng cột quanh đây.", warded > 0);
                return;
            }
            if (warded > 0 && _stoneRingSkipped > 0)
            {
                AnnounceSystem("Thạch trận: kết giới của thành chặn " + _stoneRingSkipped + " cột.", false);
            }
            // Ring state is set only once cells exist. The start time is what ServiceStoneRing
            // keys on.
            _stoneRingStanding.Clear();
            _stoneRingDimension = ActiveDimension;
            _stoneRingStartedAt = Time.time;
            _stoneRingLayersRaised = 0;
            PlaySpellAudio(IxdeZaSpellSound.Element.Stone, IxdeZaSpellSound.Phase.Impact, feet);
            if (VfxSystem.Enabled && VfxPresets.TryGet(VfxPresets.SigilFor("Stone"), out var stoneVfx))
            {
                VfxSystem.Shared.Play(stoneVfx, feet, Quaternion.identity);
            }
            EnsureStoneRingGlow(feet);
        }

        private StoneColumn TryFindStoneGround(int x, int fromY, int z, out int ground)
        {
            ground = 0;
            var world = environment;
            if (world == null)
            {
                return StoneColumn.NoGround;
            }
            var sawCell = false;
            // Scans fourteen cells downward. Ground is the first opaque cell whose cell just above
            // was empty, vegetation or unloaded.
            for (var y = fromY + 5; y >= fromY - 8; y--)
            {
                if (!world.GetVoxelIndex(new VoxelPlay.Vector3d(x + 0.5, y + 0.5, z + 0.5), out var chunk, out var voxelIndex, false) || chunk == null || chunk.voxels == null)
                {
                    sawCell = true;
                    continue;
                }
                var cell = chunk.voxels[voxelIndex];
                var definition = cell.hasContent && cell.typeIndex < world.voxelDefinitions.Length ? world.voxelDefinitions[cell.typeIndex] : null;
                if (!cell.hasContent || definition == null || definition.isVegetation)
                {
                    sawCell = true;
                    continue;
                }
                var kind = definition.renderType;
                var standable = kind == VoxelPlay.RenderType.Opaque || kind == VoxelPlay.RenderType.Opaque6tex || kind == VoxelPlay.RenderType.OpaqueAnimated || kind == VoxelPlay.RenderType.OpaqueNoAO;
                if (!standable)
                {
                    // A non-opaque solid cell resets the flag, so an opaque cell directly below it
                    // is not taken as ground.
                    sawCell = false;
                    continue;
                }
                // An opaque cell with no open cell above it in the scan (such as the first cell
                // scanned) is passed over.
                if (!sawCell)
                {
                    continue;
                }
                // The method returns at the first ground found and does not look further down.
                ground = y;
                EnsureStoneRingChunk(x, y + 1, z);
                var cellAbove = StructureWorldAddress(x, y + 1, z);
                if (VoxelCallers.TryRead(cellAbove, out var aboveCell) && aboveCell.IsEmpty)
                {
                    return StoneColumn.Ready;
                }
                // A cell above that does not read as empty may be a plant; say plant only when the terrain itself answers that way, else blocked.
                return world.IsVegetationAtPosition(new VoxelPlay.Vector3d(x + 0.5, y + 1.5, z + 0.5)) ? StoneColumn.Plant : StoneColumn.Blocked;
            }
            return StoneColumn.NoGround;
        }

        /// <summary>Ensures a cell's chunk is populated through the scene world, so planning and simulation can tell a native rock from open air.</summary>
        private void EnsureStoneRingChunk(int x, int y, int z)
        {
            var world = environment;
            if (world == null)
            {
                return;
            }
            var position = new VoxelPlay.Vector3d(x + 0.5, y + 0.5, z + 0.5);
            var chunk = world.GetChunk(position, true);
            if (chunk != null && !chunk.isPopulated)
            {
                // Only an unpopulated chunk triggers the area check.
                world.ChunkCheckArea(position, Vector3.zero, false);
            }
        }

        private void EnsureStoneRingGlow(Vector3 at)
        {
            // The glow light is made once, parented to this object, and reused by later rings.
            if (_stoneRingGlow == null)
            {
                var spellGlowObject = new GameObject("IxdeZa Stone Ring Glow");
                spellGlowObject.transform.SetParent(transform, false);
                _stoneRingGlow = spellGlowObject.AddComponent<Light>();
                _stoneRingGlow.type = LightType.Point;
                _stoneRingGlow.shadows = LightShadows.None;
                _stoneRingGlow.renderMode = LightRenderMode.ForcePixel;
                AttachVoxelLight(spellGlowObject, 1.4933333f);
            }
            _stoneRingGlow.transform.position = at + Vector3.up * 2.2f;
            _stoneRingGlow.color = new Color(1f, VillageEdgeWear, 0.28f);
            _stoneRingGlow.range = 13.44f;
            // It starts dark; ServiceStoneRing drives its intensity.
            _stoneRingGlow.intensity = 0f;
            _stoneRingGlow.enabled = true;
            for (var i = 0; i < 5; i++)
            {
                // A ring of fewer cells than the lantern budget still sets lanterns only where it has stones.
                var cell = i * 2;
                // Up to five lanterns, using tops 0, 2, 4, 6 and 8, with a fallback to top i. With
                // six tops, lanterns 3 and 4 fall back to tops 3 and 4. With two tops, lanterns 2
                // to 4 stay off.
                if (cell >= _stoneRingTops.Count)
                {
                    cell = i;
                }
                if (cell >= _stoneRingTops.Count)
                {
                    // Lanterns left from a larger earlier ring are switched off.
                    if (_stoneRuneLights[i] != null)
                    {
                        _stoneRuneLights[i].enabled = false;
                    }
                    continue;
                }
                if (_stoneRuneLights[i] == null)
                {
                    var runeObject = new GameObject("IxdeZa Stone Rune Light " + i);
                    runeObject.transform.SetParent(transform, false);
                    var spellRune = runeObject.AddComponent<Light>();
                    spellRune.type = LightType.Point;
                    spellRune.shadows = LightShadows.None;
                    spellRune.color = new Color(0.2f, CrouchEyeShare, 1f);
                    spellRune.range = BenchLeash;
                    AttachVoxelLight(runeObject, 1f);
                    _stoneRuneLights[i] = spellRune;
                }
                _stoneRuneLights[i].transform.position = _stoneRingTops[cell];
                _stoneRuneLights[i].intensity = 0f;
                _stoneRuneLights[i].enabled = true;
            }
        }

        private void ServiceStoneRing()
        {
            if (_stoneRingStartedAt < 0f)
            {
                return;
            }
            // The ring ends if the dimension changes or the world stops being ready.
            if (ActiveDimension != _stoneRingDimension || !IsReady)
            {
                EndStoneRing();
                return;
            }
            var elapsed = Time.time - _stoneRingStartedAt;
            // One layer is raised at once and another each StoneLayerSeconds, capped at top layer
            // + 1. The loop catches up when a frame spans several intervals, calling
            // WriteStoneLayer with true.
            var raised = Mathf.Min(_stoneRingTopLayer + 1, Mathf.FloorToInt(elapsed / StoneLayerSeconds) + 1);
            while (_stoneRingLayersRaised < raised)
            {
                WriteStoneLayer(_stoneRingLayersRaised, true);
                _stoneRingLayersRaised++;
            }
            var riseDone = (_stoneRingTopLayer + 1) * StoneLayerSeconds;
            // The ring stands for 14 s after the last layer rises.
            var standTime = riseDone + 14f;
            if (_stoneRingGlow != null)
            {
                // The glow ramps up during the rise, holds at full, then falls to 0 over
                // OpeningWalkSeconds, reaching 0 at 0.6 s past standTime.
                var fade = elapsed < riseDone ? (elapsed / riseDone) : Mathf.Clamp01((standTime + 0.6f - elapsed) / OpeningWalkSeconds);
                _stoneRingGlow.intensity = 4f * fade * (CrouchEyeShare + BenchItemScale * Mathf.Sin(elapsed * 3.1f));
                // Rune lanterns stay dark until the rise is complete.
                var runeFade = elapsed < riseDone ? 0f : fade;
                for (var i = 0; i < 5; i++)
                {
                    if (_stoneRuneLights[i] != null && _stoneRuneLights[i].enabled)
                    {
                        _stoneRuneLights[i].intensity = 3.2f * runeFade * (StockCameraRise + 0.2f * Mathf.Sin(elapsed * BowViewGrow + i * 1.7f));
                    }
                }
            }
            if (elapsed < standTime)
            {
                return;
            }
            // One layer crumbles every 0.12 s from the top down. With top layer 3, layers 3 to 0
            // go at 0, 0.12, 0.24 and 0.36 s. Step 4 gives -1, which writes nothing, and step 5 at
            // 0.60 s ends the ring.
            var crumbleStep = Mathf.FloorToInt((elapsed - standTime) / 0.12f);
            var layer = _stoneRingTopLayer - crumbleStep;
            if (layer < -1)
            {
                EndStoneRing();
                return;
            }
            // The last-crumbled mark keeps a layer from being written again on later frames within
            // the same 0.12 s step.
            if (layer >= 0 && _stoneRingLastCrumbled != layer)
            {
                _stoneRingLastCrumbled = layer;
                WriteStoneLayer(layer, false);
                if (layer == 0)
                {
                    PlaySpellAudio(IxdeZaSpellSound.Element.Stone, IxdeZaSpellSound.Phase.Fizzle, _stoneRingCentre);
                }
            }
        }

        #endregion
    }
}
