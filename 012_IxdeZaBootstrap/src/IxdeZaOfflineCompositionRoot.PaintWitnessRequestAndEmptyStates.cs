/*
 * Guards one canonical chunk paint, keeps a single-use record of an empty native chunk birth, and
 * holds the data and ground sampling used to plan kingdom roads. The request moves through fixed
 * phases: BeforePaint (0 to 1) takes and checks the incoming chunk and encodes its before image,
 * BeforeEffect (1 to 2) proves nothing changed, and EndPaint (to 3) records the outcome and drops
 * the borrowed arrays. Finish then settles the task source with the record, a cancellation or a
 * failure, and detaches the request from its root. SuccessfulEmptyState holds weak references and
 * a dictionary version taken at an empty birth, and checks them all again before the receipt is
 * used. KingdomRoadPlanning caches surface heights per column and fills any it lacks in parallel.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Serializing;
using FishNet.Transporting;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.InteropServices;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection.Emit;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        internal sealed partial class CanonicalPaintWitnessRequest : IDisposable, ICanonicalChunkPaintScope
        {
            /// <summary>
            /// Entry point of a paint; it is accepted only once per request (phase 0) and only for
            /// the terrain and environment this request was built against.
            /// </summary>
            void ICanonicalChunkPaintScope.BeforePaint(
                VoxelPlay4LayeredTerrainGenerator terrain,
                VoxelPlayEnvironment environment,
                VoxelChunk chunk)
            {
                // Any second entry, or an entry from another generator or environment, is rejected
                // before any state changes.
                if (_phase != 0 ||
                    !ReferenceEquals(terrain, _terrain) ||
                    !ReferenceEquals(environment, _environment))
                {
                    throw new InvalidOperationException(
                        "Canonical paint entry is duplicated or foreign.");
                }
                // The phase moves to 1 before the currency checks, so if one of them throws, a
                // repeat entry still fails the phase test above.
                _phase = 1;
                RequireCurrent();
                CheckSharedExpiry();

                // The chunk must be fresh: it has a voxel array of the expected length, is not yet
                // populated, modified or a cloud chunk, and sits exactly at Center.
                if (chunk == null || chunk.voxels == null ||
                    chunk.voxels.Length != StructureTidyLargestFloatingGroup ||
                    chunk.isPopulated || chunk.modified || chunk.isCloud ||
                    !SamePosition(chunk.position, Center))
                {
                    throw new InvalidOperationException(
                        "Canonical incoming chunk is not the requested fresh regular paint entry.");
                }
                // These aliases are kept only so BeforeEffect can confirm by reference that the
                // chunk and its three arrays were not swapped in between.
                _borrowed = chunk;
                _voxels = chunk.voxels;
                _properties = chunk.voxelsProperties;
                _micro = chunk.microVoxels;
                // Records the cache row for Hash and the dictionary version before painting
                // starts; BeforeEffect needs both to prove the row was not replaced.
                _record.ObserveSingleBirthRow(_cache[Hash]);
                _record.BeginInput(
                    chunk.hasSmoothCandidate,
                    chunk.isAboveSurface,
                    Time.frameCount);

                // The encoded before image is paid for from _budget; the ticket is handed to the
                // record with the bytes, so the record owns both.
                NativeStorageBudget.PayloadAllocation ticket;
                byte[] encoded = _codec.EncodeOwnedFence(
                    chunk.voxels,
                    chunk.voxelsProperties,
                    chunk.microVoxels,
                    _budget,
                    out ticket);
                _record.OwnBefore(encoded, ticket);
                if (_record != null)
                {
                    _record.CaptureHydration(_root, _environment, _world, _terrain);
                }
                CheckSharedExpiry();
                // The shared deadline can only shrink: with _sharedEnd at 1000 ticks and a newly
                // captured expiry of 900, it becomes 900, and a later capture of 1100 would leave
                // it at 900.
                _sharedEnd = Math.Min(
                    _sharedEnd,
                    _deadline.CaptureSharedExpiry(
                        Stopwatch.GetTimestamp,
                        Stopwatch.Frequency));
            }

            /// <summary>
            /// Runs just before the first effect; it requires phase 1 and proves the operands are
            /// exactly the ones BeforePaint captured.
            /// </summary>
            void ICanonicalChunkPaintScope.BeforeEffect(VoxelChunk chunk)
            {
                RequireCurrent();
                CheckSharedExpiry();
                // When vegetation is captured, the hydration source is checked first, and currency
                // and expiry are checked again after that call.
                if (_record.CapturesVegetation)
                {
                    _record.RequireHydrationSourceCurrent(
                        _root,
                        _environment,
                        _terrain);
                    RequireCurrent();
                    CheckSharedExpiry();
                }
                // Identity checks, not value checks: the same chunk object, the same voxel,
                // property and micro arrays, the same input flags and the same position.
                if (_phase != 1 ||
                    chunk == null || chunk.isPopulated || chunk.modified ||
                    chunk.isCloud || !ReferenceEquals(chunk, _borrowed) ||
                    chunk.voxels != _voxels ||
                    !ReferenceEquals(chunk.voxelsProperties, _properties) ||
                    !ReferenceEquals(chunk.microVoxels, _micro) ||
                    !_record.InputFlagsMatch(
                        chunk.hasSmoothCandidate,
                        chunk.isAboveSurface) ||
                    !SamePosition(chunk.position, Center))
                {
                    throw new InvalidOperationException(
                        "Canonical incoming operands changed before the first effect.");
                }
                // The native cache must still hold the creation row under Hash and the record must
                // confirm it is the row seen at birth, with the dictionary version unchanged.
                if (!_cache.Contains(Hash))
                {
                    throw new InvalidOperationException("Native creation row disappeared.");
                }
                _record.RequireSingleBirthRow(_cache[Hash]);
                // The row's chunk field may still be empty; if it is set, it must point to the
                // chunk being painted.
                object owner = _chunkField.GetValue(_cache[Hash]);
                if (owner != null && !ReferenceEquals(owner, chunk))
                {
                    throw new InvalidOperationException(
                        "Native creation row belongs to another chunk.");
                }
                _codec.RequireInitializedPaintSourceBindings(_environment, _content);

                NativeStorageBudget.PayloadAllocation ticket;
                // Re-encodes the current arrays as a second image and compares it to the before
                // image from BeforePaint; any difference means something wrote to the chunk in
                // between.
                _comparison = _codec.EncodeOwnedFence(
                    chunk.voxels,
                    chunk.voxelsProperties,
                    chunk.microVoxels,
                    _budget,
                    out ticket);
                _comparisonTicket = ticket;
                bool comparisonOk = _record.CompareCapturedBefore(_comparison);
                // The comparison buffer and its budget ticket are released before the result is
                // acted on, so a mismatch still returns the budget.
                ClearComparison();
                if (!comparisonOk)
                {
                    throw new InvalidOperationException(
                        "Canonical before image changed during the final original callback.");
                }
                // Without vegetation capture, the hydration source check is done here instead,
                // after the image comparison.
                if (!_record.CapturesVegetation)
                {
                    _record.RequireHydrationSourceCurrent(_root, _environment, _terrain);
                }
                RequireCurrent();
                CheckSharedExpiry();
                _record.RequireHydrationPassiveExpiry();
                // The hydration allowance is frozen at the already narrowed shared deadline, then
                // phase 2 marks the request as ready for effects.
                _record.FreezeHydrationAllowance(_sharedEnd);
                _phase = 2;
            }

            /// <summary>
            /// Always closes the input record and drops the borrowed aliases; success needs
            /// completion, phase 2 and the same chunk still at Center.
            /// </summary>
            void ICanonicalChunkPaintScope.EndPaint(VoxelChunk chunk, bool completed, bool painted)
            {
                // The short-circuit keeps chunk.position from being read unless chunk is the
                // borrowed chunk, so a null chunk just counts as failure.
                bool success = completed &&
                    _phase == 2 &&
                    ReferenceEquals(chunk, _borrowed) &&
                    SamePosition(chunk.position, Center);
                _record.EndInput(
                    success,
                    painted,
                    success && chunk.hasSmoothCandidate,
                    success && chunk.isAboveSurface);
                // Phase 3 is set whatever the outcome, so any later BeforePaint or BeforeEffect
                // fails its phase test.
                _phase = 3;
                _borrowed = null;
                _voxels = null;
                _properties = null;
                _micro = null;
            }

            /// <summary>
            /// Exact component equality with no tolerance; a position differing by any fraction on
            /// one axis is treated as a different chunk.
            /// </summary>
            private static bool SamePosition(Vector3d left, Vector3d right)
            {
                return left.x.Equals(right.x) && left.y.Equals(right.y) &&
                    left.z.Equals(right.z);
            }

            /// <summary>
            /// Drops the comparison image and returns its budget allocation; safe to call
            /// repeatedly because the ticket is set to null after disposal.
            /// </summary>
            internal void ClearComparison()
            {
                _comparison = null;
                if (_comparisonTicket != null)
                {
                    _comparisonTicket.Dispose();
                    _comparisonTicket = null;
                }
            }

            /// <summary>
            /// Drops every reference to engine objects, reflected members and collaborators so the
            /// request stops holding them; _root and _record are left for Finish to settle.
            /// </summary>
            internal void ClearNativeAliases()
            {
                _borrowed = null;
                _voxels = null;
                _properties = null;
                _micro = null;
                _environment = null;
                _world = null;
                _terrain = null;
                _backend = null;
                _content = null;
                _session = null;
                _bindings = null;
                _cache = null;
                _cacheField = null;
                _chunkField = null;
                _codec = null;
                _vegetationFirst = null;
                _vegetationLast = null;
                _singleCreateMethod = null;
                _caves = null;
                _sky = null;
                _strata = null;
            }

            /// <summary>
            /// Settles the request once: it returns at once while the paint is active, while
            /// already cleaning (a re-entrant call), or after _root has been cleared by a finished
            /// run.
            /// </summary>
            internal void Finish()
            {
                if (Active || Cleaning || _root == null)
                {
                    return;
                }
                Cleaning = true;
                try
                {
                    ClearComparison();
                    if (_record != null)
                    {
                        _record.RetireHydrationSources();
                    }
                    ClearNativeAliases();
                    // When a deferred disable or teardown is pending and a post is in progress,
                    // cleanup stops here with _root still set, so a later call can run the rest.
                    if (_root._canonicalPaintDeferredDisable ||
                        _root._canonicalPaintDeferredTeardown)
                    {
                        if (_root._canonicalPaintPosting)
                        {
                            return;
                        }
                        _root.RetireDeferredCanonicalDisable();
                        _root.RetireDeferredCanonicalWorld();
                    }
                    // The result counts as success only without cancellation or failure, with a
                    // completed record, and with the claim from TryClaim granted.
                    bool success = !Canceled && Failure == null &&
                        _record.Completed;
                    Registration.Dispose();
                    if (success)
                    {
                        success = TryClaim();
                    }
                    // On success the record takes over the metadata; otherwise the record and any
                    // metadata are disposed here so nothing keeps its allocations.
                    if (success)
                    {
                        _record.AdoptMetadata(Metadata);
                        Metadata = null;
                    }
                    else
                    {
                        _record.Dispose();
                        if (Metadata != null)
                        {
                            Metadata.Dispose();
                            Metadata = null;
                        }
                    }
                    if (success)
                    {
                        // If the task source was already settled, the record was not handed over
                        // and is disposed here instead of leaking.
                        if (_source.TrySetResult(_record))
                        {
                            _record = null;
                        }
                        else
                        {
                            _record.Dispose();
                            _record = null;
                        }
                    }
                    else if (Canceled)
                    {
                        _source.TrySetCanceled();
                    }
                    else
                    {
                        // With no stored failure, a generic exception still faults the task, so
                        // awaiters never hang.
                        _source.TrySetException(Failure ?? new InvalidOperationException(
                            "Canonical generation did not complete a paint witness."));
                    }
                    // Detaches from the root only when the root still points to this request,
                    // leaving a newer request in place.
                    if (ReferenceEquals(_root._canonicalPaintRequest, this))
                    {
                        _root._canonicalPaintRequest = null;
                    }
                    _root = null;
                }
                catch (Exception e)
                {
                    CleanupFailure = e;
                    Failure = Failure ?? e;
                    Terminal = true;
                }
                finally
                {
                    Cleaning = false;
                }
            }

            /// <summary>
            /// Disposal is tied to the thread that created the request; from any other thread it
            /// throws before any state changes.
            /// </summary>
            public void Dispose()
            {
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                {
                    throw new InvalidOperationException(
                        "Canonical request cleanup requires its owner thread.");
                }
                // Cancels first; if the paint is no longer active, the request is marked terminal
                // and the root runs the final Finish.
                Cancel();
                if (!Active && _root != null)
                {
                    Terminal = true;
                    _root.FinishCanonicalPaintWitness(this);
                }
            }

            /// <summary>
            /// Prepares the single-create path; the record takes the ticket first, so it already
            /// holds it if a check below throws.
            /// </summary>
            internal void InitializeSingleCreate(IDisposable ticket)
            {
                _record.OwnSingleCreateTicket(ticket);
                // The receipt payload has to fit in 128 bytes on a 64-bit process, or the path is
                // refused.
                if (UnsafeUtility.SizeOf<
                            CanonicalChunkPaintWitness.SingleCreatePayload>() > 128 ||
                    IntPtr.Size != 8)
                {
                    throw new NotSupportedException(
                        "Single-create receipt control layout exceeds its paid envelope.");
                }
                QualifySingleCreateWeakReference();
                Type[] parameters = {
                    typeof(long), typeof(int), typeof(int), typeof(int),
                    typeof(bool), typeof(bool), typeof(bool)
                };
                // Finds CreateChunk by its exact seven-parameter signature, public or not, and
                // requires a VoxelChunk return, so an overload with another shape fails here.
                _singleCreateMethod = typeof(VoxelPlayEnvironment).GetMethod(
                    "CreateChunk",
                    BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic,
                    null,
                    parameters,
                    null);
                if (_singleCreateMethod == null ||
                    _singleCreateMethod.ReturnType != typeof(VoxelChunk) ||
                    _singleCreateMethod.GetParameters().Length != 7)
                {
                    throw new InvalidOperationException(
                        "Pinned single-create native signature changed.");
                }
            }

            /// <summary>
            /// Accepts only one exact runtime: 64-bit, Linux editor, a fixed Unity version string,
            /// a fixed module version id for the core library, Mono, and an 8-byte GCHandle.
            /// </summary>
            internal static void QualifySingleCreateWeakReference()
            {
                if (typeof(WeakReference).BaseType != typeof(object) ||
                    IntPtr.Size != 8 ||
                    Application.platform !=
                        RuntimePlatform.LinuxEditor ||
                    Application.unityVersion !=
                        "6000.6.4f1" ||
                    typeof(object).Assembly.ManifestModule.ModuleVersionId !=
                        new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb") ||
                    typeof(object).Assembly.GetType("Mono.Runtime") == null ||
                    Marshal.SizeOf<GCHandle>() != 8)
                {
                    throw new NotSupportedException(
                        "Single-create WeakReference inheritance/runtime changed.");
                }
                // Only fields declared by WeakReference itself are counted; more than two are
                // rejected at once.
                FieldInfo[] fields = typeof(WeakReference).GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                if (fields.Length > 2)
                {
                    throw new NotSupportedException(
                        "Single-create WeakReference exceeds paid32 bytes.");
                }
                // The count starts at 16 bytes for the object header on a 64-bit runtime, and each
                // field is rounded up to 8 bytes.
                long offset = 16;
                foreach (FieldInfo field in fields)
                {
                    Type type = field.FieldType;
                    int width;
                    if (type == typeof(IntPtr) ||
                        type == typeof(UIntPtr) ||
                        type == typeof(GCHandle))
                    {
                        width = 8;
                    }
                    else if (type == typeof(bool) || type == typeof(byte) ||
                            type == typeof(sbyte))
                    {
                        width = 1;
                    }
                    else if (type == typeof(short) || type == typeof(ushort) ||
                            type == typeof(char))
                    {
                        width = 2;
                    }
                    else if (type == typeof(int) || type == typeof(uint))
                    {
                        width = 4;
                    }
                    else if (type == typeof(long) || type == typeof(ulong))
                    {
                        width = 8;
                    }
                    else
                    {
                        throw new NotSupportedException(
                            "Single-create WeakReference instance field type changed.");
                    }
                    // (width + 7) & ~7 rounds up to a multiple of 8: a 1-byte bool costs (1+7)&~7
                    // = 8 and an 8-byte IntPtr costs 15&~7 = 8, so two fields give 16+8+8 = 32,
                    // which still passes.
                    offset += (width + 7) & ~7;
                }
                if (offset > 32)
                {
                    throw new NotSupportedException(
                        "Single-create WeakReference exceeds paid32 bytes.");
                }
            }

            /// <summary>
            /// Does nothing unless InitializeSingleCreate found the native method; otherwise the
            /// record pins the cache type, its version field and the chunk field.
            /// </summary>
            internal void QualifySingleCreateCache()
            {
                if (_singleCreateMethod == null)
                {
                    return;
                }
                _record.QualifySingleCache(_cache, _cacheField, _chunkField);
            }

            /// <summary>
            /// Mutable holder for a single timestamp, read back through ReadPostedAt.
            /// </summary>
            internal sealed class PostedStamp
            {
                public long postedAt;

                internal long ReadPostedAt()
                {
                    return postedAt;
                }
            }
        }

        /// <summary>
        /// Sequential layout is required; Create checks it by reflection together with the exact
        /// field counts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal sealed class SuccessfulEmptyState : IDisposable
        {
            /// <summary>
            /// Budget ticket that pays for this receipt; it is disposed last in Dispose.
            /// </summary>
            private IDisposable _singleTicket;
            /// <summary>
            /// All context is held by weak reference so the receipt never keeps the root,
            /// environment, world, cache, row, budget or session alive.
            /// </summary>
            private WeakReference _singleRoot;
            private WeakReference _singleEnvironment;
            private WeakReference _singleWorld;
            private WeakReference _singleCache;
            private WeakReference _singleRow;
            private WeakReference _singleBudget;
            private WeakReference _singleSession;
            private FieldInfo _singleVersionField;
            private FieldInfo _singleChunkField;
            private FieldInfo _singleCacheField;
            private PropertyInfo _singleComparerProperty;
            /// <summary>
            /// Version counter of the native dictionary taken when the birth row was observed, used
            /// to detect later mutation of the dictionary.
            /// </summary>
            private int _singleVersion;
            private int _singleEpoch;
            private int _singleLifetime;
            private bool _singleEmpty;
            private bool _singleConsumed;

            /// <summary>
            /// Factory that checks the runtime and this class's own field layout before taking the
            /// ticket; if any check throws, the ticket is disposed before the exception goes on.
            /// </summary>
            internal static SuccessfulEmptyState Create(IDisposable ticket)
            {
                if (ticket == null)
                {
                    throw new ArgumentNullException(nameof(ticket));
                }
                try
                {
                    CanonicalPaintWitnessRequest.QualifySingleCreateWeakReference();
                    FieldInfo[] fields = typeof(SuccessfulEmptyState).GetFields(
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    int referenceFields = 0;
                    int integers = 0;
                    int booleans = 0;
                    // Every declared field has to be a reference, an int or a bool; any other
                    // value type is rejected.
                    foreach (FieldInfo field in fields)
                    {
                        if (!field.FieldType.IsValueType)
                        {
                            referenceFields++;
                        }
                        else if (field.FieldType == typeof(int))
                        {
                            integers++;
                        }
                        else if (field.FieldType == typeof(bool))
                        {
                            booleans++;
                        }
                        else
                        {
                            throw new NotSupportedException(
                                "Shared empty receipt field width changed.");
                        }
                    }
                    // The exact totals are 17 fields: 12 references, 3 ints and 2 bools, and
                    // adding or removing a field breaks this check.
                    if (fields.Length != 17 || referenceFields != 12 ||
                        integers != 3 || booleans != 2 ||
                        !typeof(SuccessfulEmptyState).IsLayoutSequential)
                    {
                        throw new NotSupportedException(
                            "Shared empty receipt exceeds its original1024 envelope.");
                    }
                    return new SuccessfulEmptyState { _singleTicket = ticket };
                }
                catch
                {
                    ticket.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Takes funding exactly once: a second ticket or a null ticket throws.
            /// </summary>
            internal void OwnSingleCreateTicket(IDisposable ticket)
            {
                if (_singleTicket != null || ticket == null)
                {
                    throw new InvalidOperationException(
                        "Single-create receipt funding differs.");
                }
                _singleTicket = ticket;
            }

            /// <summary>
            /// Pins the dictionary type and its reflected members: the cache must be exactly
            /// Dictionary&lt;long, CachedChunk&gt; with the default long comparer, plus an instance
            /// int _version field and an instance VoxelChunk field on the row.
            /// </summary>
            internal void QualifySingleCache(
                object cache,
                FieldInfo cacheField,
                FieldInfo chunkField)
            {
                Type type = typeof(
                    Dictionary<long, CachedChunk>);
                _singleVersionField = type.GetField(
                    "_version",
                    BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic);
                _singleComparerProperty = type.GetProperty("Comparer");
                // The comparer is compared by reference against EqualityComparer<long>.Default, so
                // any custom comparer, even an equal one, is rejected.
                if (cache == null || cache.GetType() != type ||
                    cacheField.FieldType != type ||
                    _singleVersionField == null ||
                    _singleVersionField.IsStatic ||
                    _singleVersionField.FieldType != typeof(int) ||
                    chunkField == null ||
                    chunkField.FieldType != typeof(VoxelChunk) ||
                    chunkField.IsStatic ||
                    _singleComparerProperty?.GetValue(cache) !=
                        (object)EqualityComparer<long>.Default)
                {
                    throw new InvalidOperationException(
                        "Pinned empty-birth dictionary metadata/comparer changed.");
                }
                _singleCacheField = cacheField;
                _singleChunkField = chunkField;
                // Only a weak reference to the cache is kept; the reflected fields are kept
                // strongly.
                _singleCache = new WeakReference(cache);
            }

            /// <summary>
            /// Without a ticket this is a no-op; with one, the row must exist, be the first one
            /// seen, and not yet hold a chunk.
            /// </summary>
            internal void ObserveSingleBirthRow(object row)
            {
                if (_singleTicket == null)
                {
                    return;
                }
                if (row == null || _singleRow != null ||
                    _singleChunkField.GetValue(row) != null)
                {
                    throw new InvalidOperationException(
                        "Single-create incoming birth row is unavailable.");
                }
                _singleRow = new WeakReference(row);
                _singleVersion = (int)_singleVersionField.GetValue(_singleCache.Target);
            }

            /// <summary>
            /// Confirms the same row object is still in use and the dictionary version has not
            /// moved since ObserveSingleBirthRow.
            /// </summary>
            internal void RequireSingleBirthRow(object row)
            {
                if (_singleTicket != null &&
                    (!ReferenceEquals(_singleRow?.Target, row) ||
                     (int)_singleVersionField.GetValue(_singleCache.Target) !=
                        _singleVersion))
                {
                    throw new InvalidOperationException(
                        "Single-create incoming birth row changed.");
                }
            }

            /// <summary>
            /// Turns the observed birth into a completed empty receipt; it needs a ticket and may
            /// succeed only once, because _singleEmpty blocks a second call.
            /// </summary>
            internal void RecordSuccessfulEmpty(
                IxdeZaOfflineCompositionRoot root,
                VoxelPlayEnvironment environment,
                WorldDefinition world,
                object cache,
                object row,
                NativeStorageBudget budget,
                int epoch,
                int lifetime,
                FieldInfo chunkField)
            {
                if (_singleTicket == null || _singleEmpty)
                {
                    throw new InvalidOperationException(
                        "Single-create receipt is not a completed empty native birth.");
                }
                // Cache, row and version must all still match what was observed, so a dictionary
                // changed during native creation is refused.
                if (_singleCache?.Target != cache ||
                    _singleRow?.Target != row ||
                    (int)_singleVersionField.GetValue(cache) != _singleVersion)
                {
                    throw new InvalidOperationException(
                        "Successful empty birth row changed during native creation.");
                }
                _singleVersion = (int)_singleVersionField.GetValue(cache);
                _singleEpoch = epoch;
                _singleLifetime = lifetime;
                // Root, environment, world, budget and identity session are captured weakly along
                // with the epoch and lifetime counters, so ValidateSuccessfulEmpty can compare
                // them later.
                _singleRoot = new WeakReference(root);
                _singleEnvironment = new WeakReference(environment);
                _singleWorld = new WeakReference(world);
                _singleBudget = new WeakReference(budget);
                _singleSession = new WeakReference(root._identitySession);
                _singleEmpty = true;
            }

            /// <summary>
            /// True only between RecordSuccessfulEmpty and Consume, while the ticket is still held;
            /// Dispose clears _singleEmpty, which also makes it false.
            /// </summary>
            internal bool Available
            {
                get
                {
                    return _singleEmpty && !_singleConsumed &&
                        _singleTicket != null;
                }
            }

            /// <summary>
            /// One-way flag; after it is set, ValidateSuccessfulEmpty throws.
            /// </summary>
            internal void Consume()
            {
                _singleConsumed = true;
            }
            /// <summary>
            /// Checks a receipt against the live context before it is used: each weak target must
            /// still be the same object, and the root's epoch, lifetime, session, world id, pack
            /// hash and seed must match.
            /// </summary>
            internal void ValidateSuccessfulEmpty(
                IxdeZaOfflineCompositionRoot root,
                VoxelPlayEnvironment environment,
                WorldDefinition world,
                ChunkCoord coordinate,
                NativeStorageBudget budget,
                WorldId worldId,
                Hash256 packHash,
                uint seed)
            {
                if (!_singleEmpty || _singleConsumed || _singleTicket == null ||
                    root == null || environment == null || world == null ||
                    !ReferenceEquals(_singleRoot?.Target, root) ||
                    !ReferenceEquals(_singleEnvironment?.Target, environment) ||
                    !ReferenceEquals(_singleWorld?.Target, world) ||
                    !ReferenceEquals(_singleBudget?.Target, budget) ||
                    !root.isActiveAndEnabled || !root.IsReady ||
                    !root.CheckGenerationHealth() ||
                    root._runtimeAttemptEpoch != _singleEpoch ||
                    root._templateSourceLifetime != _singleLifetime ||
                    root._templateRootSceneMutationDepth != 1 ||
                    !ReferenceEquals(
                        _singleSession?.Target,
                        root._identitySession) ||
                    root._identitySession == null ||
                    !root._identitySession.IsAdmitted ||
                    root._identityWorldId != worldId ||
                    root._packSetHash != packHash || world.seed != (int)seed ||
                    !VoxelPlay4RuntimeWorldOwnership.Owns(
                        world,
                        world.terrainGenerator) ||
                    !ReferenceEquals(root.environment, environment) ||
                    !ReferenceEquals(environment.world, world))
                {
                    throw new InvalidOperationException(
                        "Successful empty receipt context changed or was consumed.");
                }
                // The budget has to confirm that this ticket's reservation is still exact before
                // the native row is checked.
                budget.RequireExactReservation(_singleTicket);
                object cache = _singleCache.Target;
                object row = _singleRow.Target;
                try
                {
                    // The environment must still hold the same cache, with the same comparer and
                    // version, the row under NativeHash(coordinate) must be the stored row, and
                    // that row must still have no chunk.
                    if (cache == null || row == null ||
                        _singleCacheField.GetValue(environment) != cache ||
                        _singleComparerProperty.GetValue(cache) !=
                            (object)EqualityComparer<long>.Default ||
                        (int)_singleVersionField.GetValue(cache) != _singleVersion ||
                        ((IDictionary)cache)[
                            CanonicalPaintWitnessRequest.NativeHash(coordinate)] !=
                            row ||
                        _singleChunkField.GetValue(row) != null)
                    {
                        throw new InvalidOperationException(
                            "Successful empty receipt native row/history changed.");
                    }
                }
                finally
                {
                    // Drops the strong locals taken from the weak references on every path, so
                    // validation leaves only the weak references behind.
                    cache = null;
                    row = null;
                }
            }

            /// <summary>
            /// Clears every weak target and reflected member, then disposes the ticket last;
            /// _singleConsumed is left as it is.
            /// </summary>
            public void Dispose()
            {
                if (_singleRoot != null)
                {
                    _singleRoot.Target = null;
                }
                if (_singleEnvironment != null)
                {
                    _singleEnvironment.Target = null;
                }
                if (_singleWorld != null)
                {
                    _singleWorld.Target = null;
                }
                if (_singleCache != null)
                {
                    _singleCache.Target = null;
                }
                if (_singleRow != null)
                {
                    _singleRow.Target = null;
                }
                if (_singleBudget != null)
                {
                    _singleBudget.Target = null;
                }
                if (_singleSession != null)
                {
                    _singleSession.Target = null;
                }
                _singleRoot = null;
                _singleEnvironment = null;
                _singleWorld = null;
                _singleCache = null;
                _singleRow = null;
                _singleBudget = null;
                _singleSession = null;
                _singleVersionField = null;
                _singleChunkField = null;
                _singleCacheField = null;
                _singleComparerProperty = null;
                _singleEmpty = false;
                if (_singleTicket != null)
                {
                    _singleTicket.Dispose();
                    _singleTicket = null;
                }
            }
        }

        /// <summary>
        /// Portal candidate and its distance; validity rests on the portal key alone.
        /// </summary>
        private readonly struct PortalInteractionTarget
        {
            public PortalInteractionTarget(ContentKey portalKey, double distance)
            {
                PortalKey = portalKey;
                Distance = distance;
            }

            public ContentKey PortalKey { get; }
            public double Distance { get; }
            public bool IsValid => PortalKey.IsValid;
        }

        /// <summary>
        /// Door action with the address, chunk revision and content handle it was planned against;
        /// validity rests on ExpectedContent alone, not on the address or revision.
        /// </summary>
        private readonly struct DoorInteractionTarget
        {
            public DoorInteractionTarget(VoxelAddress address,
                uint expectedChunkRevision, ContentHandle expectedContent,
                VoxelInteractionAction action)
            {
                Address = address;
                ExpectedChunkRevision = expectedChunkRevision;
                ExpectedContent = expectedContent;
                Action = action;
            }

            public VoxelAddress Address { get; }
            public uint ExpectedChunkRevision { get; }
            public ContentHandle ExpectedContent { get; }
            public VoxelInteractionAction Action { get; }
            public bool IsValid => ExpectedContent.IsValid;
        }

        /// <summary>
        /// Plain data for one road to a town: its path, cross points, bridge flags, ground heights
        /// and stretches, with no logic of its own.
        /// </summary>
        private sealed class KingdomRoad
        {
            public IsekaiKingdomTowns.Town Town;
            public List<Vector3Int> Path;
            public List<Vector2Int> Across;
            public List<bool> Bridge;
            public float[] Ground;
            public List<KingdomRoadStretch> Stretches;
        }

        /// <summary>
        /// One stretch of a road with its pending voxel writes per chunk; Earthworks is the only
        /// list created up front, so the others may be null until set.
        /// </summary>
        private sealed class KingdomRoadStretch
        {
            public ContentKey Key;
            public int From, To;
            public Vector3 Center;
            public Dictionary<ChunkCoord, List<VoxelWrite>> Writes;
            public List<ChunkCoord> Chunks;
            public int Cursor;
            public int WaitFrames;
            public bool Done;
            public List<EarthworksRun> Earthworks = new List<EarthworksRun>();
        }

        /// <summary>
        /// Shared state for road planning: a per-column ground cache, the terrain sampling
        /// settings, and timing counters in milliseconds.
        /// </summary>
        private sealed class KingdomRoadPlanning
        {
            public Terrain3DGenerator Terrain;
            public int Depth;
            public int ScratchLength;
            public double Top;
            public float[] Scratch;
            public float Water;
            public List<IsekaiStructureSite> Sites;
            public HashSet<Vector2Int> RoadColumns;
            /// <summary>
            /// Keyed by KingdomRoadColumnKey; failed samples are stored as NaN, so a miss is cached
            /// and not sampled again.
            /// </summary>
            public Dictionary<long, float> Ground;
            /// <summary>
            /// Used only when Terrain is null, as the way to get ground height without the
            /// generator.
            /// </summary>
            public Func<int, int, float> MainThreadGround;
            public bool AtCorner;
            public double CourseMs, SampleMs, PrefetchMs, EarthworksMs;

            /// <summary>
            /// Samples at the column centre (+0.5) unless AtCorner asks for the integer corner.
            /// </summary>
            private double Offset => AtCorner ? 0.0 : 0.5;

            /// <summary>
            /// Returns the cached height or samples one column; for x = 3, z = 7 with AtCorner
            /// false, the terrain is queried at (3.5, Top, 7.5), and the result, NaN on a miss, is
            /// stored under that key.
            /// </summary>
            public float GroundAt(int x, int z)
            {
                long key = KingdomRoadColumnKey(x, z);
                float cached;
                if (Ground.TryGetValue(key, out cached)) return cached;
                if (Terrain != null)
                {
                    double solid;
                    cached = Terrain.TryGetSurfaceYNear(x + Offset, Top, z + Offset,
                        Scratch, Depth, out solid) ? (float)solid : float.NaN;
                }
                else cached = MainThreadGround(x, z);
                Ground[key] = cached;
                return cached;
            }

            public void Sample(int[] xs, int[] zs, float[] into)
            {
                Stopwatch sw = Stopwatch.StartNew();
                int n = xs.Length;
                List<int> todo = new List<int>(n);
                for (int i = 0; i < n; i++)
                {
                    float cached;
                    if (Ground.TryGetValue(KingdomRoadColumnKey(xs[i], zs[i]), out cached)) into[i] = cached;
                    else todo.Add(i);
                }
                // Small batches, below StructureClearanceMaxRise uncached columns, or a missing
                // terrain generator take the serial path through GroundAt, which also writes the
                // cache.
                if (todo.Count < StructureClearanceMaxRise || Terrain == null)
                {
                    foreach (int i in todo) into[i] = GroundAt(xs[i], zs[i]);
                }
                else
                {
                    // Snapshot every borrowed collaborator/local once. Worker bodies may read only
                    // immutable snapshots and their own scratch; results join below in index order.
                    Terrain3DGenerator terrain = Terrain;
                    double top = Top, offset = Offset;
                    int depth = Depth, scratchLength = ScratchLength;
                    // The dedicated worker pool is used when threads are configured and this call
                    // is not on the main thread; otherwise Parallel.For runs it.
                    if (GroundThreads > 0 && !GroundWorkers.OnMainThread)
                    {
                        GroundWorkers.Run(GroundThreads, todo.Count, scratchLength,
                            (tIndex, scratch) =>
                            {
                                // Each task writes only its own into slot, so the workers share no
                                // mutable state apart from distinct array elements.
                                int i = todo[tIndex];
                                double solid;
                                into[i] = terrain.TryGetSurfaceYNear(
                                    xs[i] + offset, top, zs[i] + offset, scratch, depth, out solid)
                                    ? (float)solid : float.NaN;
                            });
                    }
                    else
                    {
                        // Parallel.For gives each worker one scratch buffer of ScratchLength,
                        // which that worker reuses across its iterations.
                        Parallel.For(0, todo.Count,
                            () => new float[scratchLength],
                            (tIndex, _, scratch) =>
                            {
                                int i = todo[tIndex];
                                double solid;
                                into[i] = terrain.TryGetSurfaceYNear(
                                    xs[i] + offset, top, zs[i] + offset, scratch, depth, out solid)
                                    ? (float)solid : float.NaN;
                                return scratch;
                            },
                            _ => { });
                    }
                    // The Ground dictionary is written only after the parallel work has joined, on
                    // the calling thread, because Dictionary is not safe for concurrent writes.
                    foreach (int i in todo) Ground[KingdomRoadColumnKey(xs[i], zs[i])] = into[i];
                }
                // Only SampleMs is added to here; the other timing counters are not updated in
                // this method.
                SampleMs += sw.Elapsed.TotalMilliseconds;
            }
        }

        private sealed partial class KnownEmptyCompletion : INativeRootKnownEmptyCompletionCustody
        {
            /// <summary>
            /// Looks up instance fields whether public or not.
            /// </summary>
            private const BindingFlags Fields =
                BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Public;

            private VoxelPlayEnvironment _environment;
            private WorldDefinition _world;
            private readonly ChunkCoord _coordinate;
            private readonly long _hash;
            private readonly int _thread;
            private IDisposable _storage;
            private Neighbor[] _neighbors;
            private Dictionary<long, CachedChunk> _cache;
            private CachedChunk _row;
            private VoxelChunk _candidate;
            private VoxelChunk[] _pool;
            private Voxel[] _voxels;
            private Transform _root;
            private Mesh _visual;
            private Mesh _collider;
            private VoxelPlayDetailGenerator[] _details;
            private ConcurrentDictionary<long, VoxelChunk> _path;
            private object _table;
            private object _oldHead;
            private Array _buckets;
            private object[] _locks;
            private int[] _counts;
            private FieldInfo _key;
            private FieldInfo _value;
            private FieldInfo _nodeHash;
            private FieldInfo _next;
            private PropertyInfo _illumination;
            private int _stripe;
            private int _bucket;
            private int _stripeCount;
            private int _budget;
            private int _current;
            private int _loaded;
            private int _used;
            private int _created;
            private int _content;
            private int _cacheCount;
            private byte _initialLight;
            private bool _capture;
            private bool _bypass;
            private bool _joined;
            private bool _gi;
            private bool _initialClear;
            private bool _initialNeedsLight;
            private bool _detailsEnabled;
            private bool _worldHasDetails;

            /// <summary>
            /// Reads a field by name from the target's runtime type, using the Fields flags.
            /// </summary>
            private static object Read(object target, string name)
            {
                return target.GetType().GetField(name, Fields).GetValue(target);
            }

            /// <summary>
            /// Need reports a broken runtime precondition as InvalidOperationException, and Profile
            /// reports an unsupported setup as NotSupportedException; both messages carry a
            /// known-empty prefix.
            /// </summary>
            private static void Need(bool value, string reason)
            {
                if (!value)
                {
                    throw new InvalidOperationException(
                        "Known-empty completion: " + reason);
                }
            }

            private static void Profile(bool value, string reason)
            {
                if (!value)
                {
                    throw new NotSupportedException(
                        "UnsupportedGenerationAdmission: known-empty completion: " +
                        reason);
                }
            }

            /// <summary>
            /// Takes the world from the environment at construction, computes the native hash of
            /// the coordinate once, and records the owner thread id.
            /// </summary>
            private KnownEmptyCompletion(VoxelPlayEnvironment environment,
                ChunkCoord coordinate, IDisposable storage)
            {
                _environment = environment;
                _world = environment.world;
                _coordinate = coordinate;
                _hash = CanonicalPaintWitnessRequest.NativeHash(coordinate);
                _storage = storage;
                _thread = Thread.CurrentThread.ManagedThreadId;
            }

            /// <summary>
            /// Maps a neighbour index 0 to 5 to a face name; any index of 5 or more gives "back".
            /// </summary>
            private static string Face(int index)
            {
                switch (index)
                {
                    case 0: return "top";
                    case 1: return "bottom";
                    case 2: return "left";
                    case 3: return "right";
                    case 4: return "forward";
                    default: return "back";
                }
            }

            /// <summary>
            /// index ^ 1 swaps each pair 0/1, 2/3 and 4/5, so Opposite(2) is Face(3), "right", and
            /// Opposite(4) is "back".
            /// </summary>
            private static string Opposite(int index)
            {
                return Face(index ^ 1);
            }

            /// <summary>
            /// Gives, for the neighbour at index, the name of the flag for the missing chunk on the
            /// opposite side: index 0 (top) gives "missingBottomChunk", and index 5 or more gives
            /// "missingForwardChunk".
            /// </summary>
            private static string Missing(int index)
            {
                switch (index)
                {
                    case 0: return "missingBottomChunk";
                    case 1: return "missingTopChunk";
                    case 2: return "missingRightChunk";
                    case 3: return "missingLeftChunk";
                    case 4: return "missingBackChunk";
                    default: return "missingForwardChunk";
                }
            }
        }
    }
}
