/*
 * Adds guild and creature actions for an agent session, plus small nested records used elsewhere
 * by the composition root. Each action first requires TryOrigin to supply the actor's position.
 * Some actions then check distance or line of sight, and all pass revision numbers from the
 * current inventory, creature or progression snapshots to the guild or creature services. On
 * success, results are pushed on to the creature view, the quest handoff, unlocks or ability
 * synchronization. The nested types cover an enrollment scope that ends once and advances an
 * epoch, plain arrow and bench state, a 33x33 bench height grid, a ground-material grid sampled
 * every eight blocks, and a reflection-based empty-chunk attempt bound to one environment, world
 * and thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.Isekai;
using UnityEngine;
using NetWorldId = IxdeZa.Core.Network.WorldId;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        public sealed partial class IsekaiAgentActions
        {
            /// <summary>
            /// Needs only a resolvable origin; the snapshot comes from the handoff's EnsureActor
            /// and stays null when the origin is missing.
            /// </summary>
            public bool TryBeginCommission(out ProgressionSnapshot snapshot)
            {
                snapshot = null;
                AbilityVector origin;
                if (!TryOrigin(out origin))
                {
                    return false;
                }
                snapshot = _handoff.EnsureActor(_session.Actor);
                return true;
            }

            /// <summary>
            /// Sends the current inventory revision with the craft request. The result is filled in
            /// even when its status is not Success, but the method returns true only for Success.
            /// </summary>
            public bool TryCraftWard(out IsekaiGuildActionResult result)
            {
                result = default(IsekaiGuildActionResult);
                InventorySnapshot inventory;
                AbilityVector origin;
                if (!TryOrigin(out origin) || !_session.TryGetInventory(out inventory))
                {
                    return false;
                }
                result = _guild.CraftGuildWard(_session.Actor, inventory.Revision);
                return result.Status == IsekaiGuildActionStatus.Success;
            }

            /// <summary>
            /// Runs a creature interaction only when the caller has an origin and the target is
            /// both an ability actor and a creature with a snapshot; the creature revision from
            /// that snapshot goes into Execute.
            /// </summary>
            public bool TryCreatureAction(EntityId target, ContentKey action,
                out CreatureInteractionExecutionResult result)
            {
                result = default(CreatureInteractionExecutionResult);
                AbilityVector origin;
                AbilityActorRuntimeSnapshot targetActor;
                CreatureInteractionSnapshot creature = default(CreatureInteractionSnapshot);
                if (!TryOrigin(out origin) || !_root._abilityAuthority.TryGetActor(target, out targetActor) ||
                    !_creatures.TryGetSnapshot(target, out creature))
                {
                    return false;
                }
                // A target must hold the pack's health resource above that stat's declared
                // minimum, so a target already at the minimum is rejected.
                ContentHandle health = _root._activePack.CombatProfile.Health;
                int current;
                if (!targetActor.TryGetResource(health, out current) ||
                    current <= _root._activePack.GetStat(_root._content.GetDeclaration(health).Key).Minimum)
                {
                    return false;
                }
                // Range check uses squared 3D distance against 144, a radius of 12 units. For
                // example, dx=10, dy=0, dz=7 gives 149, which is rejected. Because of
                // short-circuiting, the line-of-sight query only runs when the target is within
                // range.
                double dx = origin.X - targetActor.Position.X;
                double dy = origin.Y - targetActor.Position.Y;
                double dz = origin.Z - targetActor.Position.Z;
                if (dx * dx + dy * dy + dz * dz > 144d ||
                    !new IxdeZaMeleeWorldCollisionQuery(_root.environment,
                        _root.ResolveMeleeSourceCollider, _root.ResolveMeleeTargetCollider)
                        .HasLineOfSight(_session.Actor, origin, target, targetActor.Position))
                {
                    return false;
                }
                // The current ability tick is cast to uint for the creature service.
                result = _creatures.Execute(_session.Actor, target, creature.Revision, action,
                    (uint)_root.CurrentAbilityTick);
                if (result.Status != CreatureInteractionExecutionStatus.Success)
                {
                    return false;
                }
                // Refreshing the scene view is optional; a target without a view still counts as a
                // successful interaction.
                IsekaiCreatureActorView view;
                if (_root._creatureScene.TryGetActor(target, out view))
                {
                    view.ApplySnapshot(result.Snapshot);
                }
                // A null handoff result means no quest was affected, so the interaction alone
                // decides success. Otherwise the quest status decides the return value, although
                // the creature action has already executed by then.
                QuestProgressionResult? progression = _handoff.Apply(_session.Actor, result);
                if (progression.HasValue)
                {
                    return progression.Value.Status == QuestProgressionStatus.Success;
                }
                return true;
            }

            /// <summary>
            /// Turn-in requires a commission board, an inventory and a progression snapshot. Both
            /// of their revisions are passed so the guild can check them against current state.
            /// </summary>
            public bool TryTurnIn(out IsekaiGuildActionResult result)
            {
                result = default(IsekaiGuildActionResult);
                AbilityVector origin;
                InventorySnapshot inventory;
                ProgressionSnapshot progression;
                if (!TryOrigin(out origin) || !_root._hasGuildCommissionBoard ||
                    !_session.TryGetInventory(out inventory) || !TryGetProgression(out progression))
                {
                    return false;
                }
                // Distance to the board is horizontal only (X and Z); height difference is ignored
                // and compared against DoorInteractionRange squared.
                double dx = origin.X - _root._guildCommissionBoardPosition.x;
                double dz = origin.Z - _root._guildCommissionBoardPosition.z;
                double range = DoorInteractionRange;
                if (dx * dx + dz * dz > range * range)
                {
                    return false;
                }
                result = _guild.TurnInGuildCommission(_session.Actor, inventory.Revision, progression.Revision);
                if (result.Status != IsekaiGuildActionStatus.Success)
                {
                    return false;
                }
                // Unlocks are applied before the actor is resynchronized, so the synchronized
                // ability snapshot reflects them; the return value is the synchronization outcome,
                // not the turn-in status.
                _root.ApplyM8TurnInUnlocks(result.Progression, _session.Actor);
                AbilityActorRuntimeSnapshot synchronized;
                return _abilities.SynchronizeActor(_session.Actor, origin, out synchronized);
            }
        }

        /// <summary>
        /// Ends an enrollment mutation: disposing lowers the root's mutation depth and advances its
        /// enrollment epoch.
        /// </summary>
        private sealed class AgentEnrollmentMutationScope : System.IDisposable
        {
            private IxdeZaOfflineCompositionRoot _root;

            internal AgentEnrollmentMutationScope(
                IxdeZaOfflineCompositionRoot root)
            {
                _root = root;
            }

            public void Dispose()
            {
                // Clearing _root makes Dispose idempotent, so a repeated Dispose neither
                // decrements the depth twice nor bumps the epoch again.
                IxdeZaOfflineCompositionRoot root = _root;
                if (root == null)
                {
                    return;
                }
                _root = null;
                root._offlineAgentEnrollmentMutationDepth--;
                root._offlineAgentEnrollmentEpoch++;
            }
        }

        /// <summary>
        /// Mutable per-arrow state with public fields; StuckLeft starts at -1.
        /// </summary>
        private sealed class FlyingArrow
        {
            public GameObject Body;
            public Vector3 Tip;
            public Vector3 Velocity;
            public float Age;
            public float Draw;
            public bool Recoverable;
            public float StuckLeft = -1f;
        }

        /// <summary>
        /// Per-item bench state: the displayed object, its item and quantity label, its spots and
        /// its resting transform and bounds.
        /// </summary>
        private sealed class BenchVisual
        {
            public GameObject View;
            public ContentHandle Item; public ushort Quantity; public TextMesh Count;
            public Vector3 Spot, Middle, Rest; public Quaternion RestRotation; public Vector3 RestScale; public Bounds RestBounds; public bool Moved;
        }

        /// <summary>
        /// Local bench top spanning -0.5..0.5 on X and Z, sampled at 33 points per axis.
        /// </summary>
        private sealed class BenchSurface
        {
            // 33x33 height samples.
            public readonly float[] Heights = new float[33 * 33];
            public float Board = 0.5f; public bool Measured;
            /// <summary>
            /// Maps sample index 0..32 to local coordinates; sample 0 gives -0.5, 16 gives 0 and 32
            /// gives 0.5.
            /// </summary>
            public static float Position(int sample) { return sample / 32f - 0.5f; }
            /// <summary>
            /// Reports the highest sample under an item centred at (x, z) and whether that area is
            /// flat enough to rest on.
            /// </summary>
            public bool Footprint(float x, float z, out float height, out bool flat)
            {
                height = float.MinValue; flat = false;
                // Points beyond 0.425 from the centre on either axis are rejected before any
                // sampling.
                if (Mathf.Abs(x) > 0.425f || Mathf.Abs(z) > 0.425f) return false;
                // The footprint window [x-BenchItemFootprint, x+BenchItemFootprint] is converted
                // to sample indices with (v+0.5)*32, rounded inward and clamped to 0..32.
                int left = Mathf.Max(0, Mathf.CeilToInt((x - BenchItemFootprint + 0.5f) * 32f));
                int right = Mathf.Min(32, Mathf.FloorToInt((x + BenchItemFootprint + 0.5f) * 32f));
                int bottom = Mathf.Max(0, Mathf.CeilToInt((z - BenchItemFootprint + 0.5f) * 32f));
                int top = Mathf.Min(32, Mathf.FloorToInt((z + BenchItemFootprint + 0.5f) * 32f));
                float minimum = float.MaxValue;
                for (int sampleZ = bottom; sampleZ <= top; sampleZ++)
                    for (int sampleX = left; sampleX <= right; sampleX++)
                    {
                        // Rows are indexed with stride BenchSurfaceSamples, which must match the
                        // 33-sample row width of Heights.
                        float value = Heights[sampleZ * BenchSurfaceSamples + sampleX];
                        minimum = Mathf.Min(minimum, value); height = Mathf.Max(height, value);
                    }
                // If rounding inward leaves no sample inside the window, height is unchanged and
                // the method returns false.
                if (height == float.MinValue) return false;
                // Flat means a spread of at most 0.03 between lowest and highest sample, with the
                // top no more than 0.1 above Board.
                flat = height - minimum <= 0.03f && height <= Board + 0.1f;
                return true;
            }
        }

        /// <summary>
        /// Turf and soil per column, stored on a grid with one cell per Step (8) blocks, starting
        /// at MinX/MinZ and laid out row-major with CountX cells per row.
        /// </summary>
        private sealed class StructureGroundMaterials
        {
            public const int Step = 8;
            public int MinX, MinZ, CountX, CountZ;
            public VoxelValue[] Turf, Soil;
            public VoxelValue DefaultTurf, DefaultSoil;
            public SortedSet<string> Names; public string Biomes = "";
            public double SampleMs, LongestMs;
            /// <summary>
            /// Without a grid, the defaults are returned for every position.
            /// </summary>
            public void At(int x, int z, out VoxelValue turf, out VoxelValue soil)
            {
                if (Turf == null || CountX == 0 || CountZ == 0)
                {
                    turf = DefaultTurf; soil = DefaultSoil;
                    return;
                }
                // Adding 4 before dividing by 8 picks the nearest cell. For example, x = MinX+11
                // gives 15/8 = 1. Out-of-range cells clamp to the grid edge.
                int column = Clamp((x - MinX + 4) / 8, CountX);
                int index = Clamp((z - MinZ + 4) / 8, CountZ) * CountX + column;
                // An empty stored voxel falls back to the matching default.
                turf = Turf[index].IsEmpty ? DefaultTurf : Turf[index];
                soil = Soil[index].IsEmpty ? DefaultSoil : Soil[index];
            }
            private static int Clamp(int value, int count)
            {
                if (value < 0) return 0;
                return value < count ? value : count - 1;
            }
        }

        private sealed partial class BoundedEmptyAttempt :
            INativeRootEmptyAttemptCustody
        {
            /// <summary>
            /// Instance fields of either visibility, used for the reflection lookups below.
            /// </summary>
            private const BindingFlags Fields =
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            private VoxelPlay.VoxelPlayEnvironment _environment;
            private VoxelPlay.WorldDefinition _world;
            private NativeRootPoolPreload _parent;
            private IDisposable _storage;
            private IDisposable _rowStorage;
            private IDisposable _scope;
            private SuccessfulEmptyState _receipt;
            private readonly IxdeZa.Core.Kernel.ChunkCoord _coordinate;
            private readonly long _hash;
            private readonly int _thread;
            private Dictionary<long, VoxelPlay.CachedChunk> _cache;
            private VoxelPlay.CachedChunk _prior;
            private VoxelPlay.VoxelChunk _candidate;
            private MethodInfo _create;
            private FieldInfo _versionField;
            private FieldInfo _entriesField;
            private FieldInfo _countField;
            private FieldInfo _freeField;
            private Array _entries;
            private int _version;
            private int _used;
            private int _count;
            private bool _entered;
            private bool _verified;
            private bool _joined;
            private readonly WeakReference _identityEnvironment;
            private readonly WeakReference _identityWorld;
            private WeakReference _originatingRequest;
            private int _createdBefore;
            private int _generationBefore;
            private int _flagsBefore;
            private NetWorldId _receiptWorld;
            private Hash256 _receiptPack;
            private uint _receiptSeed;
            private NativeStorageBudget _budget;

            /// <summary>
            /// True only after verification and before the attempt has been joined.
            /// </summary>
            internal bool HasSuccessfulEmptyOutcome { get { return _verified && !_joined; } }
            internal IxdeZa.Core.Kernel.ChunkCoord Coordinate { get { return _coordinate; } }
            /// <summary>
            /// The originating request may be bound once, before the attempt is entered. Its budget
            /// must be the same object that ExactBudget returns, and it is kept only through a weak
            /// reference.
            /// </summary>
            internal void BindOriginatingRequest(TemplateSourceCaptureRequest request)
            {
                Need(!_entered && _originatingRequest == null && request != null &&
                    ReferenceEquals(request.Budget, ExactBudget()), "originating request ledger");
                _originatingRequest = new WeakReference(request);
            }

            private BoundedEmptyAttempt(VoxelPlay.VoxelPlayEnvironment environment,
                IxdeZa.Core.Kernel.ChunkCoord coordinate, NativeRootPoolPreload parent,
                IDisposable storage)
            {
                // Captures the creating thread and weak references to the environment and its
                // world, so later identity checks can compare against them without keeping them
                // alive.
                _environment = environment; _world = environment.world;
                _coordinate = coordinate;
                _hash = IxdeZaOfflineCompositionRoot.CanonicalPaintWitnessRequest
                    .NativeHash(coordinate);
                _parent = parent; _storage = storage;
                _thread = Thread.CurrentThread.ManagedThreadId;
                _identityEnvironment = new WeakReference(environment);
                _identityWorld = new WeakReference(environment.world);
            }
            /// <summary>
            /// Profile signals that the runtime does not support the expected shape
            /// (NotSupportedException), while Need signals that state changed during the attempt
            /// (InvalidOperationException).
            /// </summary>
            private static void Profile(bool value, string message)
            {
                if (!value) throw new NotSupportedException(
                    "UnsupportedGenerationAdmission: empty creation: " + message);
            }
            private static void Need(bool value, string message)
            {
                if (!value) throw new InvalidOperationException(
                    "Bounded empty creation changed: " + message);
            }
            /// <summary>
            /// Requires a non-static field with that name; anything else is reported through
            /// Profile.
            /// </summary>
            private static FieldInfo Field(Type type, string name)
            {
                FieldInfo field = type.GetField(name, Fields);
                Profile(field != null && !field.IsStatic, "field " + name); return field;
            }
            /// <summary>
            /// Looks the field up on the value's runtime type, so a null value fails at GetType
            /// before any lookup.
            /// </summary>
            private static object Read(object value, string name)
            {
                return Field(value.GetType(), name).GetValue(value);
            }
        }
    }
}
