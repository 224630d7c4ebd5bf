using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Observing;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using GameKit.Dependencies.Utilities;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        static IxdeZaOfflineCompositionRoot()
        {
            // Parse a compile-time constant once instead of allocating a key string in every locator query.
            DemonRouteRecordKey = ContentKey.Parse("isekai:village_ground/story/demon_route");
            AdventurerGuildRecordKey = ContentKey.Parse("isekai:village_ground/story/adventurer_guild");
            BowViewPlace = new Vector3(0.42f, 0.38f, VillageEdgeWear);
            _groundMissedColumns = new HashSet<long>();
            WarlordRecordKey = ContentKey.Parse("isekai:village_ground/story/boss/goblin_warlord");
            ThanhVanSite = ContentKey.Parse("isekai:site/town_thanh_van");
            GuardianRecordKey = ContentKey.Parse("isekai:village_ground/story/boss/abyss_guardian");
            SlimeKingRecordKey = ContentKey.Parse("isekai:village_ground/story/boss/slime_king");
            PartCache = new Dictionary<string, (GameObject, TextAsset)>(StringComparer.Ordinal);
            // Flags compared with != "0" are on unless the variable is exactly "0". Flags compared
            // with == "1" are off unless it is exactly "1".
            FigureAppearGateEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_FIGURE_APPEAR_GATE") != "0";
            HeroTrialRecordKey = ContentKey.Parse("isekai:village_ground/story/hero_trial");
            KingdomRoadDirtKey = ContentKey.Parse(PlainEarthVoxel);
            KingdomRoadDeckKey = ContentKey.Parse("built_in:voxel/timber/ancient/plank");
            KingdomRoadRailKey = ContentKey.Parse("built_in:voxel/timber/ancient/fence");
            KingdomRoadEarthworksSettings = new EarthworksSettings { Margin = 8, SlopeRun = 1, SkyDepth = 3, SoilDepth = 2, MaxCut = 16 };
            StoneRingRadii = new[] { 4.2f, 3.4f, 5.0f, 2.6f, 5.8f };
            StoneRingTurns = new[] { 0f, BenchDefaultSpotDistance, -0.22f };
            OpeningRecordKey = ContentKey.Parse("isekai:village_ground/story/opening");
            // GetField returns null when no such non-public instance field exists, so code using
            // these FieldInfo values must handle null.
            SuperChunkManagerField = typeof(VoxelPlayEnvironment).GetField("superChunkManager", BindingFlags.Instance | BindingFlags.NonPublic);
            DistantTerrainHoldEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_FAR_LAND_HOLD") != "0";
            DistantTerrainPastEdge = System.Environment.GetEnvironmentVariable("IXDEZA_FAR_LAND_EDGE") == "1";
            SuperChunkWorkerStopField = typeof(SuperChunkManager).GetField("workerStop", BindingFlags.Instance | BindingFlags.NonPublic);
            SuperChunkWorkerCancelField = typeof(SuperChunkManager).GetField("workerCts", BindingFlags.Instance | BindingFlags.NonPublic);
            FarLandOpeningEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_FAR_LAND_OPENING") != "0";
            VoxelPlayFogDataId = Shader.PropertyToID("_VPFogData");
            SuperChunkInFlightField = typeof(SuperChunkManager).GetField("inFlight", BindingFlags.Instance | BindingFlags.NonPublic);
            StructureGenerationTrace = System.Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_GENERATION_TRACE") == "1";
            StructureFollowLandEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_FOLLOW_LAND") != "0";
            StructureLandFollowSettings = new TerrainFollowSettings
            {
                BuildingHeight = 2,
                BuildingColumns = 9,
                BuildingSide = 3,
                Apron = 1,
                AnchorRadius = 2,
                SlopeRun = 2,
                MaxRise = 8,
                MaxDrop = 8
            };
            StructurePartLiftEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_PART_LIFT") != "0";
            ArrivalHoldByCondition = System.Environment.GetEnvironmentVariable("IXDEZA_ARRIVAL_HOLD_CONDITION") != "0";
            EntrySightWaitEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_ENTRY_SIGHT_WAIT") != "0";
            StructureEarthworksSettings = new EarthworksSettings
            {
                Margin = 16,
                SlopeRun = 1,
                SkyDepth = 32,
                UndersideMinDepth = 3,
                UndersideMaxDepth = 26,
                SoilDepth = 2,
                MaxCut = StructureClearanceMaxRise,
                AbsurdMeanVolume = 40
            };
            StructureMoundTopVoxel = ContentKey.Parse(PlainGrassVoxel);
            StructureMoundDirtVoxel = ContentKey.Parse(PlainEarthVoxel);
            StructureFoundationVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock");
            VillageGroundTrackedKey = ContentKey.Parse("isekai:village_ground/tracked");
            StructureReviewOutline = new Color(1f, 0.78f, 0.2f, 1f);
            StructureSightEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_SIGHT") != "0";
            StructureRegistryEnabled = System.Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_REGISTRY") != "0";
            // Spread depends on the registry, so turning the registry off also turns spread off.
            StructureSpreadEnabled = StructureRegistryEnabled && System.Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_SPREAD") != "0";
            SystemVoiceNotice = new Color32(132, 214, 255, byte.MaxValue);
            SystemVoiceWarning = new Color32(255, 150, 120, byte.MaxValue);
            VillageFieldRowShifts = new[] { 0, -3, 3, -6, 6 };
            VillageLaneEarthworksSettings = new EarthworksSettings
            {
                Margin = 6,
                SlopeRun = 1,
                SkyDepth = 16,
                SoilDepth = 2,
                MaxCut = 24
            };
            VillageTrailEarthworksSettings = new EarthworksSettings
            {
                Margin = 6,
                SlopeRun = 1,
                SkyDepth = 4,
                SoilDepth = 2,
                MaxCut = 24
            };
            VillageTrailVoxelKey = ContentKey.Parse(PlainEarthVoxel);
            PaddySettings = new TerraceFieldSettings
            {
                BasinWidth = 5,
                MaxStep = 2,
                FlatSpan = 2,
                BundRise = 1
            };
            OuterPaddySettings = new TerraceFieldSettings
            {
                BasinWidth = 8,
                MaxStep = 2,
                FlatSpan = 2,
                BundRise = 1
            };
            PaddyEarthworksSettings = new EarthworksSettings
            {
                Margin = 3,
                SlopeRun = 1,
                SkyDepth = 10,
                SoilDepth = 2,
                MaxCut = UnnamedSpellDamage
            };
            HenFeed = new[]
            {
                BuiltInWorldPackIds.RiceSeedItem, BuiltInWorldPackIds.PolishedRiceItem,
                BuiltInWorldPackIds.MoonberrySeedItem, IsekaiProvisionContent.PineNuts
            };
            WorldSettleCriterionOverride = System.Environment.GetEnvironmentVariable("IXDEZA_WORLD_SETTLE_CRITERION");
            // Any value other than "full", including an unset variable, selects the near ring.
            WorldSettleNearRing = System.Environment.GetEnvironmentVariable("IXDEZA_WORLD_SETTLE_RING") != "full";
            // A missing, unparsable, zero or negative value falls back to 4. For example, "0"
            // gives 4 and "6" gives 6.
            WorldSettleNearChunks = int.TryParse(
                System.Environment.GetEnvironmentVariable("IXDEZA_WORLD_SETTLE_NEAR_CHUNKS"),
                out var worldSettleNear) && worldSettleNear > 0 ? worldSettleNear : 4;
            // Zero is accepted here, while a negative or unparsable value gives 50 ms.
            WorldSettleBudgetMs = long.TryParse(
                System.Environment.GetEnvironmentVariable("IXDEZA_SETTLE_BUDGET_MS"),
                out var settlePause) && settlePause >= 0 ? settlePause : 50L;
            VeilGenerateEveryFrame = System.Environment.GetEnvironmentVariable("IXDEZA_VEIL_GENERATE_EVERY_FRAME") != "0";
            // Zero is accepted, while a negative or unparsable value falls back to
            // StructureFarOverlayCheckFrames.
            VeilUploadExtraMs = int.TryParse(
                System.Environment.GetEnvironmentVariable("IXDEZA_VEIL_UPLOAD_EXTRA_MS"),
                out var uploadExtraMs) && uploadExtraMs >= 0 ? uploadExtraMs : StructureFarOverlayCheckFrames;
            VeilDeferredNearFirst = System.Environment.GetEnvironmentVariable("IXDEZA_VEIL_DEFERRED_NEAR_FIRST") != "0";
            // This flag is on only when the variable is exactly "near".
            ColliderBakeWaitAll = System.Environment.GetEnvironmentVariable("IXDEZA_VP_COLLIDER_BAKE_ON_WORKER") == "near";
            KingdomRoadsAfterVeil = System.Environment.GetEnvironmentVariable("IXDEZA_KINGDOM_ROADS_AFTER_VEIL") != "0";
            // Negative values are clamped to 0 rather than defaulted. For example, "-2" gives 0,
            // and an unparsable value gives 3.
            GroundThreads = int.TryParse(
                System.Environment.GetEnvironmentVariable("IXDEZA_GROUND_THREADS"),
                out var groundThreads) ? Math.Max(0, groundThreads) : 3;
            // The centre cell is probed first, then its six axis neighbours.
            WaterProbeSteps = new[]
            {
                Vector3.zero, Vector3.up, Vector3.left, Vector3.right, Vector3.forward, Vector3.back
            };
        }

        private bool EnvironmentHasProtectedState(EntityId actor)
        {
            // Without an affliction system, nothing blocks regeneration.
            return _afflictions != null && _afflictions.BlocksRegeneration(actor);
        }

        private float EnvironmentRegenerationMultiplier(EntityId actor)
        {
            // Nausea multiplies regeneration by 4. Every other state leaves it at 1.
            return _afflictions != null && _afflictions.Has(actor, IsekaiAfflictions.Nausea) ? 4f : 1f;
        }

        private double? IxdeZaVoxelToolDistance(EntityId actor, VoxelAddress cell)
        {
            var environment = this.environment;
            // A position is supplied only for the local actor while a controller exists. Every
            // other actor passes null to DistanceSquared.
            Vector3? actorPosition = IsReady && actor == _actor && controller != null
                ? controller.transform.position
                : (Vector3?)null;
            return IxdeZaVoxelToolUse.DistanceSquared(environment, actorPosition, cell);
        }

        private bool IsInteractiveAgent(EntityId actor)
        {
            return actor == _actor && _selectedGameplayMode == WorldGameplayMode.Sandbox;
        }

        private int CompareRecipeInputs(ContentHandle a, ContentHandle b)
        {
            // Ordinal comparison keeps recipe input order independent of culture. Equal display
            // names compare as 0.
            return string.CompareOrdinal(
                IxdeZaItemPalette.LoadDisplayName(_content, _content.GetDeclaration(a).Key, true),
                IxdeZaItemPalette.LoadDisplayName(_content, _content.GetDeclaration(b).Key, true));
        }

        private Collider HostActorCollider(EntityId actor)
        {
            // Every actor maps to the single local character controller. The result is null before
            // the controller exists.
            return controller == null ? null : controller.characterController;
        }

        private static void PlaceStoreValue(
            int x,
            int y,
            int z,
            VoxelValue value,
            ref RoomBatch batch)
        {
            // Writing through the indexer means a later value for the same cell replaces the
            // earlier one.
            batch.cells[new Vector3Int(x, y, z)] = value;
        }

        private static bool OpeningStepReached(
            IsekaiOpeningContent.Step past,
            ref OpeningQuestCriterion criterion)
        {
            // The check is strict. With past at order 3, an ordinal of 3 is false and 4 is true.
            return criterion.ordinal > IsekaiOpeningContent.OrderOf(past);
        }

        private bool RugContinues(
            int dx,
            int dz,
            ref NearbyRug nearby,
            ref RugCursor cursor,
            ref RugPoint point)
        {
            VoxelAddress beside;
            // A rug continues only if the step stays inside the layout, the neighbour holds a rug
            // piece, and that piece has the same design. dy is 0, so the check stays on one layer.
            return nearby.layout.TryStep(cursor.cell, dx, 0, dz, out beside)
                   && TryGetRugPiece(beside, out var other) && other.Design == point.piece.Design;
        }

        /// <summary>
        /// The method returns false only when the cell cannot be read. True means the cell was
        /// handled, either left as it is because it is occupied, or queued for writing. When
        /// replaceSapling is true, any occupied cell is overwritten, not only saplings.
        /// </summary>
        private bool StructureCellIsAir(
            int wx,
            int wy,
            int wz,
            VoxelValue value,
            bool replaceSapling,
            ref StructureBlockPlacement placement)
        {
            var address = StructureWorldAddress(wx, wy, wz);
            if (!VoxelCallers.TryRead(address, out var current)) return false;
            if (!current.IsEmpty && !replaceSapling) return true;
            // Writes are grouped per chunk, so each chunk gets one list.
            if (!placement.writes.TryGetValue(address.Chunk, out var list))
                placement.writes[address.Chunk] = list = new List<VoxelWrite>();
            list.Add(new VoxelWrite(address, value));
            return true;
        }

        private double? ResolvedVoxelToolDistance(EntityId actor, VoxelAddress cell)
        {
            var environment = this.environment;
            Vector3? actorPosition = IsReady && actor == _actor
                ? ResolveVoxelActorPosition(actor)
                : null;
            return IxdeZaVoxelToolUse.DistanceSquared(environment, actorPosition, cell);
        }

        private bool IsInteractiveVoxelAgent(EntityId actor)
        {
            return actor == _actor && _selectedGameplayMode == WorldGameplayMode.Sandbox;
        }

        private int CatalogColumnIndex(Vector2Int column, ref SquareSurface squareSurface)
        {
            // Results are memoized, and columns, ground and indexOf stay parallel: the returned
            // index is the column's position in columns. Failed surface lookups return -1 and are
            // not cached, so they are retried on every call.
            int index;
            if (squareSurface.indexOf.TryGetValue(column, out index)) return index;
            int ground;
            if (!TryGetGeneratorSurfaceCell(column.x, column.y, out ground)) return -1;
            squareSurface.indexOf.Add(column, squareSurface.columns.Count);
            squareSurface.columns.Add(column);
            squareSurface.ground.Add(ground);
            return squareSurface.columns.Count - 1;
        }

        private static void MarkTravelLap(string name, ref TravelProbe travel)
        {
            // A lap is the time since the previous mark. For example, marks at 40.2 ms and 52.9 ms
            // append " name=13".
            var now = travel.travelWatch.Elapsed.TotalMilliseconds;
            travel.travelLaps.Append(' ').Append(name).Append('=').Append((now - travel.travelLap).ToString("F0"));
            travel.travelLap = now;
        }

        private sealed class AbilityVfxFlight
        {
            public VfxHandle Handle;
            public Vector3 Pose;
            public Vector3 Direction;
            public float Speed;
            public float PoseTime;
            public VfxEffect Impact;
            public IxdeZaSpellSound.Element Element;
        }

        private readonly struct AbilityVfxSet
        {
            public AbilityVfxSet(VfxEffect cast, VfxEffect travel, VfxEffect impact, VfxEffect pulse)
            {
                Cast = cast;
                Travel = travel;
                Impact = impact;
                Pulse = pulse;
            }

            public VfxEffect Cast { get; }
            public VfxEffect Travel { get; }
            public VfxEffect Impact { get; }
            public VfxEffect Pulse { get; }
        }

        public sealed partial class OfflineAgentSession : IDisposable
        {
            private int _operationDepth;
            private bool _retired;
            private bool _retiring;
            private bool _motorStopped;
            private bool _pendingResetDone;
            private BehaviorNode _pendingTree;
            private IxdeZaOfflineCompositionRoot _root;
            private AbilityAuthority _authority;
            private InventoryStore _inventories;
            private InventoryVoxelTransactionService _transactions;
            private CraftingAuthority _crafting;
            private MeleeItemAuthority _melee;
            private readonly IAgentMotor _motor;
            private readonly AbilityVector _offset;
            private VoxelPlay4AgentInteractionQuery _query;
            private AuthoritativeAgentBehavior _behavior;
            private bool _disposed;
            private bool _ticking;
            private bool _failed;
            public bool IsRetired { get { return _retired; } }

            private void RequireAgentOwnerThread()
            {
                if (_ownerThread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Agent session belongs to its Root thread.");
            }

            private void BeginAgentOperation()
            {
                RequireAgentOwnerThread();
                if (_disposed) throw new ObjectDisposedException(nameof(OfflineAgentSession));
                // Depth is only ever 0 or 1. Any callback that re-enters the session, or any call
                // made during retirement, throws instead of nesting.
                if (_operationDepth != 0 || _retiring) throw new InvalidOperationException("Agent session operations cannot be reentered.");
                _operationDepth++;
            }

            /// <summary>
            /// This runs a deferred Dispose once the outermost operation ends after the session was
            /// marked disposed. A Dispose failure is rethrown only when the operation itself
            /// succeeded, so it never hides the operation's own exception.
            /// </summary>
            private void EndAgentOperation(Exception primary)
            {
                _operationDepth--;
                // The deferred Dispose is skipped while still nested, when already retired, or
                // while retirement is running.
                if (!_disposed || _retired || _operationDepth != 0 || _retiring) return;
                try { Dispose(); }
                catch (Exception secondary)
                {
                    LastException ??= secondary;
                    if (primary == null) throw;
                }
            }

            internal bool HasCurrentAgentOwner()
            {
                OfflineAgentSession current;
                // Ownership means the session is not disposed, MaySimulate is true, and the root
                // maps Actor to this very instance. A newer session under the same actor fails the
                // check.
                return !_disposed
                       && MaySimulate
                       && _root._offlineAgents.TryGetValue(Actor, out current)
                       && ReferenceEquals(current, this);
            }

            private void RequireCurrentAgentOwnerAfterCallback()
            {
                if (HasCurrentAgentOwner()) return;
                // Losing the owner marks the session disposed, so EndAgentOperation tears it down
                // when the operation unwinds.
                _disposed = true;
                throw new InvalidOperationException("Agent composition lost its current Root owner.");
            }

            internal void InitializeMotor(int expectedAttemptEpoch)
            {
                BeginAgentOperation();
                Exception primary = null;
                try
                {
                    RequireCurrentAgentOwnerAfterCallback();
                    // Ownership and attempt epoch are checked both before and after Stop, because
                    // Stop is an outside callback that may change either. A different epoch means
                    // a newer runtime attempt has taken over.
                    if (_root._runtimeAttemptEpoch != expectedAttemptEpoch) throw new InvalidOperationException("Agent initialization lost its runtime attempt owner.");
                    _motor.Stop();
                    RequireCurrentAgentOwnerAfterCallback();
                    if (_root._runtimeAttemptEpoch != expectedAttemptEpoch) throw new InvalidOperationException("Agent initialization lost its runtime attempt owner.");
                }
                catch (Exception exception)
                {
                    primary = exception;
                    // Any failure during initialization leaves the session disposed, so it can
                    // never be reused.
                    _disposed = true;
                    LastException ??= exception;
                    throw;
                }
                finally { EndAgentOperation(primary); }
            }

            private void ComposeAgent(Func<OfflineAgentSession, BehaviorNode> compose)
            {
                if (compose == null) throw new ArgumentNullException(nameof(compose));
                BeginAgentOperation();
                Exception primary = null;
                try
                {
                    // The tree is held in _pendingTree until the behavior takes it over, so
                    // retirement can Reset it if composition fails part-way.
                    _pendingTree = compose(this);
                    RequireCurrentAgentOwnerAfterCallback();
                    _behavior = new AuthoritativeAgentBehavior(
                        _authority, Actor, _motor, _pendingTree, () => MaySimulate, _offset);
                    _pendingTree = null;
                }
                catch (Exception exception) { primary = exception; _disposed = true; throw; }
                finally { EndAgentOperation(primary); }
            }

            internal void AbandonBeforeDirectoryPublication()
            {
                RequireAgentOwnerThread();
                if (_retired) return;
                // Only a session that never started work may be abandoned: no operation is
                // running, no behavior exists and no tree is pending.
                if (_operationDepth != 0 || _retiring || _behavior != null || _pendingTree != null)
                    throw new InvalidOperationException("Only a private passive agent prefix may be abandoned.");
                // The session is marked disposed before the directory check, so even the throwing
                // path leaves it unusable.
                _disposed = true;
                try
                {
                    OfflineAgentSession current;
                    // A session already published in the root directory must go through
                    // RetireAgentBorrower instead.
                    if (_root._offlineAgents.TryGetValue(Actor, out current) && ReferenceEquals(current, this))
                        throw new InvalidOperationException("A registered agent borrower requires terminal retirement.");
                    _authority = null;
                    _inventories = null;
                    _transactions = null;
                    _crafting = null;
                    _melee = null;
                    _query = null;
                    _root = null;
                    _retired = true;
                }
                catch (Exception exception)
                {
                    LastException ??= exception;
                    throw;
                }
            }

            /// <summary>
            /// Retirement is idempotent and retryable. Each step records its own success in
            /// _pendingResetDone and _motorStopped, so a later retry skips steps that already
            /// succeeded. When called during an operation, it only marks the session disposed and
            /// asks the behavior to retire. EndAgentOperation then runs Dispose once the depth
            /// returns to zero.
            /// </summary>
            private void RetireAgentBorrower()
            {
                RequireAgentOwnerThread();
                if (_retired) return;
                _disposed = true;
                if (_operationDepth != 0)
                {
                    _behavior?.RequestRetirement();
                    return;
                }
                if (_retiring) return;
                _retiring = true;
                var root = _root;
                ExceptionDispatchInfo captured = null;
                try
                {
                    // The whole teardown runs inside one enrollment mutation scope, so the
                    // directory and scheduler change together.
                    using (root.BeginAgentEnrollmentMutation())
                    {
                        OfflineAgentSession current;
                        if (root._offlineAgents.TryGetValue(Actor, out current) && ReferenceEquals(current, this))
                            root._offlineAgentScheduler.Remove(Actor);
                        if (_behavior != null && !_behavior.IsRetired)
                        {
                            // Disposing the behavior may move the motor again, so the earlier Stop
                            // no longer counts and must be repeated.
                            _motorStopped = false;
                            try { _behavior.Dispose(); }
                            catch (Exception exception) { captured = ExceptionDispatchInfo.Capture(exception); }
                        }
                        if (_pendingTree != null && !_pendingResetDone)
                        {
                            // Resetting the tree may also drive the motor, so a fresh Stop is
                            // forced afterwards.
                            _motorStopped = false;
                            try { _pendingTree.Reset(); _pendingResetDone = true; }
                            catch (Exception exception) { captured ??= ExceptionDispatchInfo.Capture(exception); }
                        }
                        if (!_motorStopped)
                        {
                            try { _motor.Stop(); _motorStopped = true; }
                            catch (Exception exception) { captured ??= ExceptionDispatchInfo.Capture(exception); }
                        }
                        // The session leaves the root directory and drops its references only when
                        // all three teardown steps succeeded. Otherwise everything stays in place
                        // so a retry can finish the job.
                        if ((_behavior == null || _behavior.IsRetired)
                            && (_pendingTree == null || _pendingResetDone)
                            && _motorStopped)
                        {
                            if (root._offlineAgents.TryGetValue(Actor, out current) && ReferenceEquals(current, this))
                            {
                                root._offlineAgents.Remove(Actor);
                                // The epoch changes only when this exact instance is removed, so
                                // observers holding an older epoch can tell the directory changed.
                                root._offlineAgentEnrollmentEpoch++;
                            }
                            _authority = null;
                            _inventories = null;
                            _transactions = null;
                            _crafting = null;
                            _melee = null;
                            _query = null;
                            _pendingTree = null;
                            _root = null;
                            _retired = true;
                        }
                        // No exception was raised but teardown is still incomplete, for example
                        // when the behavior did not report IsRetired after Dispose. The caller
                        // must see a failure and retry.
                        if (captured == null && !_retired)
                            captured = ExceptionDispatchInfo.Capture(new InvalidOperationException("Agent borrower is not quiescent; retry retirement."));
                        captured?.Throw();
                    }
                }
                catch (Exception exception)
                {
                    LastException ??= exception;
                    throw;
                }
                finally { _retiring = false; }
            }

            public int MeleeStrikesAccepted { get; private set; }
            public int MeleeDamageDealt { get; private set; }

            public BehaviorNode ComposeMelee(
                VoxelPlay4AgentMotor motor, ContentKey creatureKey,
                ContentKey requiredWeaponKey = default, int requiredStrikes = 1, bool once = true)
            {
                // A default weapon key means no weapon is required, and requiredWeapon stays
                // default.
                if (motor == null || !OwnsMotor(motor) || !creatureKey.IsValid)
                    throw new ArgumentException("Own native motor and valid creature key are required.");
                ContentHandle requiredWeapon = default;
                if (requiredWeaponKey.IsValid && !_root._content.TryResolve(requiredWeaponKey, out requiredWeapon))
                    throw new ArgumentException("Required weapon key cannot be resolved: " + requiredWeaponKey);
                return new MeleeGoal(this, motor, creatureKey, requiredWeapon, requiredWeaponKey, requiredStrikes, once);
            }

            public int ExcavationCarvedCount { get; private set; }
            public int ExcavationDropCount { get; private set; }

            public BehaviorNode ComposeExcavation(
                VoxelPlay4AgentMotor motor, ContentKey oreVoxelKey,
                ContentKey requiredToolKey = default, int maxDescentSteps = 48)
            {
                // The ore key must resolve. A default tool key means no tool is required.
                if (motor == null || !OwnsMotor(motor) || !oreVoxelKey.IsValid)
                    throw new ArgumentException("Own native motor and valid ore voxel key are required.");
                ContentHandle ore;
                if (!_root._content.TryResolve(oreVoxelKey, out ore))
                    throw new ArgumentException("Ore voxel key cannot be resolved: " + oreVoxelKey);
                ContentHandle requiredTool = default;
                if (requiredToolKey.IsValid && !_root._content.TryResolve(requiredToolKey, out requiredTool))
                    throw new ArgumentException("Required tool key cannot be resolved: " + requiredToolKey);
                return new ExcavationGoal(this, motor, ore, oreVoxelKey, requiredTool, requiredToolKey, maxDescentSteps);
            }

            public string LastActionMessage { get; private set; }

            /// <summary>
            /// This records the message and returns Failure, so callers can return it directly.
            /// </summary>
            internal BehaviorStatus FailAction(string message)
            {
                LastActionMessage = message;
                return BehaviorStatus.Failure;
            }

#if IXDEZA_SECOND_COPY // A second copy of ComposeHarvest; the one built stands in IxdeZaOfflineCompositionRoot.RecipePlanningAndHarvestGoals.cs.
            /// <summary>
            /// The locals below are captured by every step and persist across ticks of the returned
            /// tree, so each tree serves one target. Each run resets most of them, but
            /// pickupApproach and preferPickupStand carry over between runs.
            /// </summary>
            public BehaviorNode ComposeHarvest(
                VoxelPlay4AgentMotor motor,
                VoxelAddress address,
                ContentHandle expectedVoxel,
                ContentHandle expectedItem)
            {
                if (motor == null || !OwnsMotor(motor) || !expectedVoxel.IsValid || !expectedItem.IsValid)
                    throw new ArgumentException("Own native motor and declared voxel/item handles are required.");
                VoxelAddress? approach = null;
                VoxelAddress? pickupApproach = null;
                AbilityVector targetCenter = default;
                bool preferPickupStand = true;
                EntityId drop = EntityId.Invalid;
                double elapsed = 0d;
                double nextHit = 0d;
                double pickupElapsed = 0d;
                string lastMiningResult = "No mining attempt.";

                return new BehaviorSequence(
                    new BehaviorAction(now =>
                    {
                        LastActionMessage = null;
                        approach = null;
                        drop = EntityId.Invalid;
                        elapsed = 0d;
                        nextHit = 0d;
                        pickupElapsed = 0d;
                        // If the planned stand cannot attack the target, its reservation is
                        // released and the intent is cleared, so the motor picks another stand.
                        if (TryAddressToVector(motor.PlannedCell, out var standing) &&
                            IntegrationQuery("self", ".motion.ability_ranges", standing, out var ranges) &&
                            TryValue(ranges, "component.mining.mining_stands", out var stands) &&
                            !StructureHarvest.TryAttackDirection(_world, motor.PlannedCell, address, stands, _root._content))
                        {
                            _harvestReservedStands.Remove(motor.PlannedCell);
                            motor.ClearIntent();
                        }
                        return BehaviorStatus.Running;
                    }, null),
                    new BehaviorAction(now =>
                    {
                        if (!motor.PlannedCell.Equals(address)) return BehaviorStatus.Running;
                        // When another stand holds the reservation for this address, this agent
                        // gives way and later moves toward the pickup stand instead of mining.
                        if (_harvestReservedStands.TryGetValue(address, out var found) && !found.Equals(motor.PlannedCell))
                        {
                            _harvestReservedStands.Remove(address);
                            pickupApproach = approach;
                            preferPickupStand = false;
                            motor.ClearIntent();
                            return BehaviorStatus.Success;
                        }
                        // Fell abilities require the voxel. Other abilities require the ability
                        // and the voxel part. The attack is always required.
                        if (VoxelPlay4Ability.AbilityData(_content, address, expectedVoxel, expectedItem.ToString(), "fell", out var nodes))
                        {
                            ModifyNode(nodes, "io.voxel_is_optional", "false");
                        }
                        else
                        {
                            ModifyNode(nodes, "io.ability_is_optional", "false");
                            ModifyNode(nodes, "io.voxelpart_is_optional", "false");
                        }
                        ModifyNode(nodes, "io.attack_is_optional", "false");
                        if (!((IAbilityResolver)_authority).TryCreate(nodes, out var ability))
                        {
                            _harvestReservedStands.Remove(motor.PlannedCell);
                            motor.ClearIntent();
                            return FailAction("This block cannot start mining: " + _authority.LastFailureReason);
                        }
                        _authority.ObserveActorView(_actor, CurrentActorView());
                        if (!_authority.TryStartAbility(_actor, ability))
                        {
                            _harvestReservedStands.Remove(motor.PlannedCell);
                            motor.ClearIntent();
                            return FailAction("Cannot mine here: " + _authority.LastFailureReason);
                        }
                        motor.ClearIntent();
                        return BehaviorStatus.Success;
                    }, null),
                    new BehaviorAction(now =>
                    {
                        // Each tick counts as 0.05 s, so the 30 s limit is 600 ticks.
                        elapsed += 0.05d;
                        if (!_authority.TryGetCombatResolution(_actor, out var hit) ||
                            !hit.Performer.Equals(_actor))
                            return elapsed < 30d ? BehaviorStatus.Running : BehaviorStatus.Failure;
                        // Only a hit on this exact address records the result and the stand it was
                        // made from.
                        if (hit.Target is ComponentCombatHitTarget struck && struck.Component == address)
                        {
                            lastMiningResult = hit.Accepted ? "Mining hit accepted." : "Mining hit rejected: " + (_authority.LastFailureReason ?? "no reason");
                            approach = motor.PlannedCell;
                        }
                        if (hit.Accepted &&
                            TryAddressToVector(motor.PlannedCell, out var standing) &&
                            IntegrationQuery("self", ".motion.ability_ranges", standing, out var ranges))
                        {
                            ValidTransport(ranges, out _);
                            if (TryValue(ranges, "component.combat_ledger.pickup_movement_mode", out var pickupModeText))
                            {
                                TryPlainScalar(pickupModeText, out var pickupMode);
                                TryValue(ranges, pickupMode, out var pickupRange);
                                if (pickupMode == "grid" &&
                                    StructureHarvest.TryPickupDirection(_world, motor.PlannedCell, address,
                                                 pickupRange, expectedVoxel, expectedItem) &&
                                    TryAddressToVector(motor.PlannedCell, out var pickupStanding))
                                    pickupApproach = StructureHarvest.TryFindNearestPassable(_world, pickupStanding, 3, 4, out var clear) ? clear : motor.PlannedCell;
                            }
                        }
                        return elapsed < 30d ? BehaviorStatus.Running : BehaviorStatus.Failure;
                    }, () =>
                    {
                        // The cleanup warps the agent back to the stand that landed the hit and
                        // releases that stand's reservation.
                        if (approach.HasValue) motor.WarpAndPark(approach.Value, targetCenter);
                        _harvestReservedStands.Remove(motor.PlannedCell);
                    }),
                    new BehaviorAction(now =>
                    {
                        if (approach.HasValue && preferPickupStand && pickupApproach.HasValue)
                            motor.ApproachCell(pickupApproach.Value, targetCenter);
                        else if (approach.HasValue)
                            motor.ApproachCell(approach.Value, targetCenter);
                        else
                            motor.ApproachCell(ApproachCell(address, expectedVoxel), targetCenter);
                        pickupElapsed = 0d;
                        return motor.HasReachedDestination ? BehaviorStatus.Success : BehaviorStatus.Running;
                    }, null),
                    new BehaviorAction(now =>
                    {
                        // In Creative mode, a controlled actor holding a non-module tool in
                        // equipment slot 1 must clear it first. If clearing fails, the action
                        // fails.
                        if (_inventory.TryReadSlot(
                                (_actor, new ContentHandle("isekai_core:equipment_slot"), 1u), out var equippedTool) &&
                            equippedTool.Quantity != 0 &&
                            _actor == _controlledActor &&
                            _selectedGameplayMode == WorldGameplayMode.Creative &&
                            !equippedTool.IncludesKind(ItemPayloadKind.ModuleTool) &&
                            !_inventory.TryEquipTool(_actor, 0, out var clearError))
                        {
                            return FailAction("This block requires an empty equipment slot: " + clearError);
                        }
                        bool mineNow = false;
                        if (actorView.Pose.Position.Chunk == motor.PlannedCell.Chunk &&
                            IntegrationQuery("self", ".motion.planned_cell_x",
                                new[] { motor.PlannedCell.Local.x.ToString(CultureInfo.InvariantCulture) },
                                out var relativeText) &&
                            JValue.Parse(relativeText)["value"]?.Value<string>() is string decimalText &&
                            decimal.TryParse(decimalText, NumberStyles.Float, CultureInfo.InvariantCulture, out var relativeX))
                        {
                            // The query returns thousandths of a block, so 1500 adds 1.5. The edge
                            // distance is to whichever X face of the target cell is nearer. With
                            // the centre at 10 and worldX at 10.4, min is -0.4 and max is 0.6,
                            // giving -0.4.
                            decimal worldX = actorView.Pose.Position.Local.x + relativeX / 1000m;
                            decimal minFromCenter = (decimal)targetCenter.X - worldX;
                            decimal maxFromCenter = (decimal)targetCenter.X + 1m - worldX;
                            decimal edgeDistance = Math.Abs(minFromCenter) <= Math.Abs(maxFromCenter)
                                ? minFromCenter
                                : maxFromCenter;
                            mineNow = Math.Abs(((AbilityScalar)edgeDistance).Value) <= 3337985;
                        }
                        if (!mineNow)
                        {
                            motor.RequestSchedulerFacing((float)targetCenter.X, (float)targetCenter.Y, (float)targetCenter.Z);
                            return BehaviorStatus.Running;
                        }
                        // Hits are spaced 0.35 s apart. For example, a hit at 1.00 allows the next
                        // one at 1.35.
                        if (now < nextHit) return BehaviorStatus.Running;
                        motor.ClearIntent();
                        _authority.RequestInput(_actor, AbilityInputSlot.Primary);
                        nextHit = now + 0.35d;
                        return BehaviorStatus.Running;
                    }, null),
                    new BehaviorAction(now =>
                    {
                        // The step waits while the target cell still reads. Once a drop is chosen,
                        // that choice is kept.
                        if (_world.TryRead(address, out _)) return BehaviorStatus.Running;
                        if (drop == EntityId.Invalid)
                        {
                            // Taking the lowest OriginalId picks the same drop every time when
                            // several match.
                            drop = _dropIds.Keys.Where(id => _dropIds[id] == expectedItem).OrderBy(id => id.OriginalId).FirstOrDefault();
                        }
                        return drop != EntityId.Invalid ? BehaviorStatus.Success : BehaviorStatus.Running;
                    }, null),
                    new BehaviorAction(now =>
                    {
                        // A drop that no longer exists fails the step.
                        if (!_simulation.TryInspect(drop, out var dropEntity))
                            return BehaviorStatus.Failure;

                        motor.ApproachExact(dropEntity.Conditions.Position.CurrentPosition);
                        pickupElapsed += 0.05d;
                        int speedRank = 10;
                        string pickupToolRejection = null;
                        bool toolPickupWasAttempted =
                            _inventory.TryReadSlot((_actor, _equipmentSlotId, 1u), out var equippedToolForRange) &&
                            equippedToolForRange.IncludesKind(ItemPayloadKind.ModuleTool) &&
                            _inventory.TryReadModuleToolSnapshot(equippedToolForRange, out var tool) &&
                            tool.TryStartToolAbility(actorView as IActorCapabilityView, "ability.tool.quick_pick_up",
                                out var quickReadAbilityId, out pickupToolRejection) &&
                            ResolveAbility(quickReadAbilityId, out var quickReadAbility) &&
                            _authority.TryStartAbility(_actor, quickReadAbility);
                        decimal expectedRange = toolPickupWasAttempted ? 0.75m : 0.13m;
                        if (IntegrationQuery("self", ".conditions.actor.speed", out var speedText) &&
                            TryParseFixedPointDecimal(speedText, out int parsedSpeed) && parsedSpeed > 0)
                            speedRank = parsedSpeed;
                        // The pickup timeout is derived from range and speed. With range 0.13 and
                        // speed 10: (3 + 0.013 / 0.05) × 0.05 + 0.5 = 0.663 s. With range 0.75 it
                        // is 0.725 s.
                        double timeout = (3d + (double)(expectedRange / speedRank) / 0.05d) * 0.05d + 0.5d;
                        // Success requires an accepted resolution whose best candidate is a
                        // selected accumulation candidate.
                        if (_authority.TryGetCombatResolution(_actor, out var pickup) &&
                            pickup.Accepted && pickup.BestCandidate is TransportStaffAccumulationCandidate accumulation &&
                            accumulation.Selected)
                            return BehaviorStatus.Success;
                        // Without a distance reading, a started tool pickup keeps waiting, while a
                        // plain pickup fails.
                        if (!IntegrationQuery("self", ".motion.distance_to_target", out var distanceText))
                            return toolPickupWasAttempted ? BehaviorStatus.Running : BehaviorStatus.Failure;
                        JToken parsedDistance;
                        try { parsedDistance = JValue.Parse(distanceText); }
                        catch { return toolPickupWasAttempted ? BehaviorStatus.Running : BehaviorStatus.Failure; }
                        var distanceValue = parsedDistance["value"]?.Value<string>();
                        string component = null;
                        string movementPriorityText = null;
                        string pickupMode = null;
                        string bufferText = null;
                        string distanceRangeText = null;
                        bool pickupSelected = false;
                        string pickupRejection = null;
                        if (IntegrationQuery("self", ".motion.ability_ranges", out var ranges))
                        {
                            ValidTransport(ranges, out _);
                            TryValue(ranges, "component.combat_ledger.pickup_movement_priority", out movementPriorityText);
                            TryValue(ranges, "component.combat_ledger.pickup_movement_component", out component);
                            TryValue(ranges, "component.combat_ledger.pickup_movement_mode", out pickupMode);
                            TryValue(ranges, "component.combat_ledger.pickup_grid_mouth_buffer", out bufferText);
                            if (TryValue(ranges, component, out var componentText) && ValidTransport(componentText, out var decoded))
                            {
                                TryValue(componentText, decoded["distance_range"], out distanceRangeText);
                                TryValue(componentText, decoded["authored_range_zero_allowed"], out var zeroText);
                                TryValue(componentText, decoded["zero_range_then_ladder_visible"], out var ladderText);
                                if (zeroText == "true" && ladderText == "true") expectedRange = 0m;
                            }
                        }
                        if (toolPickupWasAttempted)
                        {
                            pickupSelected = _authority.TryGetCombatResolution(_actor, out var toolResolution) &&
                                toolResolution.Accepted && toolResolution.SelectedCandidate != null;
                            if (!pickupSelected)
                                pickupRejection =
                                    pickupToolRejection != null
                                        ? "Quick Pick Up did not begin: " + pickupToolRejection
                                        : _authority.LastFailureReason ??
                                          (toolResolution.BestCandidate == null
                                              ? "KeyValue did not make Quick Pick Up eligible"
                                              : toolResolution.BestCandidate.Reason);
                        }
                        // The diagnostics are rewritten every tick, so the latest values survive
                        // while the step is still running. They are replaced by the timeout
                        // message when the limit is hit.
                        LastActionMessage =
                            $"Pickup timeout: t={pickupElapsed:0.00}s limit={timeout:0.00}s distance={distanceValue ?? distanceText} range={expectedRange} speed={speedRank}(decoded {distanceText})" +
                            $" movement={movementPriorityText ?? "?"} component={component ?? "?"} mode={pickupMode ?? "?"}" +
                            $" buffer={bufferText ?? "?"} tpl_distance={distanceRangeText ?? "?"}" +
                            $" tool={toolPickupWasAttempted} tool_selected={pickupSelected}" +
                            (pickupRejection == null ? "" : $" tool_rejection={pickupRejection}");
                        if (pickupElapsed < timeout) return BehaviorStatus.Running;
                        LastActionMessage = "Transport-staff pickup timeout: " +
                            $"t={pickupElapsed:0.00}s limit={timeout:0.00}s distance={distanceValue ?? distanceText}" +
                            $" range={expectedRange} speed={speedRank}(decoded {distanceText})" +
                            $" movement={movementPriorityText ?? "?"} component={component ?? "?"} mode={pickupMode ?? "?"}" +
                            $" buffer={bufferText ?? "?"} tpl_distance={distanceRangeText ?? "?"}";
                        return BehaviorStatus.Failure;
                    }, null));
            }
#endif

            public int RecipeHarvestCompletions { get; private set; }
            public int RecipeCraftCompletions { get; private set; }
        }
    }
}
