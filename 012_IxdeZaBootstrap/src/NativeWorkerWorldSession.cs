/*
 * Runs a native VoxelPlay worker world on one owning thread: it builds a hidden host and
 * environment, generates a declared closure of chunks, drives producer settlement, lighting and
 * mesh publication across frames, then captures hashed chunk images and counters, and tears down
 * with an observed native join. Prepare stages a request-bound closure, while StageTemplateReceipt
 * and StageTemplateSource import and verify a decoded source closure. On the source path,
 * publication runs under a PublicationPumpAdmission, which snapshots the native inputs, pays for
 * them from a NativeStorageBudget and re-checks them through its PublicationAdmissionReceipt
 * before each admitted native call. A static field lets only one session own an environment at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text;
using System.Threading;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeWorkerWorldSession : IDisposable
    {
        /// <summary>
        /// Frozen snapshot of a PublicationPumpAdmission, built as the last step of Capture. Each
        /// array is kept twice: once by reference, which catches the admission field being
        /// reassigned, and once as a shallow clone, which catches element writes. Because the
        /// clones are shallow, OriginalBuffers and the fallback arrays hold the same inner Voxel[]
        /// objects; voxel contents are compared elsewhere (RequireFallback,
        /// RequireFallbackSelector), not here.
        /// </summary>
        internal sealed class PublicationAdmissionReceipt
        {
            internal readonly PublicationPumpAdmission Owner;
            internal readonly NativeWorkerWorldSession Session;
            internal readonly NativeWorkerMesherLifecycle MeshLifecycle;
            internal readonly VoxelPlayEnvironment Environment;
            internal readonly WorldDefinition World;
            internal readonly HashSet<ChunkCoord> Closure;
            internal readonly NativeStorageBudget Budget;
            internal readonly NativeStorageBudget.GrowingReservation Payment;
            internal readonly VoxelChunk[] Members;
            internal readonly ChunkCoord[] Coordinates;
            internal readonly Vector3d[] Positions;
            internal readonly Voxel[][] Buffers;
            internal readonly int[] Indices;
            internal readonly VoxelChunk[] Pool;
            internal readonly Dictionary<long, CachedChunk> Cache;
            internal readonly CachedChunk[] Rows;
            internal readonly FieldInfo PoolFI;
            internal readonly FieldInfo CacheFI;
            internal readonly FieldInfo LoadIndexFI;
            internal readonly NativeLightQueueLayout Layout;
            internal readonly NativeLightQueueLayoutReceipt LayoutReceipt;
            internal readonly Action BeforeNative;
            internal readonly int Thread;
            internal readonly long End;
            internal readonly IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile ProducerProfile;
            internal readonly Delegate WaterCallback;
            internal readonly FieldInfo[] UploadCallbackFields;
            internal readonly FieldInfo[] OriginalUploadCallbackFields;
            internal readonly Voxel[][] FallbackRoots;
            internal readonly Voxel[][] FallbackCopies;
            internal readonly Voxel[][] OriginalFallbackRoots;
            internal readonly Voxel[][] OriginalFallbackCopies;
            internal readonly VoxelPlayTerrainGenerator FallbackGenerator;
            internal readonly byte[] FallbackSelectors;
            internal readonly byte[] OriginalFallbackSelectors;
            internal readonly FieldInfo[] SelectionFields;
            internal readonly FieldInfo[] OriginalSelectionFields;
            internal readonly MeshingThread[] SelectionThreads;
            internal readonly MeshingThread SelectionThread;
            internal readonly MeshJobData[] SelectionJobs;
            internal readonly object SelectionIndicesGate;
            internal readonly object SelectionShortcutGate;
            internal readonly VoxelChunk[] OriginalMembers;
            internal readonly ChunkCoord[] OriginalCoordinates;
            internal readonly Vector3d[] OriginalPositions;
            internal readonly Voxel[][] OriginalBuffers;
            internal readonly int[] OriginalIndices;
            internal readonly CachedChunk[] OriginalRows;
            /// <summary>
            /// Sets o.Receipt before copying anything, so the ReferenceEquals(o.Receipt, this) test
            /// in Require holds from the start. The Clone calls run after Capture has filled every
            /// array; a null array on the admission would throw here, so the receipt can only
            /// describe a fully populated admission.
            /// </summary>
            internal PublicationAdmissionReceipt(PublicationPumpAdmission o)
            {
                Owner = o;
                o.Receipt = this;
                Session = o.Session; MeshLifecycle = o.MeshLifecycle; Environment = o.Environment; World = o.World; Closure = o.Closure;
                Budget = o.Budget; Payment = o.Payment; Members = o.Members; Coordinates = o.Coordinates; Positions = o.Positions;
                Buffers = o.Buffers; Indices = o.Indices; Pool = o.Pool; Cache = o.Cache; Rows = o.Rows; PoolFI = o.PoolFI;
                CacheFI = o.CacheFI; LoadIndexFI = o.LoadIndexFI; Layout = o.Layout; LayoutReceipt = o.LayoutReceipt; BeforeNative = o.BeforeNative;
                Thread = o.Thread; End = o.End; ProducerProfile = o.ProducerProfile; WaterCallback = o.WaterCallback;
                UploadCallbackFields = o.UploadCallbackFields; OriginalUploadCallbackFields = (FieldInfo[])o.UploadCallbackFields.Clone();
                FallbackRoots = o.FallbackRoots; FallbackCopies = o.FallbackCopies; OriginalFallbackRoots = (Voxel[][])o.FallbackRoots.Clone();
                OriginalFallbackCopies = (Voxel[][])o.FallbackCopies.Clone(); FallbackGenerator = o.FallbackGenerator;
                FallbackSelectors = o.FallbackSelectors; OriginalFallbackSelectors = (byte[])o.FallbackSelectors.Clone();
                SelectionFields = o.SelectionFields; OriginalSelectionFields = (FieldInfo[])o.SelectionFields.Clone();
                SelectionThreads = o.SelectionThreads; SelectionThread = o.SelectionThread; SelectionJobs = o.SelectionJobs;
                SelectionIndicesGate = o.SelectionIndicesGate; SelectionShortcutGate = o.SelectionShortcutGate;
                OriginalMembers = (VoxelChunk[])o.Members.Clone(); OriginalCoordinates = (ChunkCoord[])o.Coordinates.Clone();
                OriginalPositions = (Vector3d[])o.Positions.Clone(); OriginalBuffers = (Voxel[][])o.Buffers.Clone();
                OriginalIndices = (int[])o.Indices.Clone(); OriginalRows = (CachedChunk[])o.Rows.Clone();
            }
            /// <summary>
            /// Compares the live admission with this snapshot and throws at the first difference.
            /// Separate helpers (Need, UploadNeed, FallbackNeed, SelectorNeed) give each group its
            /// own message, so a failure names which group changed. Fixed sizes are part of the
            /// rule: two upload fields, three fallback roots and copies, eight selection fields,
            /// and one selector per captured member.
            /// </summary>
            internal void Require(PublicationPumpAdmission o)
            {
                PublicationPumpAdmission.Need(ReferenceEquals(o, Owner) && ReferenceEquals(o.Receipt, this) && ReferenceEquals(o.Session, Session) &&
                    ReferenceEquals(o.MeshLifecycle, MeshLifecycle) && ReferenceEquals(Session.TemplateSourceMesherLifecycle, MeshLifecycle) &&
                    ReferenceEquals(o.Environment, Environment) && ReferenceEquals(o.World, World) && ReferenceEquals(o.Closure, Closure) &&
                    ReferenceEquals(o.Budget, Budget) && ReferenceEquals(o.Payment, Payment) && o.Members == Members && o.Coordinates == Coordinates &&
                    o.Positions == Positions && o.Buffers == Buffers && o.Indices == Indices && o.Pool == Pool && ReferenceEquals(o.Cache, Cache) &&
                    o.Rows == Rows && ReferenceEquals(o.PoolFI, PoolFI) && ReferenceEquals(o.CacheFI, CacheFI) && ReferenceEquals(o.LoadIndexFI, LoadIndexFI) &&
                    ReferenceEquals(o.Layout, Layout) && ReferenceEquals(o.LayoutReceipt, LayoutReceipt) && ReferenceEquals(o.BeforeNative, BeforeNative) &&
                    o.Thread == Thread && o.End == End && ReferenceEquals(o.ProducerProfile, ProducerProfile) && ReferenceEquals(o.WaterCallback, WaterCallback));
                PublicationPumpAdmission.UploadNeed(o.UploadCallbackFields == UploadCallbackFields && UploadCallbackFields.Length == 2 &&
                    ReferenceEquals(UploadCallbackFields[0], OriginalUploadCallbackFields[0]) && ReferenceEquals(UploadCallbackFields[1], OriginalUploadCallbackFields[1]));
                PublicationPumpAdmission.FallbackNeed(o.FallbackRoots == FallbackRoots && o.FallbackCopies == FallbackCopies &&
                    FallbackRoots.Length == 3 && FallbackCopies.Length == 3);
                for (int a = 0; a < 3; a++) PublicationPumpAdmission.FallbackNeed(
                    ReferenceEquals(FallbackRoots[a], OriginalFallbackRoots[a]) && ReferenceEquals(FallbackCopies[a], OriginalFallbackCopies[a]));
                // The selector array must be as long as the member array. This ties each selector
                // byte to one closure chunk by index, which RequireFallbackSelector relies on.
                PublicationPumpAdmission.SelectorNeed(ReferenceEquals(o.FallbackGenerator, FallbackGenerator) && o.FallbackSelectors == FallbackSelectors &&
                    FallbackSelectors.Length == OriginalFallbackSelectors.Length && FallbackSelectors.Length == OriginalMembers.Length);
                for (int i = 0; i < FallbackSelectors.Length; i++) PublicationPumpAdmission.SelectorNeed(FallbackSelectors[i] == OriginalFallbackSelectors[i]);
                PublicationPumpAdmission.Need(o.SelectionFields == SelectionFields && o.SelectionThreads == SelectionThreads &&
                    ReferenceEquals(o.SelectionThread, SelectionThread) && o.SelectionJobs == SelectionJobs && o.SelectionIndicesGate == SelectionIndicesGate &&
                    o.SelectionShortcutGate == SelectionShortcutGate && SelectionFields.Length == 8);
                for (int i = 0; i < 8; i++) PublicationPumpAdmission.Need(ReferenceEquals(SelectionFields[i], OriginalSelectionFields[i]));
                PublicationPumpAdmission.Need(Members.Length == OriginalMembers.Length && Coordinates.Length == OriginalCoordinates.Length &&
                    Positions.Length == OriginalPositions.Length && Buffers.Length == OriginalBuffers.Length && Indices.Length == OriginalIndices.Length && Rows.Length == OriginalRows.Length);
                // Per member: the same chunk object, equal coordinates, bit-identical positions,
                // the same voxel buffer object, the same pool index and the same cache row.
                // Positions are compared through DoubleToInt64Bits, so -0.0 against 0.0, or NaNs
                // with different bits, count as changes that == would treat differently.
                for (int i = 0; i < OriginalMembers.Length; i++) PublicationPumpAdmission.Need(
                    ReferenceEquals(Members[i], OriginalMembers[i]) && Coordinates[i].X == OriginalCoordinates[i].X && Coordinates[i].Y == OriginalCoordinates[i].Y &&
                    Coordinates[i].Z == OriginalCoordinates[i].Z && BitConverter.DoubleToInt64Bits(Positions[i].x) == BitConverter.DoubleToInt64Bits(OriginalPositions[i].x) &&
                    BitConverter.DoubleToInt64Bits(Positions[i].y) == BitConverter.DoubleToInt64Bits(OriginalPositions[i].y) &&
                    BitConverter.DoubleToInt64Bits(Positions[i].z) == BitConverter.DoubleToInt64Bits(OriginalPositions[i].z) && ReferenceEquals(Buffers[i], OriginalBuffers[i]) &&
                    Indices[i] == OriginalIndices[i] && ReferenceEquals(Rows[i], OriginalRows[i]));
            }
        }

        internal sealed partial class PublicationPumpAdmission : IDisposable
        {
            /// <summary>
            /// Mutable fields so that Dispose can drop every reference. Between Capture and Dispose
            /// they must not be reassigned; the receipt detects any reassignment.
            /// </summary>
            internal NativeWorkerWorldSession Session;
            internal NativeWorkerMesherLifecycle MeshLifecycle;
            internal VoxelPlayEnvironment Environment;
            internal WorldDefinition World;
            internal HashSet<ChunkCoord> Closure;
            internal NativeStorageBudget Budget;
            internal NativeStorageBudget.GrowingReservation Payment;
            internal VoxelChunk[] Members;
            internal ChunkCoord[] Coordinates;
            internal Vector3d[] Positions;
            internal Voxel[][] Buffers;
            internal int[] Indices;
            internal VoxelChunk[] Pool;
            internal Dictionary<long, CachedChunk> Cache;
            internal CachedChunk[] Rows;
            internal FieldInfo PoolFI;
            internal FieldInfo CacheFI;
            internal FieldInfo LoadIndexFI;
            internal NativeLightQueueLayout Layout;
            internal NativeLightQueueLayoutReceipt LayoutReceipt;
            internal Action BeforeNative;
            internal long End;
            internal bool Closed;
            internal PublicationAdmissionWork Attempt;
            internal IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile ProducerProfile;
            internal Delegate WaterCallback;
            internal FieldInfo[] UploadCallbackFields;
            internal Voxel[][] FallbackRoots;
            internal Voxel[][] FallbackCopies;
            internal VoxelPlayTerrainGenerator FallbackGenerator;
            internal byte[] FallbackSelectors;
            internal FieldInfo[] SelectionFields;
            internal MeshingThread[] SelectionThreads;
            internal MeshingThread SelectionThread;
            internal MeshJobData[] SelectionJobs;
            internal object SelectionIndicesGate;
            internal object SelectionShortcutGate;
            /// <summary>
            /// Thread that created the admission. Dispose refuses to run on any other thread.
            /// </summary>
            internal readonly int Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            internal PublicationAdmissionReceipt Receipt;
            internal Exception Failure;
            internal int AdmittedCalls;
            internal int NativeEntries;
            /// <summary>
            /// The reservation made at Capture. Dispose restores Payment from it before disposing,
            /// so the reservation that gets released is the one that was paid, even if Payment was
            /// reassigned.
            /// </summary>
            private readonly NativeStorageBudget.GrowingReservation _originalPayment;
            internal const long OwnMetadata = 49248L;
            internal const long IteratorMetadata = 229376L;
            private PublicationPumpAdmission(NativeStorageBudget.GrowingReservation payment) { Payment = _originalPayment = payment; }
            /// <summary>
            /// Rounds stride*n up to a multiple of 8 and adds 32, with checked arithmetic. For
            /// example, A(8, 8) = 32 + 64 = 96, and A(12, 3) = 32 + 40 = 72, because 36 rounds up
            /// to 40. Capture and Create use it to size their budget charges.
            /// </summary>
            internal static long A(int stride, int n) { return checked(32L + (((long)stride * n + 7L) & ~7L)); }
            internal static void Need(bool value) { if (!value) throw new InvalidDataException("Worker native-pump initial admission changed or references undeclared residents."); }
            /// <summary>
            /// End is a Stopwatch timestamp taken at Capture. Long loops call this once every 256
            /// iterations ((i &amp; 255) == 0), so a 4096-voxel scan checks the deadline 16 times.
            /// </summary>
            internal void Ceiling() { if (Stopwatch.GetTimestamp() >= End) throw new TimeoutException("Worker pump admission original deadline elapsed."); }
            /// <summary>
            /// Reflection checks that must all pass before an admission is built. It checks the
            /// field shape of the four admission types, the upload event fields and their
            /// signature, the fallback voxel layout, the iterator and closure type profiles, the
            /// selection fields, the light queue layout and the three pool fields. Any mismatch
            /// throws NotSupportedException.
            /// </summary>
            internal static void Qualify()
            {
                int owners = 0; long ownerMetadata = 0;
                foreach (Type owner in new[] { typeof(PublicationPumpAdmission), typeof(PublicationAdmissionReceipt), typeof(PublicationAdmissionWork), typeof(PublicationAdmissionRun) })
                {
                    FieldInfo[] fields = owner.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    try
                    {
                        // Each type counts 16 plus 8 per field. Over the four types, 4 × 16 + 114
                        // × 8 = 976, so the two totals checked below agree only for exactly 114
                        // declared instance fields.
                        owners += fields.Length; ownerMetadata += 16L + 8L * fields.Length;
                        foreach (FieldInfo field in fields)
                            if (field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 128 || field.FieldType.IsPointer) throw new NotSupportedException("Worker pump owner field profile unsupported.");
                    }
                    finally { Array.Clear(fields, 0, fields.Length); }
                }
                if (owners != 114 || ownerMetadata != 976L) throw new NotSupportedException("Worker pump exact owner metadata changed.");
                // Resolves the upload descriptors only to prove they exist with the expected
                // types, then clears the array; the live descriptors are fetched again in Capture.
                var uploadFields = UploadDescriptors(); Array.Clear(uploadFields, 0, uploadFields.Length); QualifyUploadSignature();
                QualifyFallback(); QualifyCompilerProfiles();
                var descriptors = SelectionDescriptors(); Array.Clear(descriptors, 0, descriptors.Length);
                NativeLightQueueLayout.QualifyManaged();
                // The pool, cache and load-index fields are resolved here with the same names and
                // types that Capture reads through PoolFI, CacheFI and LoadIndexFI.
                NativeBoundaryLayout.ContextField("chunksPool", typeof(VoxelChunk[]));
                NativeBoundaryLayout.ContextField("cachedChunks", typeof(Dictionary<long, CachedChunk>));
                NativeBoundaryLayout.ContextField("chunksPoolLoadIndex", typeof(int));
            }
            internal static void UploadNeed(bool value) { if (!value) throw new InvalidDataException("Worker upload callback roots changed after admission."); }
            /// <summary>
            /// Order matters: index 0 is OnChunkRender and index 1 is OnChunkAfterFirstRender.
            /// RequireUploadRoots and the receipt test those positions.
            /// </summary>
            private static FieldInfo[] UploadDescriptors()
                { return new[] { NativeBoundaryLayout.ContextField("OnChunkRender", typeof(VoxelChunkEvent)),
                    NativeBoundaryLayout.ContextField("OnChunkAfterFirstRender", typeof(VoxelChunkEvent)) }; }
            /// <summary>
            /// Requires the VoxelChunkEvent delegate to have a non-generic, non-static, void Invoke
            /// with one by-value VoxelChunk parameter. The parameter array is cleared once checked.
            /// </summary>
            private static void QualifyUploadSignature()
            {
                MethodInfo invoke = typeof(VoxelChunkEvent).GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (invoke == null || invoke.DeclaringType != typeof(VoxelChunkEvent) || invoke.IsStatic || invoke.IsGenericMethod ||
                    invoke.ReturnType != typeof(void) || invoke.GetType().FullName != "System.Reflection.RuntimeMethodInfo") throw new NotSupportedException("Worker upload callback signature changed.");
                ParameterInfo[] parameters = invoke.GetParameters();
                try
                {
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(VoxelChunk) || parameters[0].IsOut || parameters[0].ParameterType.IsByRef)
                        throw new NotSupportedException("Worker upload callback parameter changed.");
                }
                finally { Array.Clear(parameters, 0, parameters.Length); }
            }
            /// <summary>
            /// The after-first-render event must be empty, and the render event must hold exactly
            /// WaterCallback. Both sides are typed object, so this is a reference comparison: a
            /// separate but equal delegate instance fails. The third check ties the callback to the
            /// producer profile. With no profile, WaterCallback must be null, so OnChunkRender must
            /// also be null.
            /// </summary>
            private void RequireUploadRoots()
            {
                UploadNeed(UploadCallbackFields != null && UploadCallbackFields.Length == 2 && UploadCallbackFields[1].GetValue(Environment) == null);
                UploadNeed(UploadCallbackFields[0].GetValue(Environment) == (object)WaterCallback);
                UploadNeed(ProducerProfile != null ? WaterCallback != null : WaterCallback == null);
            }
            internal static void FallbackNeed(bool value) { if (!value) throw new InvalidDataException("Worker fallback input changed after admission."); }
            /// <summary>
            /// Checks the fallback template field names and types. Voxel must be 10 bytes and have
            /// exactly 8 instance fields, each either typeIndex as ushort or one of seven named
            /// byte fields. Field names in a type are unique and eight fields must come from eight
            /// allowed names, so every listed channel must be present.
            /// </summary>
            private static void QualifyFallback()
            {
                NativeBoundaryLayout.ContextField("emptyChunkUnderground", typeof(Voxel[]));
                NativeBoundaryLayout.ContextField("emptyChunkAboveTerrain", typeof(Voxel[]));
                NativeBoundaryLayout.ContextField("emptyChunkCaveAir", typeof(Voxel[]));
                FieldInfo[] fields = typeof(Voxel).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                try
                {
                    if (fields.Length != 8 || UnsafeUtility.SizeOf<Voxel>() != 10) throw new NotSupportedException("Worker fallback voxel stride/field count changed.");
                    foreach (FieldInfo field in fields)
                        if (field.DeclaringType != typeof(Voxel) || field.IsStatic || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" ||
                            (field.Name != "typeIndex" || field.FieldType != typeof(ushort)) && (field.FieldType != typeof(byte) || field.Name != "opaque" &&
                            field.Name != "light" && field.Name != "torchLight" && field.Name != "red" && field.Name != "green" && field.Name != "blue" && field.Name != "_flags"))
                            throw new NotSupportedException("Worker fallback voxel channel changed.");
                }
                finally { Array.Clear(fields, 0, fields.Length); }
            }
            /// <summary>
            /// The three environment template fields must still point at the captured arrays, and
            /// each array must still equal its private copy voxel by voxel through RawSame.
            /// Receipt.Require runs before and after the 3 × 4096 = 12288-voxel scan, so a change
            /// made during the scan is also caught.
            /// </summary>
            private void RequireFallback()
            {
                Receipt.Require(this);
                FallbackNeed(Environment.emptyChunkUnderground == FallbackRoots[0] && Environment.emptyChunkAboveTerrain == FallbackRoots[1] && Environment.emptyChunkCaveAir == FallbackRoots[2]);
                for (int i = 0; i < 3; i++)
                {
                    Voxel[] root = FallbackRoots[i], copy = FallbackCopies[i];
                    FallbackNeed(root != null && copy != null && root.Length == 4096 && copy.Length == 4096);
                    for (int voxel = 0; voxel < 4096; voxel++)
                    {
                        if ((voxel & 255) == 0) Ceiling();
                        FallbackNeed(NativeCurrentChunkLayout.RawSame(root[voxel], copy[voxel]));
                    }
                }
                Receipt.Require(this); Ceiling();
            }
            internal static void SelectorNeed(bool value) { if (!value) throw new InvalidDataException("Worker fallback selector changed after admission."); }
            /// <summary>
            /// Classifies a chunk into one of four bytes, tested in order: 1 if above the surface,
            /// 2 if the generator is not a Terrain3DGenerator, 3 when the scan finds a voxel whose
            /// opaque byte is 0, and 4 only when all 4096 voxels have a nonzero opaque byte. The
            /// scan requires exactly 4096 voxels.
            /// </summary>
            private byte ReadFallbackSelector(VoxelChunk chunk, VoxelPlayTerrainGenerator generator)
            {
                if (chunk.isAboveSurface) return 1;
                if (!(generator is Terrain3DGenerator)) return 2;
                Voxel[] voxels = chunk.voxels; SelectorNeed(voxels != null && voxels.Length == 4096);
                for (int voxel = 0; voxel < 4096; voxel++)
                {
                    if ((voxel & 255) == 0) Ceiling();
                    if (voxels[voxel].opaque == 0) return 3;
                }
                return 4;
            }
            /// <summary>
            /// Recomputes the selector for a member and requires the byte recorded at Capture. For
            /// selector 1 the generator is never consulted, so only selectors 2 to 4 also require
            /// the world's generator to be the captured one.
            /// </summary>
            private void RequireFallbackSelector(VoxelChunk chunk, int member)
            {
                SelectorNeed(member >= 0 && member < FallbackSelectors.Length);
                byte x = FallbackSelectors[member]; SelectorNeed(x >= 1 && x <= 4);
                if (x != 1) SelectorNeed(ReferenceEquals(World.terrainGenerator, FallbackGenerator));
                SelectorNeed(ReadFallbackSelector(chunk, World.terrainGenerator) == x);
            }
            /// <summary>
            /// Indices used by RequireMeshSelection: 0 to 2 are the shortcut coordinates, 3 the
            /// shortcut chunk, 4 the shortcut lock, 5 the meshing thread array, and 6 and 7 the two
            /// generation booleans.
            /// </summary>
            private static FieldInfo[] SelectionDescriptors()
            {
                return new[] { NativeBoundaryLayout.ContextField("lastChunkFetchX", typeof(int)),
                    NativeBoundaryLayout.ContextField("lastChunkFetchY", typeof(int)),
                    NativeBoundaryLayout.ContextField("lastChunkFetchZ", typeof(int)),
                    NativeBoundaryLayout.ContextField("lastChunkFetch", typeof(VoxelChunk)),
                    NativeBoundaryLayout.ContextField("lockLastChunkFetch", typeof(object)),
                    NativeBoundaryLayout.ContextField("meshingThreads", typeof(MeshingThread[])),
                    NativeBoundaryLayout.ContextField("effectiveMultithreadGeneration", typeof(bool)),
                    NativeBoundaryLayout.ContextField("generationThreadsRunning", typeof(bool)) };
            }
            private static void MeshNeed(bool value)
                { if (!value) throw new InvalidDataException("Worker mesh selection references undeclared native inputs."); }
            /// <summary>
            /// Finds the chunk's index in Members by reference, with a linear search over at most
            /// 256 entries. It then requires that the chunk still uses its captured voxel buffer of
            /// 4096 voxels and sits at its bit-identical captured position. A chunk outside the
            /// closure fails with MeshNeed.
            /// </summary>
            private int SelectionMember(VoxelChunk chunk)
            {
                MeshNeed(chunk != null);
                int member = -1;
                for (int i = 0; i < Members.Length; i++) if (ReferenceEquals(chunk, Members[i])) { member = i; break; }
                MeshNeed(member >= 0 && ReferenceEquals(chunk.voxels, Buffers[member]) && chunk.voxels != null && chunk.voxels.Length == 4096 && Same(chunk.position, Positions[member]));
                return member;
            }
            /// <summary>
            /// Also requires the chunk's center to be the center of the given coordinate. For
            /// example, coordinate (1, 0, -1) needs a position of (24, 8, -8).
            /// </summary>
            private void SelectionMember(VoxelChunk chunk, int x, int y, int z)
            {
                SelectionMember(chunk);
                MeshNeed(chunk.position.x == x * 16.0 + 8.0 && chunk.position.y == y * 16.0 + 8.0 && chunk.position.z == z * 16.0 + 8.0);
            }
            /// <summary>
            /// Before a mesh-selecting native call, requires that every chunk the mesher could
            /// reach belongs to the captured closure. Those are the queued job chunks between the
            /// generation and mark indices, their 26 neighbours found through the cache, and the
            /// last-fetch shortcut. The receipt is checked before and after.
            /// </summary>
            private void RequireMeshSelection()
            {
                Receipt.Require(this); Ceiling();
                // The environment must still hold the captured one-element thread array, and that
                // thread must still use the captured job array and lock. The shortcut lock must
                // also be unchanged.
                MeshNeed(ReferenceEquals(SelectionFields[5].GetValue(Environment), SelectionThreads) && SelectionThreads.Length == 1 &&
                    ReferenceEquals(SelectionThreads[0], SelectionThread) && ReferenceEquals(SelectionThread.meshJobs, SelectionJobs) &&
                    ReferenceEquals(SelectionThread.indicesUpdating, SelectionIndicesGate) && ReferenceEquals(SelectionFields[4].GetValue(Environment), SelectionShortcutGate));
                // Each boxed value read by reflection is kept in the attempt's box list. This
                // method keeps five such values, which fits the smallest box count that Create
                // allocates.
                object multithreadGeneration = SelectionFields[6].GetValue(Environment);
                Attempt.Keep(multithreadGeneration);
                object threadsRunning = SelectionFields[7].GetValue(Environment);
                Attempt.Keep(threadsRunning);
                // Multithreaded generation must be off and no mesh generation thread may be alive.
                // Only then are the ring indices read below, under the thread's indicesUpdating
                // lock.
                MeshNeed(!(bool)multithreadGeneration && !(bool)threadsRunning && (SelectionThread.meshGenerationThread == null || !SelectionThread.meshGenerationThread.IsAlive));
                lock (SelectionIndicesGate)
                {
                    int jobCount = SelectionJobs.Length, mark = SelectionThread.meshJobMeshLastIndex,
                        generation = SelectionThread.meshJobMeshDataGenerationIndex,
                        ready = SelectionThread.meshJobMeshDataGenerationReadyIndex,
                        upload = SelectionThread.meshJobMeshUploadIndex;
                    // All four ring indices must lie in [0, jobCount), and jobCount must be
                    // between 1 and 65536.
                    MeshNeed(jobCount > 0 && jobCount <= 65536 && mark >= 0 && mark < jobCount && generation >= 0 && generation < jobCount &&
                        ready >= 0 && ready < jobCount && upload >= 0 && upload < jobCount);
                    // Distances are measured forward from the upload index around the ring. For
                    // example, with jobCount 8, upload 6, ready 7, generation 1 and mark 3: ready
                    // is 1 ahead, generated is 3 and pending is 5. The rule ready ≤ generated ≤
                    // pending holds.
                    int pending = (mark - upload + jobCount) % jobCount, generated = (generation - upload + jobCount) % jobCount;
                    MeshNeed((ready - upload + jobCount) % jobCount <= generated && generated <= pending);
                    lock (SelectionShortcutGate)
                    {
                        object lastX = SelectionFields[0].GetValue(Environment), lastY = SelectionFields[1].GetValue(Environment), lastZ = SelectionFields[2].GetValue(Environment);
                        Attempt.Keep(lastX); Attempt.Keep(lastY); Attempt.Keep(lastZ);
                        int shortcutX = (int)lastX, shortcutY = (int)lastY, shortcutZ = (int)lastZ;
                        var shortcut = (VoxelChunk)SelectionFields[3].GetValue(Environment);
                        // Visits the jobs after the generation index, up to and including mark. In
                        // the example above, step = (3 - 1 + 8) % 8 = 2, so jobs 2 and 3 are
                        // checked.
                        for (int step = (mark - generation + jobCount) % jobCount, next = 1; next <= step; next++)
                        {
                            Ceiling(); VoxelChunk selected = SelectionJobs[(generation + next) % jobCount].chunk; int member = SelectionMember(selected);
                            RequireFallbackSelector(selected, member);
                            // Math.Floor of position / 16 gives the chunk coordinate, so negative
                            // positions round down. A center of -8 gives -1, not 0.
                            int selectedX = (int)Math.Floor(selected.position.x / 16.0), selectedY = (int)Math.Floor(selected.position.y / 16.0), selectedZ = (int)Math.Floor(selected.position.z / 16.0);
                            // The three loops cover the 3 × 3 × 3 block around the selected chunk,
                            // and the skip drops the center, so each of the 26 neighbours is
                            // checked once.
                            for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++) for (int oz = -1; oz <= 1; oz++)
                            {
                                if (oz == 0 && oy == 0 && ox == 0) continue; Ceiling();
                                int x = selectedX + oz, y = selectedY + oy, z = selectedZ + ox;
                                // The bounds match the field widths of the cache key: 24 bits for
                                // x and z, and 16 bits for y.
                                MeshNeed(x >= -8388608 && x <= 8388607 && y >= -32768 && y <= 32767 && z >= -8388608 && z <= 8388607);
                                // If the environment's one-entry fetch shortcut names this
                                // neighbour, the cached chunk must be the closure member at that
                                // coordinate.
                                if (x == shortcutX && y == shortcutY && z == shortcutZ && (object)shortcut != null) SelectionMember(shortcut, x, y, z);
                                // Builds the same key as Hash. A cache row is allowed to be
                                // absent, but a present row with a chunk must point at a closure
                                // member at exactly that coordinate.
                                long hash = ((x + 8388608L & 0xFFFFFF) << 40) | ((y + 32768L & 0xFFFF) << 24) | (z + 8388608L & 0xFFFFFF);
                                CachedChunk cached;
                                if (Cache.TryGetValue(hash, out cached)) { MeshNeed(cached != null); VoxelChunk neighbor = cached.chunk; if ((object)neighbor != null) SelectionMember(neighbor, x, y, z); }
                            }
                        }
                    }
                }
                Receipt.Require(this); Ceiling();
            }
            /// <summary>
            /// Requires one exact Unity version string and the World.Bootstrap assembly name. It
            /// then checks, by name, the generated iterator and closure classes behind
            /// SettlePublication, RunPublicationGuarded and RunPublicationCore, including each
            /// field's name and full type, and that each iterator method points at its class. It
            /// also checks the static delegate caches. Any difference throws NotSupportedException.
            /// </summary>
            private static void QualifyCompilerProfiles()
            {
                if (UnityEngine.Application.unityVersion != "6000.6.4f1" || typeof(NativeWorkerWorldSession).Assembly.GetName().Name != "World.Bootstrap") throw new NotSupportedException("Worker compiler artifact build unsupported.");
                CompilerProfile("IxdeZa.Bootstrap.NativeWorkerWorldSession+<SettlePublication>d__39", new[]{
                    "<>1__state|System.Int32","<>2__current|System.Object","<>l__initialThreadId|System.Int32","<>4__this|IxdeZa.Bootstrap.NativeWorkerWorldSession",
                    "admission|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationPumpAdmission",
                    "<>3__admission|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationPumpAdmission",
                    "originalAdmissionReceipt|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationAdmissionReceipt",
                    "<>3__originalAdmissionReceipt|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationAdmissionReceipt",
                    "<>8__1|IxdeZa.Bootstrap.NativeWorkerWorldSession+<>c__DisplayClass39_0",
                    "<producers>5__2|IxdeZa.Bootstrap.IxdeZaNativeProducerSettlement","<>7__wrap2|System.Collections.Generic.IEnumerator`1[[System.Object, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]"});
                CompilerProfile("IxdeZa.Bootstrap.NativeWorkerWorldSession+<>c__DisplayClass39_0", new[]{"<>4__this|IxdeZa.Bootstrap.NativeWorkerWorldSession","json|System.String"});
                CompilerProfile("IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+<RunPublicationGuarded>d__45", new[]{
                    "<>1__state|System.Int32","<>2__current|System.Object","<>l__initialThreadId|System.Int32","attachedFiniteTerrain|System.Boolean",
                    "<>3__attachedFiniteTerrain|System.Boolean","finiteTerrainPublicationV1|System.Boolean","<>3__finiteTerrainPublicationV1|System.Boolean",
                    "env|VoxelPlay.VoxelPlayEnvironment","<>3__env|VoxelPlay.VoxelPlayEnvironment","maxIterations|System.Int32","<>3__maxIterations|System.Int32",
                    "timeoutMilliseconds|System.Int32","<>3__timeoutMilliseconds|System.Int32","allowFrameYield|System.Boolean","<>3__allowFrameYield|System.Boolean",
                    "allowNonServerMode|System.Boolean","<>3__allowNonServerMode|System.Boolean","<>8__1|IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+<>c__DisplayClass45_0",
                    "completed|System.Action`1[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]",
                    "<>3__completed|System.Action`1[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]",
                    "<report>5__2|IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+PublicationReport","<started>5__3|System.Int64",
                    "<run>5__4|System.Collections.Generic.IEnumerator`1[[System.Object, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]",
                    "workerAdmission|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationPumpAdmission",
                    "<>3__workerAdmission|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationPumpAdmission",
                    "originalWorkerReceipt|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationAdmissionReceipt",
                    "<>3__originalWorkerReceipt|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationAdmissionReceipt"});
                CompilerProfile("IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+<RunPublicationCore>d__47", new[]{
                    "<>1__state|System.Int32","<>2__current|System.Object","<>l__initialThreadId|System.Int32","env|VoxelPlay.VoxelPlayEnvironment","<>3__env|VoxelPlay.VoxelPlayEnvironment",
                    "maxIterations|System.Int32","<>3__maxIterations|System.Int32","timeoutMilliseconds|System.Int32","<>3__timeoutMilliseconds|System.Int32",
                    "allowNonServerMode|System.Boolean","<>3__allowNonServerMode|System.Boolean","finiteTerrainPublicationV1|System.Boolean","<>3__finiteTerrainPublicationV1|System.Boolean",
                    "report|IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+PublicationReport","<>3__report|IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+PublicationReport",
                    "completed|System.Action`1[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]","<>3__completed|System.Action`1[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]",
                    "started|System.Int64","<>3__started|System.Int64","allowFrameYield|System.Boolean","<>3__allowFrameYield|System.Boolean",
                    "modelGuard|System.Action","<>3__modelGuard|System.Action","modelRemainingMilliseconds|System.Func`1[[System.Int64, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]",
                    "<>3__modelRemainingMilliseconds|System.Func`1[[System.Int64, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]",
                    "modelAfterNative|System.Action","<>3__modelAfterNative|System.Action","<deadline>5__2|System.Int64","<absentWaterPolicy>5__3|System.Boolean",
                    "<scope>5__4|System.Collections.Generic.List`1[[IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+ChunkIdentity, World.Bootstrap, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]]",
                    "<renderPump>5__5|System.Reflection.MethodInfo","<generateMesh>5__6|System.Reflection.MethodInfo","<updateMesh>5__7|System.Reflection.MethodInfo",
                    "<stateFailure>5__8|System.String","<meshBoundaryScope>5__9|System.Collections.Generic.HashSet`1[[VoxelPlay.VoxelChunk, VoxelPlay, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null]]",
                    "workerAdmission|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationPumpAdmission",
                    "<>3__workerAdmission|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationPumpAdmission",
                    "originalWorkerReceipt|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationAdmissionReceipt",
                    "<>3__originalWorkerReceipt|IxdeZa.Bootstrap.NativeWorkerWorldSession+PublicationAdmissionReceipt"});
                CompilerProfile("IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+<>c__DisplayClass45_0", new[]{"result|System.String"});
                CompilerMethod(typeof(NativeWorkerWorldSession), "SettlePublication", "IxdeZa.Bootstrap.NativeWorkerWorldSession+<SettlePublication>d__39");
                CompilerMethod(typeof(IxdeZaNativeLightingDrain), "RunPublicationGuarded", "IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+<RunPublicationGuarded>d__45");
                CompilerMethod(typeof(IxdeZaNativeLightingDrain), "RunPublicationCore", "IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+<RunPublicationCore>d__47");
                CompilerCache(typeof(NativeWorkerWorldSession), new[] { "<>9__39_0", "<>9__39_4", "<>9__39_5" }, new[] { typeof(Func<VoxelChunk, bool>), typeof(Func<VoxelChunk, bool>), typeof(Func<VoxelChunk, string>) });
                Type container = typeof(IxdeZaNativeLightingDrain).Assembly.GetType("IxdeZa.Bootstrap.IxdeZaNativeLightingDrain+ChunkIdentity", true);
                Type selector = typeof(Func<,>).MakeGenericType(container, typeof(VoxelChunk));
                CompilerCache(typeof(IxdeZaNativeLightingDrain), new[] { "<>9__47_0", "<>9__47_1" }, new[] { selector, selector });
                UnityEngine.Debug.Log("WORKER_PUBLICATION_COMPILER_QUALIFIED states=11/27/39 closures=2/1; maxStateInstances=6; invoice=229376");
            }
            /// <summary>
            /// Each profile entry has the form "fieldName|full type name". The class must derive
            /// from object, carry CompilerGeneratedAttribute and be nested in this assembly.
            /// Because the field count must equal the profile length, the class cannot have extra
            /// or missing fields. The profile array is cleared afterwards.
            /// </summary>
            private static void CompilerProfile(string name, string[] profile)
            {
                Type type = typeof(NativeWorkerWorldSession).Assembly.GetType(name, true);
                if (type.BaseType != typeof(object) || !type.IsDefined(typeof(CompilerGeneratedAttribute), false) || type.DeclaringType == null ||
                    type.DeclaringType.Assembly != typeof(NativeWorkerWorldSession).Assembly)
                    throw new NotSupportedException("Worker compiler type provenance changed.");
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                try
                {
                    if (fields.Length != profile.Length || fields.Length > 160 || 16L + 8L * fields.Length > 2048L)
                        throw new NotSupportedException("Worker closed compiler field count changed: " + name);
                    foreach (string item in profile)
                    {
                        int separator = item.IndexOf('|');
                        FieldInfo field = type.GetField(item.Substring(0, separator), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (field == null || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" ||
                            field.FieldType.FullName != item.Substring(separator + 1) || field.Name.Length > 128 || field.FieldType.IsPointer || field.FieldType.IsByRef)
                            throw new NotSupportedException("Worker closed compiler field changed: " + item);
                    }
                }
                finally { Array.Clear(fields, 0, fields.Length); Array.Clear(profile, 0, profile.Length); }
            }
            /// <summary>
            /// Follows IteratorStateMachineAttribute from the named method to its state class. The
            /// class must have the expected full name and be nested in the same owner type.
            /// </summary>
            private static void CompilerMethod(Type owner, string name, string stateName)
            {
                var attribute = owner.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetCustomAttribute<IteratorStateMachineAttribute>();
                if (attribute == null || attribute.StateMachineType.FullName != stateName || attribute.StateMachineType.DeclaringType != owner)
                    throw new NotSupportedException("Worker iterator method receipt changed.");
            }
            /// <summary>
            /// The owner's nested "&lt;&gt;c" class must have no instance fields. Each named static
            /// field must exist with exactly the matching delegate type. Both argument arrays are
            /// cleared afterwards.
            /// </summary>
            private static void CompilerCache(Type owner, string[] names, Type[] delegates)
            {
                Type cache = owner.Assembly.GetType(owner.FullName + "+<>c", true);
                if (cache.DeclaringType != owner || cache.BaseType != typeof(object) || !cache.IsDefined(typeof(CompilerGeneratedAttribute), false) || cache.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Length != 0)
                    throw new NotSupportedException("Worker noncapturing singleton shape changed.");
                for (int i = 0; i < names.Length; i++)
                {
                    FieldInfo field = cache.GetField(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    if (field == null || field.FieldType != delegates[i] || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo") throw new NotSupportedException("Worker cold selector cache changed: " + names[i]);
                }
                Array.Clear(names, 0, names.Length); Array.Clear(delegates, 0, delegates.Length);
            }
            /// <summary>
            /// Builds an admission for the session's closure. The order is: reserve budget, qualify
            /// reflection, bind the session and its lifecycle, fix the deadline, check upload roots
            /// and water, copy the fallback templates, bind the mesh ring, map every closure
            /// coordinate to its live pool chunk, classify fallback selectors, and finally freeze
            /// the receipt. Any failure disposes whatever already owns the reservation.
            /// </summary>
            internal static PublicationPumpAdmission Capture(NativeWorkerWorldSession session, NativeStorageBudget budget)
            {
                session.CheckActive(); if (budget == null) throw new ArgumentNullException("budget");
                // The session must be on the source path, be the active owner and be initialized,
                // with a closure of 1 to 256 coordinates.
                Need(session._templateSourceStarted && ReferenceEquals(_activeOwner, session) && session.Initialized && session.Environment != null &&
                    session._stageClosure != null && session._stageClosure.Count > 0 && session._stageClosure.Count <= 256);
                // The reservation is taken before any other work and is owned by the local
                // variable until the admission takes it.
                NativeStorageBudget.GrowingReservation payment = budget.ReserveGrowing(344160L);
                PublicationPumpAdmission admission = null;
                try
                {
                    Qualify();
                    admission = new PublicationPumpAdmission(payment)
                        { Session = session, MeshLifecycle = session.TemplateSourceMesherLifecycle, Environment = session.Environment, World = session.Environment.world,
                        Closure = session._stageClosure, Budget = budget, ProducerProfile = session._stageProducerProfile, WaterCallback = session._stageWaterCallback };
                    // Clearing the local transfers ownership of the reservation. From here on the
                    // catch block disposes the admission, not the bare reservation, so it is never
                    // released twice.
                    payment = null; Need(admission.MeshLifecycle != null); admission.MeshLifecycle.RequireBudgetOwner(); admission.MeshLifecycle.RequireFor(session, budget);
                    // End is the earlier of the session deadline and the source deadline, both as
                    // Stopwatch timestamps. Ceiling compares against this value.
                    admission.End = session._deadline.CaptureSharedExpiry(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency);
                    if (session._templateSourceDeadline != null) admission.End = Math.Min(admission.End, session._templateSourceDeadline.CaptureSharedExpiry(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency));
                    admission.PoolFI = NativeBoundaryLayout.ContextField("chunksPool", typeof(VoxelChunk[])); admission.CacheFI = NativeBoundaryLayout.ContextField("cachedChunks", typeof(Dictionary<long, CachedChunk>));
                    admission.LoadIndexFI = NativeBoundaryLayout.ContextField("chunksPoolLoadIndex", typeof(int)); admission.Payment.Add(96L);
                    admission.UploadCallbackFields = UploadDescriptors();
                    admission.RequireUploadRoots();
                    // With a producer profile, the water callback installed on the environment
                    // must be the same object captured when the stage began.
                    if (admission.ProducerProfile != null) UploadNeed(IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(admission.Environment) == (object)admission.WaterCallback);
                    admission.MeshLifecycle.PrepareWaterNoOp(admission.WaterCallback, admission.End);
                    admission.Payment.Add(123200L);
                    admission.FallbackRoots = new Voxel[3][]; admission.FallbackCopies = new Voxel[3][];
                    admission.FallbackRoots[0] = admission.Environment.emptyChunkUnderground;
                    admission.FallbackRoots[1] = admission.Environment.emptyChunkAboveTerrain;
                    admission.FallbackRoots[2] = admission.Environment.emptyChunkCaveAir;
                    // Copies each of the three 4096-voxel templates into a new private array.
                    // RequireFallback later compares the live templates with these copies.
                    for (int templateIndex = 0; templateIndex < 3; templateIndex++)
                    {
                        FallbackNeed(admission.FallbackRoots[templateIndex] != null && admission.FallbackRoots[templateIndex].Length == 4096);
                        admission.FallbackCopies[templateIndex] = new Voxel[4096];
                        for (int iteration = 0; iteration < 4096; iteration++)
                        {
                            if ((iteration & 255) == 0) admission.Ceiling();
                            admission.FallbackCopies[templateIndex][iteration] = admission.FallbackRoots[templateIndex][iteration];
                        }
                    }
                    // 2 × A(8, 8) = 2 × 96 = 192.
                    admission.Payment.Add(2L * A(8, 8));
                    admission.SelectionFields = SelectionDescriptors();
                    // Exactly one meshing thread is accepted. Its job array, lock and the shortcut
                    // lock are captured by reference for the receipt.
                    admission.SelectionThreads = (MeshingThread[])admission.SelectionFields[5].GetValue(admission.Environment);
                    Need(admission.SelectionThreads != null && admission.SelectionThreads.Length == 1 && admission.SelectionThreads[0] != null);
                    admission.SelectionThread = admission.SelectionThreads[0]; admission.SelectionJobs = admission.SelectionThread.meshJobs;
                    admission.SelectionIndicesGate = admission.SelectionThread.indicesUpdating; admission.SelectionShortcutGate = admission.SelectionFields[4].GetValue(admission.Environment);
                    Need(admission.SelectionJobs != null && admission.SelectionJobs.Length != 0 && admission.SelectionJobs.Length <= 65536 &&
                        admission.SelectionIndicesGate != null && admission.SelectionShortcutGate != null);
                    admission.Layout = NativeLightQueueLayout.Create(); admission.LayoutReceipt = new NativeLightQueueLayoutReceipt(admission.Layout);
                    int count = admission.Closure.Count;
                    // Charges twice the size of the per-member arrays. For count 3: 4 × A(8, 3) =
                    // 4 × 56 = 224, A(12, 3) = 72, A(24, 3) = 104 and A(4, 3) = 48, so graph is
                    // 448 and 896 is added. The arithmetic is checked.
                    long graph = checked(4L * A(8, count) + A(12, count) + A(24, count) + A(4, count)); admission.Payment.Add(checked(2L * graph));
                    admission.Members = new VoxelChunk[count]; admission.Coordinates = new ChunkCoord[count]; admission.Positions = new Vector3d[count];
                    admission.Buffers = new Voxel[count][]; admission.Indices = new int[count]; admission.Rows = new CachedChunk[count];
                    admission.Pool = (VoxelChunk[])admission.PoolFI.GetValue(admission.Environment);
                    admission.Cache = (Dictionary<long, CachedChunk>)admission.CacheFI.GetValue(admission.Environment);
                    // Both the cache and the closure must use default equality comparers, so
                    // lookups by key and by coordinate behave the same as in the checks here.
                    Need(admission.Pool != null && admission.Cache != null && admission.Cache.Comparer == EqualityComparer<long>.Default && admission.Closure.Comparer == EqualityComparer<ChunkCoord>.Default);
                    int member = 0;
                    // Member order follows the HashSet enumeration. The same index then links
                    // coordinate, chunk, position, buffer, pool index, cache row and selector
                    // across all arrays.
                    foreach (ChunkCoord candidate in admission.Closure)
                    {
                        admission.Ceiling(); Need(member < count); admission.Coordinates[member] = candidate;
                        Vector3d position = new Vector3d(candidate.X * 16.0 + 8.0, candidate.Y * 16.0 + 8.0, candidate.Z * 16.0 + 8.0);
                        // Every closure coordinate must already have a cache row holding a chunk.
                        // Capture does not create chunks.
                        CachedChunk row; Need(admission.Cache.TryGetValue(Hash(position), out row) && row != null && row.chunk != null);
                        VoxelChunk chunk = row.chunk;
                        admission.Members[member] = chunk; admission.Positions[member] = position; admission.Buffers[member] = chunk.voxels; admission.Indices[member] = chunk.poolIndex; admission.Rows[member] = row;
                        member++;
                    }
                    Need(member == count); admission.Payment.Add(checked(2L * A(1, count)));
                    // The generator captured here is the one RequireFallbackSelector later
                    // requires for selectors 2 to 4.
                    admission.FallbackGenerator = admission.World.terrainGenerator; admission.FallbackSelectors = new byte[count];
                    for (int i=0;i<count;i++)
                    {
                        admission.Ceiling();
                        admission.FallbackSelectors[i] = admission.ReadFallbackSelector(admission.Members[i], admission.FallbackGenerator);
                    }
                    // Binding the delegate to this instance matters: InvokeBeforeNative requires
                    // the delegate's target to be this admission.
                    admission.BeforeNative = admission.RequireBeforeNative;
                    // The receipt is created last so it snapshots the completed state. The
                    // constructor also stores itself in Receipt.
                    admission.Receipt = new PublicationAdmissionReceipt(admission);
                    return admission;
                }
                catch (Exception exception)
                {
                    // Disposes the admission if it was built, otherwise the bare reservation. If
                    // the failure came from an earlier cleanup, a NativeModelCaptureCleanup built
                    // from that failure's owner and this object is disposed instead. A failing
                    // cleanup becomes NativeModelCaptureCleanupFailure; otherwise the original
                    // exception is rethrown.
                    IDisposable retained = (IDisposable)admission ?? payment, failure = retained;
                    var modelFailure = exception as NativeModelCaptureCleanupFailure;
                    if (modelFailure != null) failure = new NativeModelCaptureCleanup(modelFailure.CleanupOwner, retained, null);
                    try { if (failure != null) failure.Dispose(); }
                    catch { throw new NativeModelCaptureCleanupFailure(failure); }
                    throw;
                }
            }
            /// <summary>
            /// Turns a chunk center into the cache key: x + 8388608 in bits 40 to 63, y + 32768 in
            /// bits 24 to 39, and z + 8388608 in bits 0 to 23. For example, center (8, 8, 8) is
            /// coordinate (0, 0, 0) and gives (8388608 &lt;&lt; 40) | (32768 &lt;&lt; 24) |
            /// 8388608. Positions that are not exact centers, NaN or out of range are rejected.
            /// </summary>
            private static long Hash(Vector3d p)
            {
                double x = Math.Floor(p.x / 16.0), y = Math.Floor(p.y / 16.0), z = Math.Floor(p.z / 16.0);
                Need(!double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z) && x >= -8388608 && x <= 8388607 && y >= -32768 && y <= 32767 && z >= -8388608 && z <= 8388607 &&
                    p.x == x * 16.0 + 8.0 && p.y == y * 16.0 + 8.0 && p.z == z * 16.0 + 8.0);
                return ((((long)x + 8388608L) & 0xFFFFFF) << 40) | ((((long)y + 32768L) & 0xFFFF) << 24) | (((long)z + 8388608L) & 0xFFFFFF);
            }
            /// <summary>
            /// Bitwise equality of all three doubles, as used by the receipt.
            /// </summary>
            private static bool Same(Vector3d a, Vector3d b) { return BitConverter.DoubleToInt64Bits(a.x) == BitConverter.DoubleToInt64Bits(b.x) && BitConverter.DoubleToInt64Bits(a.y) == BitConverter.DoubleToInt64Bits(b.y) && BitConverter.DoubleToInt64Bits(a.z) == BitConverter.DoubleToInt64Bits(b.z); }
            /// <summary>
            /// Only one attempt may be open, and never on a closed admission. Any failure is stored
            /// in Failure, so RequireNoFailure can rethrow it later on the caller's path even if a
            /// native caller swallowed it.
            /// </summary>
            internal PublicationAdmissionWork PrepareAttempt(long endTime, bool floatArgument = false, bool meshSelection = false)
            {
                Need(!Closed && Attempt == null);
                try
                {
                    if (floatArgument) RequireUploadRoots();
                    Attempt = PublicationAdmissionWork.Create(this, endTime, floatArgument, meshSelection);
                    // For float-argument calls, the mesher's managed job slot is prepared for the
                    // captured members against the admission deadline, not against endTime.
                    if (floatArgument) MeshLifecycle.PrepareManagedJobSlotAt(Members, End);
                    return Attempt;
                }
                catch (Exception failure) { Failure = failure; throw; }
            }
            /// <summary>
            /// Gate run before an admitted native call. It moves the attempt from unstarted to
            /// started, requires the original receipt, attempt and argument array with a box of the
            /// right type, and runs the receipt's BeforeNative. Depending on the flags it then
            /// checks mesh selection and fallback templates before entering job generation, checks
            /// upload roots before entering the job slot, or prepares lighting. AdmittedCalls
            /// counts only gates that passed.
            /// </summary>
            internal void InvokeBeforeNative(PublicationAdmissionWork original, object[] arguments, PublicationAdmissionReceipt originalReceipt, bool floatArgument = false, bool meshSelection = false, bool lightingOperation = false)
            {
                try
                {
                    original.Begin(); Need(ReferenceEquals(Receipt, originalReceipt) && ReferenceEquals(originalReceipt.Owner, this));
                    original.RequireArguments(arguments, floatArgument);
                    Need(ReferenceEquals(Attempt, original) && ReferenceEquals(original.Owner, this) && ReferenceEquals(original.Arguments, arguments) &&
                        arguments != null && arguments.Length == 1 && (floatArgument ? arguments[0] is float : arguments[0] is long));
                    // The delegate stored on the admission must be the one frozen in the receipt
                    // and must be bound to this instance, so a substituted callback cannot run.
                    Need(Receipt != null && ReferenceEquals(BeforeNative, Receipt.BeforeNative) && ((Delegate)Receipt.BeforeNative).Target == this);
                    Receipt.BeforeNative();
                    // RequireMeshSelection runs before RequireFallback, and both run before
                    // EnterManagedJobGenerationAt, so the lifecycle is entered only once the
                    // inputs are proven unchanged.
                    if (meshSelection) { RequireMeshSelection(); RequireFallback(); MeshLifecycle.EnterManagedJobGenerationAt(End); Ceiling(); }
                    if (floatArgument) { RequireUploadRoots(); MeshLifecycle.EnterManagedJobSlot(); Ceiling(); }
                    if (lightingOperation) original.PrepareLighting();
                    AdmittedCalls = checked(AdmittedCalls + 1);
                }
                catch (Exception failure) { Failure = failure; throw; }
            }
            /// <summary>
            /// Closes an attempt while measuring cleanup cost. It always tries both slot exit and
            /// work disposal. If both succeed, the cost completes and nothing is thrown. With no
            /// primary failure, one cleanup failure is rethrown as is and two are aggregated. With
            /// a primary failure, every failure is aggregated, the primary first.
            /// </summary>
            internal void EndAttempt(PublicationAdmissionWork work, Exception primaryFailure = null)
            {
                NativePublicationCost.Timer cost = MeshLifecycle == null ? default(NativePublicationCost.Timer) : MeshLifecycle.MeasureCost(NativePublicationCost.Cleanup);
                try
                {
                    // An ownership failure is combined with the caller's primary failure, so
                    // neither is lost.
                    try { Need(work != null && ReferenceEquals(Attempt, work) && ReferenceEquals(work.Owner, this)); }
                    catch (Exception ownerFailure) { if (primaryFailure != null) throw new AggregateException(primaryFailure, ownerFailure); throw; }
                    Exception slotFailure = null, disposeFailure = null;
                    try { MeshLifecycle.ExitManagedJobSlot(); } catch (Exception exception) { slotFailure = exception; }
                    // Attempt is cleared only if disposal succeeds, so a failed disposal leaves
                    // the attempt visible to Dispose.
                    try { work.Dispose(); Attempt = null; } catch (Exception exception) { disposeFailure = exception; }
                    if (slotFailure == null && disposeFailure == null) { cost.Complete(); return; }
                    if (primaryFailure == null && slotFailure != null && disposeFailure != null) throw new AggregateException(slotFailure, disposeFailure);
                    if (primaryFailure == null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(slotFailure ?? disposeFailure).Throw();
                    var failures = new List<Exception>(3);
                    if (primaryFailure != null) failures.Add(primaryFailure);
                    if (slotFailure != null) failures.Add(slotFailure); if (disposeFailure != null) failures.Add(disposeFailure);
                    throw new AggregateException(failures);
                }
                finally { cost.Dispose(); }
            }
            /// <summary>
            /// Rethrows the stored failure with its original stack, if there is one.
            /// </summary>
            internal void RequireNoFailure() { if (Failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(Failure).Throw(); }
            /// <summary>
            /// Runs at most once and only on the capturing thread. Any open attempt is disposed
            /// first, then every reference is dropped, and the original reservation is released
            /// last.
            /// </summary>
            public void Dispose()
            {
                if (Closed) return;
                Need(Thread == System.Threading.Thread.CurrentThread.ManagedThreadId);
                if (Attempt != null) { Attempt.Dispose(); Attempt = null; }
                UploadCallbackFields = null; FallbackRoots = FallbackCopies = null; FallbackSelectors = null; FallbackGenerator = null;
                SelectionFields = null; SelectionThreads = null; SelectionThread = null; SelectionJobs = null; SelectionIndicesGate = SelectionShortcutGate = null;
                Payment = _originalPayment; BeforeNative = null;
                Receipt = null; Members = Pool = null; Coordinates = null; Positions = null; Buffers = null; Indices = null; Rows = null; Cache = null; PoolFI = CacheFI = LoadIndexFI = null;
                Layout = null; LayoutReceipt = null; Closure = null; Environment = null; World = null; Session = null; MeshLifecycle = null; ProducerProfile = null; WaterCallback = null; Failure = null;
                if (Payment != null) { Payment.Dispose(); Payment = null; }
                Budget = null; Closed = true;
            }
        }

        /// <summary>
        /// Scratch for one admitted native call: the single boxed time argument, a growable list of
        /// kept boxed values, four root/backing/count slots and an optional lighting fixed point.
        /// Memory is charged to its own growing reservation from the owner's budget. All methods
        /// expect the creating thread, and Begin must run before Keep.
        /// </summary>
        internal sealed class PublicationAdmissionWork : IDisposable
        {
            internal readonly PublicationPumpAdmission Owner;
            private NativeStorageBudget _budget;
            private NativeStorageBudget.GrowingReservation _payment;
            private object[] _boxes; internal object[] Arguments;
            private int _cursor, _limit;
            private readonly object[] _originalArguments;
            private readonly object _originalBox;
            private readonly NativeStorageBudget.GrowingReservation _originalPayment;
            internal object[] Roots; internal Array[] Backings; internal int[] Counts;
            private NativeWorkerLightingFixedPoint _lighting, _originalLighting;
            private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            /// <summary>
            /// The end time is boxed once, as a float or a long, and stored in the one-element
            /// argument array. RequireArguments later demands these exact objects.
            /// </summary>
            private PublicationAdmissionWork(PublicationPumpAdmission owner, NativeStorageBudget.GrowingReservation payment, long endTime, bool floatArgument)
            {
                Owner = owner; _budget = owner.Budget; _payment = _originalPayment = payment; owner.Attempt = this; _originalArguments = new object[1];
                _originalBox = floatArgument ? (object)(float)endTime : endTime; _originalArguments[0] = _originalBox; Arguments = _originalArguments;
            }
            /// <summary>
            /// Reserves, for a mesh-selecting call, 608 + A(8, 10) + 320 + A(8, 1) + 32 = 608 + 112
            /// + 320 + 40 + 32 = 1112. Otherwise it reserves 608 + A(8, 5) + 160 + 40 + 32 = 912.
            /// The cursor starts at -1, so Keep fails until Begin runs.
            /// </summary>
            internal static PublicationAdmissionWork Create(
                PublicationPumpAdmission owner, long endTime, bool floatArgument = false, bool meshSelection = false)
            {
                NativeStorageBudget.GrowingReservation payment = owner.Budget.ReserveGrowing(checked(
                    608L + PublicationPumpAdmission.A(8, meshSelection ? 10 : 5) + (meshSelection ? 320L : 160L) + PublicationPumpAdmission.A(8, 1) + 32L));
                PublicationAdmissionWork work = null;
                try
                {
                    work = new PublicationAdmissionWork(owner, payment, endTime, floatArgument); payment = null; owner.Attempt = work;
                    work._boxes = new object[meshSelection ? 10 : 5]; work._limit = work._boxes.Length; work._cursor = -1;
                    work.Roots = new object[4]; work.Backings = new Array[4]; work.Counts = new int[4];
                    return work;
                }
                catch
                {
                    // Disposes the work if it was built, otherwise the bare reservation, and
                    // clears the owner's attempt only if it is this work.
                    IDisposable retained = (IDisposable)work ?? (IDisposable)owner.Attempt ?? payment;
                    try { if (retained != null) retained.Dispose(); if (owner.Attempt == work) owner.Attempt = null; }
                    catch { throw new NativeModelCaptureCleanupFailure(retained); }
                    throw;
                }
            }
            /// <summary>
            /// The caller must pass the very array and box created here. A fresh array or a reboxed
            /// value fails even if it holds an equal number.
            /// </summary>
            internal void RequireArguments(object[] arguments, bool floatArgument)
            {
                PublicationPumpAdmission.Need(ReferenceEquals(arguments, _originalArguments) && ReferenceEquals(Arguments, _originalArguments) && arguments.Length == 1 &&
                    ReferenceEquals(arguments[0], _originalBox) && (floatArgument ? _originalBox is float : _originalBox is long));
            }
            /// <summary>
            /// Extra lighting memory is added to the original reservation, which must still be
            /// owned through the same budget.
            /// </summary>
            internal void AddLightingPayment(long bytes)
            {
                _originalPayment.RequireTransferOwner(_budget); PublicationPumpAdmission.Need(ReferenceEquals(_payment, _originalPayment));
                _originalPayment.Add(bytes);
            }
            /// <summary>
            /// Accepts exactly one non-null lighting value over the work's lifetime.
            /// </summary>
            internal void KeepLighting(NativeWorkerLightingFixedPoint value)
            {
                PublicationPumpAdmission.Need(_lighting == null && _originalLighting == null && value != null);
                _lighting = _originalLighting = value;
            }
            /// <summary>
            /// Requires that no lighting value has been kept yet, then hands this work and its
            /// owner to NativeWorkerLightingFixedPoint.Create.
            /// </summary>
            internal void PrepareLighting()
            {
                PublicationPumpAdmission.Need(_lighting == null && _originalLighting == null);
                NativeWorkerLightingFixedPoint.Create(Owner, this);
            }
            internal void RequireLightingAfter()
            {
                PublicationPumpAdmission.Need(ReferenceEquals(_lighting, _originalLighting) && _originalLighting != null); _originalLighting.RequireAfter();
            }
            /// <summary>
            /// Whether the call succeeds or fails, the kept lighting operands are verified
            /// afterwards. If both fail, the two are aggregated. If only the call fails, its
            /// exception is rethrown.
            /// </summary>
            internal void InvokeLighting(MethodInfo method, VoxelPlayEnvironment environment, object[] arguments)
            {
                try { method.Invoke(environment, arguments); }
                catch (Exception primary)
                {
                    try { RequireLightingAfter(); }
                    catch (Exception lighting) { throw new AggregateException("Native lighting failed and its retained operands also failed verification.", primary, lighting); }
                    throw;
                }
                RequireLightingAfter();
            }
            /// <summary>
            /// Allowed once per work, on the creating thread. It moves the cursor from -1 to 0 and
            /// requires the reservation to be unchanged and still transferable through the budget.
            /// </summary>
            internal void Begin()
            {
                PublicationPumpAdmission.Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId && _cursor == -1 && _boxes != null);
                _cursor = 0; _originalPayment.RequireTransferOwner(_budget);
                PublicationPumpAdmission.Need(ReferenceEquals(_payment, _originalPayment));
            }
            /// <summary>
            /// Appends a boxed value. Once _limit is reached it throws, so the list must be grown
            /// through AdmitNodes before more values are kept.
            /// </summary>
            internal void Keep(object box) { PublicationPumpAdmission.Need(_boxes != null && _cursor >= 0 && _cursor < _limit); _boxes[_cursor++] = box; }
            /// <summary>
            /// Grows the box list by two slots per node and charges A(8, capacity) + 64 per node.
            /// For example, with a limit of 10 and 3 nodes, capacity becomes 16 and the charge is
            /// 160 + 192 = 352. Only the first _cursor entries are copied. A negative count throws.
            /// </summary>
            internal void AdmitNodes(int nodes)
            {
                if (nodes < 0) throw new InvalidDataException("Negative active native light queue count.");
                Owner.MeshLifecycle?.CountNodeCensus(nodes);
                int capacity = checked(_limit + 2 * nodes); _originalPayment.Add(checked(PublicationPumpAdmission.A(8, capacity) + 64L * nodes));
                var replacement = new object[capacity]; Array.Copy(_boxes, replacement, _cursor); _boxes = replacement; _limit = capacity;
            }
            /// <summary>
            /// Clears the lighting value, drops the arrays and releases the original reservation. A
            /// second call releases it again, so callers clear their reference after disposing.
            /// </summary>
            public void Dispose()
            {
                PublicationPumpAdmission.Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId);
                if (_originalLighting != null) _originalLighting.Clear();
                _lighting = _originalLighting = null;
                _boxes = Arguments = null; Roots = null; Backings = null; Counts = null;
                if (_originalPayment != null) _originalPayment.Dispose();
                _payment = null; _budget = null;
            }
        }

        /// <summary>
        /// Enumerable wrapper returned by SettlePublicationAdmitted. It owns the admission and the
        /// settlement enumerator, can be enumerated once on the creating thread, and disposes both
        /// when the inner enumerator ends or throws.
        /// </summary>
        private sealed class PublicationAdmissionRun :
            IEnumerable<object>, IEnumerator<object>
        {
            private PublicationPumpAdmission _guard;
            private IEnumerator<object> _inner;
            private object _current;
            private bool _started, _closed;
            private PublicationAdmissionReceipt _originalReceipt;
            private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            private PublicationAdmissionRun(PublicationPumpAdmission guard)
                { _guard = guard; _originalReceipt = guard.Receipt; }
            /// <summary>
            /// Captures the admission and hands it to the run before starting settlement. Clearing
            /// guard means the catch block disposes the run, which in turn owns the admission.
            /// </summary>
            internal static PublicationAdmissionRun Create(
                NativeWorkerWorldSession session, NativeStorageBudget budget)
            {
                PublicationPumpAdmission guard = null;
                PublicationAdmissionRun run = null;
                try
                {
                    guard = PublicationPumpAdmission.Capture(session, budget);
                    run = new PublicationAdmissionRun(guard);
                    guard = null;
                    IEnumerable<object> inner = session.SettlePublication(
                        run._guard, run._originalReceipt);
                    run._inner = inner.GetEnumerator();
                    return run;
                }
                catch (Exception failure)
                {
                    IDisposable retained = (IDisposable)run ?? guard;
                    var modelFailure = failure as NativeModelCaptureCleanupFailure;
                    if (modelFailure != null) retained =
                        new NativeModelCaptureCleanup(modelFailure.CleanupOwner,
                            retained, null);
                    try { if (retained != null) retained.Dispose(); }
                    catch { throw new NativeModelCaptureCleanupFailure(retained); }
                    throw;
                }
            }
            /// <summary>
            /// May be called only once. It returns the run itself, so a second enumeration throws.
            /// </summary>
            public IEnumerator<object> GetEnumerator()
            {
                PublicationPumpAdmission.Need(_thread ==
                    System.Threading.Thread.CurrentThread.ManagedThreadId && !_started && !_closed);
                _started = true; return this;
            }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
            public object Current { get { return _current; } }
            object IEnumerator.Current { get { return _current; } }
            /// <summary>
            /// When the inner sequence ends, or throws, the run disposes itself, releasing the
            /// admission before control returns to the caller.
            /// </summary>
            public bool MoveNext()
            {
                PublicationPumpAdmission.Need(_thread ==
                    System.Threading.Thread.CurrentThread.ManagedThreadId && !_closed &&
                    _started && _inner != null);
                try
                {
                    if (_inner.MoveNext()) { _current = _inner.Current; return true; }
                    Dispose(); return false;
                }
                catch
                {
                    try { Dispose(); }
                    catch { throw new NativeModelCaptureCleanupFailure(this); }
                    throw;
                }
            }
            public void Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// The inner enumerator is disposed before the admission, so the settlement's own
            /// cleanup still runs while the admission is open.
            /// </summary>
            public void Dispose()
            {
                PublicationPumpAdmission.Need(_thread == System.Threading.Thread.CurrentThread.ManagedThreadId);
                if (_closed) return;
                if (_inner != null) { _inner.Dispose(); _inner = null; }
                _current = null; _originalReceipt = null;
                if (_guard != null) { _guard.Dispose(); _guard = null; }
                _closed = true;
            }
        }

        /// <summary>
        /// Stage state for the Prepare path. It is set once and is never reset by this class.
        /// </summary>
        private bool _prepareAttempted;
        private NativeRequest _stageEnvelope;
        private NativePrepareRequest _stageRequest;
        private NativeStageReceipt _preparedStage;
        private NativeWorkerPublicationObserver _stagePublication;
        private VoxelAuthoredTreeRuntime _stageTreeOwner;
        private VoxelPlay4ChunkCodec _stageCodec;
        private NativeArrivalValidationContext _stageArrivalContext;
        /// <summary>
        /// Closure shared by both paths: Prepare copies it from the request, and
        /// DeclareTemplateV2ReadClosure builds it from read targets. Its presence marks the
        /// lifetime as already claimed.
        /// </summary>
        private HashSet<ChunkCoord> _stageClosure;
        private IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile _stageProducerProfile;
        private Delegate _stageWaterCallback;
        private VoxelChunkCreationRequestEvent _stageAdmissionGuard;
        private string _stageAdmissionFailure;
        private bool _templateReceiptStarted;
        private NativeTemplatePreparationV2 _templateReceiptPreparation;
        private IDisposable _templateReceiptMetadata;
        private ReceiptPhysicalObservation _templateReceiptPhysical;
        /// <summary>
        /// State for the source path. _templateSourceVerified is set only after published images
        /// are verified, and is cleared by any failing RequireCurrentTemplateSource.
        /// </summary>
        private bool _templateSourceStarted, _templateSourceVerified;
        private NativeDeadline _templateSourceDeadline;
        private NativePublicationProfile _templateSourceProfile;
        private NativeTemplateWorkerSourceImagesV2 _templateSourceInput;
        private NativeTemplateWorkerSourceImportV2 _templateSourceImport;
        private NativeChunkHash[] _templateSourceRows;
        private IDisposable _templateSourceMetadata;
        private NativeWorkerMesherLifecycle _templateSourceMesherLifecycle;
        private NativeWorkerTransactionLoop _transactionLoop;
        private Dictionary<ChunkCoord, Hash256> _transactionBaseline;
        private NativeStageWitness _transactionWitness;
        private bool _transactionAdmissionFaulted;
        private NativeTemplateSessionIdentityV2 _templateV2Identity;
        private NativeFrozenRecipe _templateV2Recipe;
        /// <summary>
        /// Publication under a worker pump admission, used only by the source path.
        /// </summary>
        private IEnumerable<object> SettlePublicationAdmitted(NativeStorageBudget budget)
        {
            return PublicationAdmissionRun.Create(this, budget);
        }
        /// <summary>
        /// Returns the stage receipt only when TryObserveStage succeeds; otherwise null.
        /// </summary>
        internal NativeStageReceipt Stage { get { NativeStageReceipt stage; string failure; return TryObserveStage(out stage, out failure) ? stage : null; } }
        /// <summary>
        /// Outer wrapper on the owning thread. If the inner run does not finish, whether from an
        /// exception or from the caller disposing early, the prepared stage is dropped and the
        /// session is disposed.
        /// </summary>
        internal IEnumerator Prepare(NativeRequest envelope)
        {
            RequireThread();
            var completed = false;
            try
            {
                using (var run = PrepareCore(envelope))
                while (run.MoveNext()) yield return run.Current;
                completed = true;
            }
            finally
            {
                if (!completed) { _preparedStage = null; Dispose(); }
            }
        }
        /// <summary>
        /// Prepare in order: claim a fresh lifetime, validate the envelope and frozen inputs,
        /// initialize the world, generate the closure in declared order, settle publication,
        /// capture generated images, restore overlays and settle again if needed, capture restored
        /// images, probe arrival and build the witness, then validate the receipt. While this runs,
        /// chunk creation outside the closure throws.
        /// </summary>
        private IEnumerator<object> PrepareCore(NativeRequest envelope)
        {
            CheckActive();
            if (_prepareAttempted || _started || _templateSourceStarted || _templateReceiptStarted)
                throw new InvalidOperationException("Prepare requires one fresh owned native lifetime.");
            _prepareAttempted = true;
            // Only a Prepare envelope with sequence 0 whose body is a NativePrepareRequest is
            // accepted, and its session digest and epoch must match the request identity.
            var request = envelope != null && envelope.Kind == NativeRequestKind.Prepare && envelope.TransactionSequence == 0UL ? envelope.Body as NativePrepareRequest : null;
            if (request == null || envelope.SessionDigest != request.Identity.SessionDigest || envelope.Epoch != request.Identity.Epoch)
                throw new InvalidDataException("Prepare requires its original session-bound envelope.");
            _stageEnvelope = envelope; _stageRequest = request;
            // Copied so later changes to the request's list do not alter the closure.
            _stageClosure = new HashSet<ChunkCoord>(request.Closure);
            _builder.RequireMatchingFrozenContent(request.Identity, request.Recipe);
            RequireStageInputs();
            _stageArrivalContext = IxdeZaNativeArrivalProfiles.CreateValidationContext(request.Arrival, _builder.Active.Content, _builder.RuntimeBindings.VoxelBindings);
            _stageCodec = new VoxelPlay4ChunkCodec(_builder.Active.Content, _builder.RuntimeBindings.VoxelBindings, _builder.RuntimeBindings.PropertyBindings);
            foreach (var overlay in request.SavedOverlays)
            {
                CheckActive();
                _stageCodec.RequireKnownStableKeys(overlay.StablePayload);
            }
            CheckActive();
            var initialize = Initialize(request.Identity, request.Recipe);
            try
            {
                while (initialize.MoveNext()) { yield return initialize.Current; CheckActive(); }
            }
            finally { (initialize as IDisposable)?.Dispose(); }
            // The water callback is captured only with a producer profile. RequireScope and the
            // admission compare the live callback with it.
            _stageProducerProfile = _builder.CreateProducerProfile(Environment);
            if (_stageProducerProfile != null) _stageWaterCallback = IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(Environment);
            RequireStageInputs(); RequireLiveTreeOwner(); CheckPublicationInputs();
            // Any chunk creation outside the closure throws from inside native code. The finally
            // block removes the handler on every exit.
            Environment.OnChunkAfterCreate += RequireCreatedChunkInClosure;
            try
            {
                foreach (var coordinate in request.GenerationOrder)
                {
                    CheckActive();
                    var position = Center(coordinate);
                    Environment.ChunkCheckArea(position, Vector3.zero, false);
                    var chunk = Environment.GetChunk(position, false);
                    // If the first check does not populate the chunk, one unpopulated fetch and a
                    // second area check are tried before failing.
                    if (chunk == null || !chunk.isPopulated) { Environment.GetChunkUnpopulated(position); Environment.ChunkCheckArea(position, Vector3.zero, false); chunk = Environment.GetChunk(position, false); }
                    if (chunk == null || !chunk.isPopulated) throw new InvalidDataException("Native generation did not populate " + coordinate);
                    RequireScope(false);
                    yield return null;
                }
                foreach (object current in SettlePublication())
                    yield return current;
                _stagePublication = new NativeWorkerPublicationObserver(Environment, request.Closure, _stageProducerProfile != null, _stageProducerProfile);
                IxdeZaNativeLightingDrain.PublicationReport report;
                RequirePublication(out report);
                var generated = CaptureImages(report);
                RestoreDeclaredOverlays();
                // A second settlement runs only if some overlay targets a closure coordinate,
                // because RestoreDeclaredOverlays returns early otherwise.
                if (request.SavedOverlays.Any(row => _stageClosure.Contains(row.Coordinate)))
                    foreach (object current in SettlePublication())
                        yield return current;
                RequirePublication(out report);
                var restored = CaptureImages(report);
                NativeWorkerArrivalProbe.Evidence arrival; string failure;
                if (!NativeWorkerArrivalProbe.TryCapture(Environment, _stageCodec, request.Closure, _stageProducerProfile != null, request.Arrival, out arrival, out failure, _stageProducerProfile))
                    throw new InvalidDataException("Native arrival did not settle: " + failure);
                RequirePublication(out report);
                var witness = CaptureWitness(report);
                var receipt = new NativeStageReceipt(request.Identity.SessionDigest, envelope.RequestSequence, request.RequestDigest, request.Recipe.Digest, request.OverlaySetDigest,
                    request.Closure, generated, restored, witness, arrival.Arrival);
                // The receipt is stored in _preparedStage only after validation succeeds and the
                // session is still active.
                var validation = NativeStageReceiptValidator.Validate(envelope, receipt, _stageArrivalContext);
                if (!validation.IsSuccess) throw new InvalidDataException("Native stage receipt rejected: " + validation.Message);
                CheckActive();
                _preparedStage = receipt;
            }
            finally
            {
                if (Environment != null) Environment.OnChunkAfterCreate -= RequireCreatedChunkInClosure;
            }
        }

        internal bool TryObserveStage(out NativeStageReceipt stage, out string failure)
        { return TryObserveStage(out stage, out failure, null); }
        /// <summary>
        /// Accepts only the two allowlisted pack and preset pairs with a matching runtime profile.
        /// The requested digests must equal the builder's protected digests, and the publication
        /// profile must match the loaded world's attenuation, with global illumination on and a
        /// no-light value of 0.
        /// </summary>
        private void RequireStageInputs()
        {
            if ((_builder.Pack != IxdeZaBuiltInPack.FiniteCubeTerrain || _builder.Recipe.PresetKey != BuiltInWorldPackIds.BasicWorldGeneration) &&
                (_builder.Pack != IxdeZaBuiltInPack.IsekaiTiledTerrain || _builder.Recipe.PresetKey != BuiltInWorldPackIds.IsekaiWorldGeneration) ||
                _stageRequest.Identity.RuntimeProfile != _builder.RuntimeProfile) throw new NotSupportedException("This preparation path requires its own allowlisted protected finite profile.");
            if (_stageRequest.Identity.PolicyDigest != _builder.ProtectedPolicyDigest ||
                _stageRequest.Identity.GeometryDigest != _builder.ProtectedGeometryDigest ||
                _stageRequest.Identity.ColumnDigest != _builder.ProtectedColumnDigest)
                throw new InvalidDataException("Requested policy, geometry or columns differ from own frozen protected inputs.");
            var world = IxdeZaWorldSelection.LoadWorld(_builder.Pack, _builder.Recipe.PresetKey);
            var profile = _stageRequest.PublicationProfile;
            if (world == null || profile.ProfileKey != _builder.RuntimeProfile || !profile.GlobalIllumination ||
                profile.LightSunAttenuation != world.lightSunAttenuation || profile.LightSunAttenUnderground != world.lightSunAttenUnderground || profile.NoLightValue != 0)
                throw new InvalidDataException("Publication inputs differ from the own finite terrain profile.");
        }
        /// <summary>
        /// Exactly one path must be active: a Prepare request without source staging, or source
        /// staging with a V2 identity and no Prepare request.
        /// </summary>
        private NativeSessionIdentity RequirePublicationIdentity()
        {
            if (_stageRequest != null && !_templateSourceStarted) return _stageRequest.Identity;
            if (_stageRequest == null && _templateSourceStarted && _templateV2Identity != null) return _templateV2Identity.WorldContext;
            throw new InvalidDataException("Native publication has no single admitted execution identity.");
        }
        private void CheckPublicationInputs()
        {
            RequirePublicationIdentity();
            var profile = _stageRequest != null ? _stageRequest.PublicationProfile : (_templateSourceStarted ? _templateSourceProfile : null);
            if (profile == null) throw new InvalidDataException("Native publication has no admitted own profile.");
            // The environment must be disabled and in server mode, with its lighting settings
            // equal to the admitted profile.
            if (Environment.enabled || !Environment.serverMode || Environment.globalIllumination != profile.GlobalIllumination ||
                Environment.world.lightSunAttenuation != profile.LightSunAttenuation ||
                Environment.world.lightSunAttenUnderground != profile.LightSunAttenUnderground ||
                Environment.noLightValue != profile.NoLightValue)
                throw new InvalidDataException("Actual native publication inputs differ from the admitted own profile.");
        }
        /// <summary>
        /// The tree runtime must exist and must be the same object on every call after the first.
        /// It must be healthy, own the native tree callbacks, have finished initialization and
        /// match the protected digests, and the world seed must equal the identity's seed.
        /// </summary>
        private void RequireLiveTreeOwner()
        {
            var identity = RequirePublicationIdentity();
            VoxelAuthoredTreeRuntime runtime;
            if (!VoxelAuthoredTreeRuntime.TryGet(Environment, out runtime) || (_stageTreeOwner != null && !ReferenceEquals(runtime, _stageTreeOwner))) throw new InvalidOperationException("Protected native callback owner is absent or changed.");
            runtime.RequireHealthy();
            IxdeZaWorldSelection.RequireOwnedNativeTreeCallbacks(Environment, _builder.Pack, runtime);
            if (!runtime.IsNativeInitializationComplete || Hash256.Parse(runtime.ProfileIdentity) != _builder.ProtectedPolicyDigest ||
                Hash256.Parse(runtime.Inputs.Geometry.ConfigHash) != _builder.ProtectedGeometryDigest ||
                Hash256.Parse(runtime.Inputs.Columns.ConfigHash) != _builder.ProtectedColumnDigest || (uint)Environment.world.seed != identity.GenerationProvenance.Seed)
                throw new InvalidDataException("Actual callback, seed or protected source inputs differ from the frozen profile.");
            _stageTreeOwner = runtime;
        }
        /// <summary>
        /// A chunk center is coordinate × 16 + 8 on each axis. For example, (-1, 2, 0) becomes (-8,
        /// 40, 8).
        /// </summary>
        private static Vector3d Center(ChunkCoord coordinate) { return new Vector3d(coordinate.X * 16.0 + 8.0, coordinate.Y * 16.0 + 8.0, coordinate.Z * 16.0 + 8.0); }
        /// <summary>
        /// The reverse of Center. It floors position / 16, so -8 maps back to -1, then requires the
        /// chunk to sit exactly on that center.
        /// </summary>
        private static ChunkCoord Coordinate(VoxelChunk chunk)
        {
            if (chunk == null) throw new InvalidDataException("Native chunk is unavailable.");
            var coordinate = new ChunkCoord((int)Math.Floor(chunk.position.x / 16.0), (int)Math.Floor(chunk.position.y / 16.0), (int)Math.Floor(chunk.position.z / 16.0));
            var expected = Center(coordinate);
            if (chunk.position.x != expected.x || chunk.position.y != expected.y || chunk.position.z != expected.z)
                throw new InvalidDataException("Native chunk center is not aligned to its stable coordinate.");
            return coordinate;
        }
        internal static ChunkCoord? NeighborCoordinate(VoxelChunk neighbor)
        {
            if (neighbor == null) return null;
            return Coordinate(neighbor);
        }
        private void RequireCreatedChunkInClosure(VoxelChunk chunk) { if (!_stageClosure.Contains(Coordinate(chunk))) throw new InvalidDataException("Native generation attempted to create a chunk outside the declared closure."); }
        /// <summary>
        /// Installs RequireAdmittedChunk as the only chunk-creation request handler. An existing
        /// guard or any other subscriber is rejected first.
        /// </summary>
        private void InstallStageAdmissionGuard()
        {
            if (_stageClosure == null) return;
            if (_stageAdmissionGuard != null || ReadStageAdmissionCallback() != null) RejectStageAdmission("Native chunk admission already has an unexpected owner.");
            _stageAdmissionGuard = RequireAdmittedChunk;
            Environment.OnChunkCreationRequest += _stageAdmissionGuard;
        }
        /// <summary>
        /// Reads the private event field directly, so the invocation list can be compared with the
        /// installed guard.
        /// </summary>
        private Delegate ReadStageAdmissionCallback()
        {
            var field = typeof(VoxelPlayEnvironment).GetField("OnChunkCreationRequest", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) throw new InvalidDataException("The version-locked native chunk admission seam is absent.");
            return field.GetValue(Environment) as Delegate;
        }
        /// <summary>
        /// A recorded failure is rethrown on every later call. Save loading or dynamic loading is
        /// rejected, and so is any change to the handler list.
        /// </summary>
        private void RequireStageAdmissionGuard()
        {
            if (_stageAdmissionFailure != null) throw new InvalidDataException(_stageAdmissionFailure);
            if (Environment.loadSavedGame || Environment.enableDynamicLoad || Environment.saveFileSupportsDynamicLoad)
                RejectStageAdmission("Native save loading is outside the protected worker profile.");
            if (_stageAdmissionGuard == null || !Equals(ReadStageAdmissionCallback(), _stageAdmissionGuard))
                RejectStageAdmission("The exact native chunk admission owner changed.");
        }
        /// <summary>
        /// Only the first failure message is kept, so later checks report the original cause. Each
        /// rejection also drops the prepared stage.
        /// </summary>
        private void RejectStageAdmission(string failure)
        {
            if (_stageAdmissionFailure == null) _stageAdmissionFailure = failure;
            _preparedStage = null;
            throw new InvalidDataException(_stageAdmissionFailure);
        }
        private void RemoveStageAdmissionGuard()
        {
            if (_stageAdmissionGuard == null) return;
            Environment.OnChunkCreationRequest -= _stageAdmissionGuard;
            _stageAdmissionGuard = null;
        }
        /// <summary>
        /// Checks the guard, inputs, producer profile and water callback, then the live chunks.
        /// They must number at most the closure size and at most 256, all be populated and
        /// distinct, and all lie in the closure, with maxChunks still 3000. When full is true,
        /// every closure chunk must be present.
        /// </summary>
        private void RequireScope(bool full)
        {
            RequireStageAdmissionGuard();
            CheckPublicationInputs();
            if (_stageProducerProfile != null) _stageProducerProfile.Capture();
            if (_stageProducerProfile != null && !Equals(_stageWaterCallback, IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(Environment))) throw new InvalidDataException("The exact own water-seam callback changed after initialization.");
            var chunks = Environment.GetChunks(ChunkModifiedFilter.Anyone);
            if (Environment.maxChunks != 3000 || chunks.Count > _stageClosure.Count || chunks.Count > 256 ||
                chunks.Any(chunk => chunk == null || !chunk.isPopulated || !_stageClosure.Contains(Coordinate(chunk))) ||
                chunks.Distinct().Count() != chunks.Count || (full && chunks.Count != _stageClosure.Count))
                throw new InvalidDataException("Native scope differs from the declared closure or pool limit.");
        }
        /// <summary>
        /// Milliseconds left before the earlier deadline, floored and capped at 30000. For example,
        /// 1234.7 ms gives 1234, 45000 gives 30000, and 0.4 gives 0, which throws.
        /// </summary>
        private int PhaseMilliseconds()
        {
            CheckActive();
            double remaining = _deadline.Remaining.TotalMilliseconds;
            if (_templateSourceDeadline != null) remaining = Math.Min(remaining, _templateSourceDeadline.Remaining.TotalMilliseconds);
            CheckActive();
            int timeout = (int)Math.Min(30000.0, Math.Floor(remaining));
            if (timeout <= 0) throw new TimeoutException("Native stage deadline expired.");
            return timeout;
        }
        /// <summary>
        /// Settles one publication round across frames. Producers are pumped until complete, then
        /// the loop waits until no chunk renders this frame. Lighting is drained, then publication
        /// queues are run, and the JSON reports are parsed. Scope, liveness and tree ownership are
        /// re-checked between yields. When an admission is passed, the worker-admitted variants
        /// run, and its stored failure is rethrown after each phase.
        /// </summary>
        private IEnumerable<object> SettlePublication(
            PublicationPumpAdmission admission = null,
            PublicationAdmissionReceipt originalAdmissionReceipt = null)
        {
            RequireScope(true);
            RequireLiveTreeOwner();
            // The producer deadline is in seconds of realtimeSinceStartup, so a 30000 ms phase
            // budget adds 30 seconds.
            using (var producers = new IxdeZaNativeProducerSettlement(Environment, Time.realtimeSinceStartup + PhaseMilliseconds() / 1000f, _ => { CheckActive(); RequireScope(false); }, _stageProducerProfile))
            {
                while (!producers.Completed)
                {
                    CheckActive(); producers.PumpSlice(); RequireScope(true); yield return null;
                }
                producers.RequireComplete();
            }
            CheckActive(); RequireScope(true); RequireLiveTreeOwner();
            // Waits while any chunk's renderingFrame equals the current frame.
            while (Environment.GetChunks(ChunkModifiedFilter.Anyone).Any(chunk => chunk.renderingFrame == Time.frameCount)) { CheckActive(); RequireScope(true); RequireLiveTreeOwner(); yield return null; }
            if (_templateSourceMesherLifecycle != null) _templateSourceMesherLifecycle
                .BeginLightingWitnessEntry();
            // initialTimeout records the timeout given to the lighting drain, so a rejection can
            // report it.
            int initialTimeout = 0;
            string lightingJson = admission == null ?
                IxdeZaNativeLightingDrain.RunWithExpectedWaterSeamPolicy(Environment,
                    4096, initialTimeout = PhaseMilliseconds(),
                    "CapturedScopeRedrawV1", false, _stageProducerProfile != null, null) :
                IxdeZaNativeLightingDrain.RunWithWorkerPumpAdmission(Environment, 4096,
                    initialTimeout = PhaseMilliseconds(), "CapturedScopeRedrawV1",
                    false, _stageProducerProfile != null, admission,
                    originalAdmissionReceipt);
            if (admission != null) admission.RequireNoFailure();
            var lighting = JsonUtility.FromJson<IxdeZaNativeLightingDrain.Report>(lightingJson);
            CheckActive(); RequireScope(true);
            // A missing or incomplete lighting report is recorded on the mesher lifecycle before
            // throwing.
            if (lighting == null || !lighting.completed)
            {
                if (_templateSourceMesherLifecycle != null)
                    _templateSourceMesherLifecycle.CaptureLightingRejection(
                        lighting, initialTimeout);
                throw new InvalidDataException("Native lighting failed: " + (lighting == null ? null : lighting.failure));
            }
            string json = null;
            var publication = admission == null ? (_stageProducerProfile == null ?
                IxdeZaNativeLightingDrain.RunFiniteTerrainPublicationV1AcrossFrames(
                    Environment, 4096, PhaseMilliseconds(), value => json = value) :
                IxdeZaNativeLightingDrain.RunFiniteTerrainAttachedPublicationV1AcrossFrames(
                    Environment, 4096, PhaseMilliseconds(), value => json = value)) :
                IxdeZaNativeLightingDrain.RunFiniteTerrainWorkerPublicationAcrossFrames(
                    Environment, 4096, PhaseMilliseconds(), value => json = value,
                    _stageProducerProfile != null, admission, originalAdmissionReceipt);
            foreach (var current in publication) { CheckActive(); RequireScope(true); RequireLiveTreeOwner(); yield return current; }
            CheckActive(); RequireScope(true); RequireLiveTreeOwner();
            if (admission != null) admission.RequireNoFailure();
            var report = JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(json);
            // Success requires a completed report with outcome "publication-queues-drained".
            // Otherwise the exception lists the queue counters and every chunk still flagged for
            // light, mesh, queue or edit work.
            if (report == null || !report.completed || report.outcome != "publication-queues-drained")
            {
                if (_templateSourceMesherLifecycle != null)
                    _templateSourceMesherLifecycle.CapturePublicationRejection(report);
                throw new InvalidDataException("Native publication failed: " + (report == null ? null : report.failure) + "; queues=" + (report == null ? "missing" : JsonUtility.ToJson(report.after)) +
                    "; residual=" + string.Join("|", Environment.GetChunks(ChunkModifiedFilter.Anyone).Where(chunk => chunk.needsLightmapRebuild || chunk.needsMeshRebuild || chunk.inqueue || chunk.userEditPending || chunk.userEditAwaitingUpload)
                        .Select(chunk => Coordinate(chunk) + ":light=" + chunk.needsLightmapRebuild + ",mesh=" + chunk.needsMeshRebuild + ",queued=" + chunk.inqueue + ",render=" + chunk.renderState + ",edit=" + chunk.userEditPending + ",upload=" + chunk.userEditAwaitingUpload).ToArray()));
            }
        }
        /// <summary>
        /// The stage observer must confirm a settled publication after scope and tree checks.
        /// </summary>
        private void RequirePublication(out IxdeZaNativeLightingDrain.PublicationReport report)
        {
            RequireScope(true); RequireLiveTreeOwner();
            string failure;
            if (!_stagePublication.TryCapture(out report, out failure))
                throw new InvalidDataException("Native stage publication is not settled: " + failure);
        }
        /// <summary>
        /// Builds one image per closure coordinate in request order. Each image holds the six
        /// neighbour coordinates (null where a link is absent), the mesh revisions from the report,
        /// live flags including voxel 4095's light values, and the encoded payload with its hash. A
        /// closure chunk missing from the report's mesh rows throws KeyNotFoundException.
        /// </summary>
        private NativeChunkImage[] CaptureImages(IxdeZaNativeLightingDrain.PublicationReport report)
        {
            var meshes = report.latestMeshObservation.scopeChunks.ToDictionary(row => new ChunkCoord(row.x, row.y, row.z));
            return _stageRequest.Closure.Select(coordinate =>
            {
                var chunk = Environment.GetChunk(Center(coordinate), false);
                var topology = new NativeChunkTopology(coordinate, NeighborCoordinate(chunk.top), NeighborCoordinate(chunk.bottom), NeighborCoordinate(chunk.left), NeighborCoordinate(chunk.right), NeighborCoordinate(chunk.forward), NeighborCoordinate(chunk.back));
                var mesh = meshes[coordinate];
                var corner = chunk.voxels[4095];
                var live = new NativeLiveChunkObservation(chunk.isPopulated, chunk.isAboveSurface, false, chunk.lightmapIsClear, corner.light, corner.torchLight, chunk.needsLightmapRebuild, chunk.needsMeshRebuild, chunk.inqueue, (byte)chunk.renderState, chunk.ignoreFrustum, chunk.renderingFrame, chunk.visibleInFrustum, chunk.frustumCheckIteration, mesh.requestedRevision, mesh.appliedRevision, chunk.userEditPending, chunk.userEditAwaitingUpload);
                byte[] payload = _stageCodec.Encode(chunk);
                return new NativeChunkImage(coordinate, payload, Hash256.Compute(payload), topology, live);
            }).ToArray();
        }
        /// <summary>
        /// Collects 20 producer, queue, mesh and water counters in the fixed order of
        /// NativeStageCounterKind. A different enum size throws. The callback identity hash covers
        /// the profile identity, the dispatcher method and both legacy callbacks.
        /// </summary>
        private NativeStageWitness CaptureWitness(IxdeZaNativeLightingDrain.PublicationReport report)
        {
            RequireLiveTreeOwner();
            var producer = _stageProducerProfile?.Capture() ?? IxdeZaNativeProducerSettlement.Capture(Environment); var queue = report.after;
            var counts = new long[] { producer.trees, producer.vegetation, producer.deferredVegetation, producer.deferredWriteTargets, producer.deferredCreateQueue, producer.deferredReadyQueue,
                producer.detailPending, producer.detailProducerWork, producer.detailPublicationPending, queue.pendingLightmaps, queue.renderQueue, queue.meshQueue,
                queue.sunRemoval, queue.sunSpread, queue.torchRemoval, queue.torchSpread, queue.waterSources, report.latestMeshObservation.updatedChunks.Count,
                report.latestMeshObservation.activeJobs.Count, report.finalWaterSeam.pendingCount };
            var kinds = Enum.GetValues(typeof(NativeStageCounterKind)).Cast<NativeStageCounterKind>().ToArray();
            if (counts.Length != kinds.Length) throw new InvalidDataException("Native stage counter inventory changed.");
            var dispatcher = _stageTreeOwner.Dispatcher.Method; var callback = Hash256.Compute(Encoding.UTF8.GetBytes("ixdeza.native-protected-tree-callbacks.v1\n" + _stageTreeOwner.ProfileIdentity + "\n" + dispatcher.DeclaringType.FullName + "." + dispatcher.Name + "\nlegacy-before=" + CallbackIdentity(_stageTreeOwner.LegacyBefore) + "\nlegacy-after=" + CallbackIdentity(_stageTreeOwner.LegacyAfter) + "\n"));
            return checked(new NativeStageWitness(kinds.Select((kind, index) => new NativeStageCounter(kind, counts[index])), producer.detailBusy, producer.detailFaulted, producer.detailUnknownLifecycle, callback, Hash256.Parse(_stageTreeOwner.ProfileIdentity), Hash256.Parse(_stageTreeOwner.Inputs.Geometry.ConfigHash), Hash256.Parse(_stageTreeOwner.Inputs.Columns.ConfigHash), (ulong)_stageTreeOwner.AllowedTrees, (ulong)_stageTreeOwner.AuthoredVetoes, (ulong)_stageTreeOwner.LegacyVetoes, Thread.CurrentThread.ManagedThreadId, Time.frameCount, true, true, (ulong)unchecked((uint)Environment.world.seed)));
        }
        private static string CallbackIdentity(Delegate callback) { return callback == null ? "absent" : callback.Method.DeclaringType.FullName + "." + callback.Method.Name; }
        /// <summary>
        /// Restores saved overlays for closure coordinates as one prepared mutation: prepare,
        /// apply, create the completion seal, re-check, then accept. If acceptance has started, a
        /// failure quarantines the seal. Before that, the seal and the prepared mutation are
        /// disposed. Without matching overlays nothing happens.
        /// </summary>
        private void RestoreDeclaredOverlays()
        {
            var restores = _stageRequest.SavedOverlays.Where(row => _stageClosure.Contains(row.Coordinate))
                .Select(row => new ChunkSnapshotRestoreData(row.Coordinate, row.StablePayload)).ToArray();
            if (restores.Length == 0) return;
            CheckActive(); RequireScope(true); RequireLiveTreeOwner();
            IPreparedVoxelMutation prepared = null;
            IVoxelMutationCompletionSeal sealed_ = null;
            var acceptanceStarted = false;
            try
            {
                var result = Backend.TryPrepareSnapshotRestore(restores, out prepared);
                if (!result.IsSuccess || !(prepared is ISealableVoxelMutation sealable))
                    throw new InvalidDataException("Native overlay preparation rejected: " + result.Message);
                var applied = prepared.Apply();
                if (!applied.IsSuccess)
                    throw new InvalidDataException("Native overlay apply rejected: " + applied.Message);
                sealed_ = sealable.PrepareCompletion();
                if (sealed_ == null)
                    throw new InvalidOperationException("Native overlay returned no completion seal.");
                CheckActive(); RequireScope(true); RequireLiveTreeOwner();
                acceptanceStarted = true;
                sealed_.Accept();
                sealed_.Dispose();
                prepared.Dispose();
            }
            catch
            {
                if (acceptanceStarted) { if (sealed_ != null) sealed_.Quarantine(); }
                else try { if (sealed_ != null) sealed_.Dispose(); } finally { if (prepared != null) prepared.Dispose(); }
                throw;
            }
        }
        /// <summary>
        /// Compares the decoded receipt's physical read facts with the live source world through a
        /// short-lived observation paid from 1024 budget bytes. The finally block disposes the
        /// observation on success and failure alike, so none stays retained afterwards.
        /// </summary>
        private void CompareTemplateReceiptPhysicalFacts(NativeStorageBudget budget)
        {
            RequireCurrentTemplateSource();
            if (_templateReceiptPhysical != null)
                throw new InvalidOperationException("A receipt observation is already retained.");
            IDisposable metadata;
            if (!budget.TryReserve(1024L, out metadata))
                throw new InvalidOperationException("Receipt physical observation metadata capacity exhausted.");
            try
            {
                _templateReceiptPhysical = new ReceiptPhysicalObservation(this, metadata);
                metadata = null;
                _templateReceiptPhysical.Bind(budget);
                _templateReceiptPhysical.Compare(_templateReceiptPreparation);
            }
            finally
            {
                if (metadata != null) metadata.Dispose();
                if (_templateReceiptPhysical != null) { _templateReceiptPhysical.Dispose(); _templateReceiptPhysical = null; }
            }
        }
        /// <summary>
        /// Read view over the live source world's physical occupancy. Each callback re-checks the
        /// source publication before reading and again after, so a read cannot succeed across a
        /// change in the source.
        /// </summary>
        private sealed class ReceiptPhysicalObservation : IDisposable
        {
            private NativeWorkerWorldSession _session;
            private VoxelPlay4Backend _backend;
            private VoxelPlay4AttachmentOccupancy _physical;
            private IVoxelTemplateReadView _view;
            private IDisposable _metadata;
            internal ReceiptPhysicalObservation(NativeWorkerWorldSession session, IDisposable metadata) { _session = session; _backend = session.Backend; _metadata = metadata; }
            internal void Bind(NativeStorageBudget budget)
            {
                _session.RequireCurrentTemplateSource();
                _physical = VoxelPlay4AttachmentOccupancy.ForPaidWorkerPhysical(_session.Environment, Current, budget);
                _view = _backend.BindTemplateOccupancy(Read, BeginBatch);
                RequireContent();
            }
            private bool Current()
            {
                _session.RequireCurrentTemplateSource();
                return true;
            }
            private bool? Read(VoxelAddress address)
            {
                _session.RequireCurrentTemplateSource();
                var value = _physical.ReadPhysical(address);
                _session.RequireCurrentTemplateSource();
                return value;
            }
            private IDisposable BeginBatch()
            {
                _session.RequireCurrentTemplateSource();
                IDisposable batch = _physical.BeginTemplateReadBatch();
                try
                {
                    _session.RequireCurrentTemplateSource();
                    var checkedBatch = new CheckedBatch(this, batch);
                    batch = null;
                    return checkedBatch;
                }
                finally { if (batch != null) batch.Dispose(); }
            }
            private void RequireContent()
            {
                _session.RequireCurrentTemplateSource();
                if (!ReferenceEquals(_view.Content, _session._builder.Active.Content))
                    throw new InvalidDataException("Receipt physical observer changed its own frozen registry.");
            }
            internal void Compare(NativeTemplatePreparationV2 preparation)
            {
                RequireContent();
                var comparison = preparation.ReadFacts.ComparePhysicalValues(_view);
                RequireContent();
                if (comparison != VoxelTemplatePlanStatus.Supported)
                    throw new InvalidDataException("Worker source physical read facts differ from the decoded receipt: " + comparison);
            }
            /// <summary>
            /// Releases the view before the occupancy and frees the metadata last. Repeated calls
            /// do nothing.
            /// </summary>
            public void Dispose()
            {
                if (_view != null) { _backend.ReleaseTemplateOccupancy(_view); _view = null; }
                if (_physical != null) { _physical.DisposePaidWorkerPhysical(); _physical = null; }
                _backend = null; _session = null;
                if (_metadata != null) { _metadata.Dispose(); _metadata = null; }
            }
            /// <summary>
            /// Wraps a read batch so that closing it re-checks the source. It closes at most once.
            /// </summary>
            private sealed class CheckedBatch : IDisposable
            {
                private ReceiptPhysicalObservation _owner;
                private IDisposable _batch;
                internal CheckedBatch(ReceiptPhysicalObservation owner, IDisposable batch) { _owner = owner; _batch = batch; }
                public void Dispose()
                {
                    if (_batch == null) return;
                    _batch.Dispose(); _batch = null;
                    ReceiptPhysicalObservation owner = _owner; _owner = null;
                    owner._session.RequireCurrentTemplateSource();
                }
            }
        }
        /// <summary>
        /// A receipt stage needs a lifetime where nothing has started and no closure has been
        /// declared.
        /// </summary>
        private void RequireFreshTemplateReceipt()
        {
            CheckActive();
            if (_templateReceiptStarted || _templateSourceStarted || _started || _prepareAttempted ||
                _templateV2Identity != null || _stageClosure != null) throw new InvalidOperationException("Source receipt staging requires one fresh unconsumed native lifetime.");
        }
        internal NativeWorkerMesherLifecycle TemplateSourceMesherLifecycle
            { get { return _templateSourceMesherLifecycle; } }
        /// <summary>
        /// A source stage needs a V2 identity and closure already declared, with nothing started.
        /// </summary>
        private void RequireFreshTemplateSource()
        {
            CheckActive();
            if (_templateSourceStarted || _started || _prepareAttempted || _templateV2Identity == null || _stageClosure == null)
                throw new InvalidOperationException("Source staging requires one fresh predeclared V2 native lifetime.");
        }
        /// <summary>
        /// The source must be started, verified and imported, with an observer and rows. Live
        /// scope, publication and published read images are re-checked. Any failure clears the
        /// verified flag, so later checks fail until staging runs again.
        /// </summary>
        internal void RequireCurrentTemplateSource()
        {
            try
            {
                CheckActive();
                if (!_templateSourceStarted || !_templateSourceVerified || _templateSourceImport == null || _stagePublication == null || _templateSourceRows == null)
                    throw new InvalidOperationException("Native source publication has not been verified.");
                RequireLiveTreeOwner(); RequireScope(true);
                string failure; IxdeZaNativeLightingDrain.PublicationReport report;
                if (!_stagePublication.TryCapture(out report, out failure))
                    throw new InvalidDataException("Native source publication withdrew: " + failure);
                _templateSourceImport.VerifyPublishedReadImages();
                CheckActive();
            }
            catch { _templateSourceVerified = false; throw; }
        }
        /// <summary>
        /// Releases source resources after native teardown. The mesher lifecycle and the import
        /// each require the retirement proof to confirm retirement first. The order is mesher,
        /// observation, stage references, import, input, preparation, metadata, rows, then source
        /// metadata.
        /// </summary>
        private void ReleaseTemplateSourceAfterDestruction()
        {
            if (_templateSourceMesherLifecycle != null)
            {
                if (_retirementProof == null) throw new InvalidOperationException("Mesher lifecycle has no native retirement proof.");
                _retirementProof.RequireRetired(Environment);
                _templateSourceMesherLifecycle.ReleaseAfterRetirement();
                _templateSourceMesherLifecycle = null;
            }
            if (_templateReceiptPhysical != null)
            {
                _templateReceiptPhysical.Dispose();
                _templateReceiptPhysical = null;
            }
            if (_templateSourceStarted) { _stagePublication = null; _stageProducerProfile = null; _stageTreeOwner = null; _stageWaterCallback = null; }
            if (_templateSourceImport != null)
            {
                if (_retirementProof == null) throw new InvalidOperationException("Source residency has no observed native retirement proof.");
                _retirementProof.RequireRetired(Environment);
                _templateSourceImport.Retire(_retirementProof); _templateSourceImport = null;
            }
            if (_templateSourceInput != null) { _templateSourceInput.Dispose(); _templateSourceInput = null; }
            if (_templateReceiptPreparation != null)
            {
                _templateReceiptPreparation.Dispose();
                _templateReceiptPreparation = null;
            }
            if (_templateReceiptMetadata != null)
            {
                _templateReceiptMetadata.Dispose();
                _templateReceiptMetadata = null;
            }
            if (_templateSourceRows != null) Array.Clear(_templateSourceRows, 0, _templateSourceRows.Length);
            _templateSourceRows = null; _templateSourceVerified = false;
            if (_templateSourceMetadata != null) { _templateSourceMetadata.Dispose(); _templateSourceMetadata = null; }
            _templateSourceProfile = null; _templateSourceDeadline = null;
        }
        internal bool TransactionFaulted { get { return _transactionAdmissionFaulted || (_transactionLoop != null && _transactionLoop.IsFaulted); } }
        /// <summary>
        /// Before a mutation, requires complete producers, tree counters equal to the witness, a
        /// baseline covering exactly the closure, and each resident image hashing to its baseline
        /// value. The deadline is checked before and after each image.
        /// </summary>
        private void RequireTransactionBaseline(NativeDeadline deadline)
        {
            CheckActive(); RequireStageInputs(); RequireLiveTreeOwner(); RequireScope(true); CheckActive();
            var producer = _stageProducerProfile?.Capture() ?? IxdeZaNativeProducerSettlement.Capture(Environment);
            if (!IxdeZaNativeProducerSettlement.IsComplete(producer) || _stageTreeOwner.AllowedTrees != (long)_transactionWitness.AllowedTrees || _stageTreeOwner.AuthoredVetoes != (long)_transactionWitness.AuthoredVetoes || _stageTreeOwner.LegacyVetoes != (long)_transactionWitness.LegacyVetoes)
                throw new InvalidDataException("Native mutation baseline producer observations changed.");
            if (_transactionBaseline.Count != _stageClosure.Count || !_stageClosure.SetEquals(_transactionBaseline.Keys))
                throw new InvalidDataException("Native mutation baseline differs from the full owned closure.");
            foreach (var expected in _transactionBaseline)
            {
                if (deadline != null && deadline.IsExpired) throw new TimeoutException("Native mutation baseline deadline expired.");
                var image = Environment.GetChunk(Center(expected.Key), false);
                if (Hash256.Compute(_stageCodec.Encode(image)) != expected.Value)
                    throw new InvalidDataException("A full resident native image changed outside the accepted mutation baseline.");
                if (deadline != null && deadline.IsExpired) throw new TimeoutException("Native mutation baseline deadline expired.");
            }
        }
        /// <summary>
        /// Declares the V2 read closure before startup. There must be 1 to 256 targets, each
        /// non-null with a nonzero payload hash and a unique coordinate. The counts are re-read
        /// after the loop, so a list that changes during declaration is rejected.
        /// </summary>
        internal void DeclareTemplateV2ReadClosure(
            NativeTemplateSessionIdentityV2 identity, NativeFrozenRecipe recipe,
            IReadOnlyList<NativeChunkHash> readTargets)
        {
            CheckActive();
            if (_started || _prepareAttempted || _stageClosure != null || _templateV2Identity != null)
                throw new InvalidOperationException("A V2 worker closure must precede one fresh native startup.");
            int count = readTargets == null ? 0 : readTargets.Count;
            if (identity == null || recipe == null || count == 0 || count > 256)
                throw new ArgumentException("V2 worker requires bounded nonempty ReadTargets.");
            _builder.RequireMatchingTemplateFrozenContext(identity.WorldContext, recipe);
            var closure = new HashSet<ChunkCoord>();
            for (int index = 0; index < count; index++)
            {
                var expected = readTargets[index];
                if (expected == null || expected.PayloadHash.IsZero || !closure.Add(expected.Coordinate))
                    throw new ArgumentException("V2 worker ReadTargets contain a duplicate or invalid image.");
            }
            if (readTargets.Count != count || closure.Count != count)
                throw new ArgumentException("V2 worker ReadTargets changed during declaration.");
            _templateV2Identity = identity; _templateV2Recipe = recipe; _stageClosure = closure;
        }
        /// <summary>
        /// Decodes a received source, copies its images, declares the closure from the decoded read
        /// targets, and runs StageTemplateSource. It then compares physical facts against the
        /// receipt. If the stage started but was not verified, the session is disposed, and its
        /// resources are released if that closed it.
        /// </summary>
        internal IEnumerator StageTemplateReceipt(
            NativeTemplateSessionIdentityV2 identity,
            NativeTemplateSourceExchangeV2.Received received,
            NativeStorageBudget budget)
        {
            RequireFreshTemplateReceipt();
            if (identity == null || received == null || budget == null) throw new ArgumentNullException();
            _builder.RequireMatchingTemplateFrozenContext(identity.WorldContext, _builder.Recipe);
            // Obtains the deadline from the received exchange. The fresh-lifetime check runs again
            // before and after the metadata reservation.
            var deadline = received.RequireDecodeContext(identity, budget);
            IDisposable metadata;
            RequireFreshTemplateReceipt();
            if (!budget.TryReserve(1024L, out metadata))
                throw new InvalidOperationException("Source receipt job metadata capacity exhausted.");
            NativeTemplateWorkerSourceImagesV2 input = null;
            var started = false; var verified = false;
            try
            {
                RequireFreshTemplateReceipt();
                _templateReceiptMetadata = metadata; metadata = null;
                _templateSourceDeadline = deadline;
                _templateReceiptStarted = true; started = true;
                _templateReceiptPreparation =
                    received.DecodePreparation(identity, _builder.Active.Content, budget, _cancellation);
                CheckActive();
                input = received.CopySourceImages(identity, budget, _cancellation);
                CheckActive();
                DeclareTemplateV2ReadClosure(identity, _builder.Recipe,
                    _templateReceiptPreparation.Intent.ReadTargets);
                var source = StageTemplateSource(input, _templateReceiptPreparation.Intent.ReadTargets, budget, deadline);
                try
                {
                    while (source.MoveNext()) yield return source.Current;
                }
                finally { (source as IDisposable)?.Dispose(); }
                input.Dispose(); input = null;
                RequireCurrentTemplateSource();
                CompareTemplateReceiptPhysicalFacts(budget);
                RequireCurrentTemplateSource();
                verified = true;
            }
            finally
            {
                if (input != null) input.Dispose();
                received = null;
                identity = null;
                budget = null;
                if (metadata != null) metadata.Dispose();
                if (started && !verified)
                {
                    _templateSourceVerified = false; Dispose();
                    if (Closed) ReleaseTemplateSourceAfterDestruction();
                }
            }
        }
        /// <summary>
        /// Imports source images into a fresh world. It validates the ordered inventory,
        /// initializes the world, prepares the mesher, populates each target and settles
        /// publication. It then applies the import and settles again before verifying the published
        /// read images. On failure, reservations not yet owned are freed, and a started stage
        /// disposes the session.
        /// </summary>
        internal IEnumerator StageTemplateSource(NativeTemplateWorkerSourceImagesV2 input, IReadOnlyList<NativeChunkHash> expected, NativeStorageBudget budget, NativeDeadline originalDeadline)
        {
            RequireFreshTemplateSource();
            if (input == null || expected == null || budget == null || originalDeadline == null) throw new ArgumentNullException();
            input.RequireContext(budget, originalDeadline);
            int count = expected.Count;
            if (count == 0 || count > 256 || count != input.Count || count != _stageClosure.Count) throw new InvalidDataException("Source staging requires its exact declared bounded closure.");
            var reservation = budget.ReserveGrowing(checked(2048L + count * 96L));
            var started = false; var verified = false; NativeChunkHash[] rows = null;
            try
            {
                rows = new NativeChunkHash[count];
                for (int index = 0; index < count; index++)
                {
                    var expectedRead = expected[index]; var actual = input.HashAt(index);
                    // Coordinates must strictly increase, by CompareTo, and each input hash must
                    // equal the expected coordinate and payload hash at the same index.
                    if (expectedRead == null || expectedRead.PayloadHash.IsZero || !_stageClosure.Contains(expectedRead.Coordinate) || (index != 0 && rows[index - 1].Coordinate.CompareTo(expectedRead.Coordinate) >= 0) || actual.Coordinate != expectedRead.Coordinate || actual.PayloadHash != expectedRead.PayloadHash) throw new InvalidDataException("Source staging changed its ordered read inventory.");
                    rows[index] = new NativeChunkHash(expectedRead.Coordinate, expectedRead.PayloadHash);
                }
                if (expected.Count != count) throw new InvalidDataException("Source staging inventory changed during admission.");
                _builder.RequireMatchingTemplateFrozenContext(_templateV2Identity.WorldContext, _templateV2Recipe);
                var world = IxdeZaWorldSelection.LoadWorld(_builder.Pack, _builder.Recipe.PresetKey);
                if (world == null) throw new InvalidDataException("The own source publication profile is absent.");
                var profile = new NativePublicationProfile(_builder.RuntimeProfile, true, world.lightSunAttenuation, world.lightSunAttenUnderground, 0);
                RequireFreshTemplateSource();
                // From here the reservation belongs to _templateSourceMetadata, which is later
                // passed to the mesher lifecycle, and started marks the session as consumed.
                _templateSourceRows = rows; _templateSourceProfile = profile; _templateSourceMetadata = reservation; reservation = null;
                _templateSourceDeadline = originalDeadline;
                _templateSourceStarted = true; started = true;
                _templateSourceInput = input.Take(budget, originalDeadline);
                CheckActive();
                var environment = Initialize(_templateV2Identity.WorldContext, _templateV2Recipe);
                try
                {
                    while (environment.MoveNext()) yield return environment.Current;
                }
                finally { (environment as IDisposable)?.Dispose(); }
                CheckActive();
                _templateSourceMesherLifecycle = NativeWorkerMesherLifecycle.Prepare(
                    this, budget, (NativeStorageBudget.GrowingReservation)_templateSourceMetadata,
                    _stageClosure, originalDeadline);
                _templateSourceMesherLifecycle.Register();
                _templateSourceMesherLifecycle.EnsureGreedyScratch();
                _stageProducerProfile = _builder.CreateProducerProfile(Environment);
                if (_stageProducerProfile != null) _stageWaterCallback = IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(Environment);
                VoxelAuthoredTreeRuntime.TryGet(Environment, out _stageTreeOwner);
                RequireLiveTreeOwner(); RequireScope(false);
                foreach (var expectedRead in rows)
                {
                    CheckActive();
                    var position = Center(expectedRead.Coordinate);
                    Environment.ChunkCheckArea(position, Vector3.zero, false);
                    var image = Environment.GetChunk(position, false);
                    if (image == null || !image.isPopulated) { Environment.GetChunkUnpopulated(position); Environment.ChunkCheckArea(position, Vector3.zero, false); image = Environment.GetChunk(position, false); }
                    if (image == null || !image.isPopulated) throw new InvalidDataException("Source target was not populated: " + expectedRead.Coordinate);
                    CheckActive(); RequireScope(false);
                    yield return null;
                }
                // The first settlement publishes the generated world. The second, after Apply and
                // BeginPublication, publishes the imported images before they are verified.
                foreach (object current in SettlePublicationAdmitted(budget))
                    yield return current;
                _stagePublication = new NativeWorkerPublicationObserver(Environment, _stageClosure, _stageProducerProfile != null, _stageProducerProfile);
                IxdeZaNativeLightingDrain.PublicationReport publicationReport;
                RequirePublication(out publicationReport);
                _templateSourceImport = Backend.PrepareClosedSourceImportV2(_templateSourceInput, rows, budget, originalDeadline);
                _templateSourceInput.Dispose(); _templateSourceInput = null;
                CheckActive(); RequireScope(true); RequireLiveTreeOwner();
                var importApply = _templateSourceImport.Apply();
                if (!importApply.IsSuccess) throw new InvalidOperationException("Source import Apply failed: " + importApply.Message);
                CheckActive(); _templateSourceImport.BeginPublication(); CheckActive();
                yield return null;
                CheckActive();
                foreach (object current in SettlePublicationAdmitted(budget))
                    yield return current;
                RequirePublication(out publicationReport); CheckActive(); _templateSourceImport.VerifyPublishedReadImages();
                _templateSourceVerified = true; RequireCurrentTemplateSource(); verified = true;
            }
            finally
            {
                if (!verified)
                {
                    // Rows are cleared here only if they were never handed to _templateSourceRows.
                    if (rows != null && !started) Array.Clear(rows, 0, rows.Length);
                    rows = null; input = null; expected = null;
                    if (reservation != null) reservation.Dispose();
                    if (started)
                    {
                        _templateSourceVerified = false; Dispose();
                        if (Closed) ReleaseTemplateSourceAfterDestruction();
                    }
                }
            }
        }

        internal NativeWorkerWorldSession(NativeWorkerStageBuilder builder, NativeDeadline deadline, CancellationToken cancellation = default(CancellationToken))
        { _builder = builder ?? throw new ArgumentNullException("builder"); _deadline = deadline ?? throw new ArgumentNullException("deadline"); _cancellation = cancellation; _ownerThread = Thread.CurrentThread.ManagedThreadId; }
        internal VoxelPlayEnvironment Environment { get; private set; }
        internal VoxelPlay4Backend Backend { get; private set; }
        internal bool Initialized { get; private set; }
        internal bool Closed { get; private set; }
        /// <summary>
        /// Process-wide owner slot. It is set in InitializeCore and cleared only by Close or
        /// Dispose once closing completes.
        /// </summary>
        private static NativeWorkerWorldSession _activeOwner;
        private readonly NativeWorkerStageBuilder _builder;
        private readonly NativeDeadline _deadline;
        private readonly CancellationToken _cancellation;
        private readonly int _ownerThread;
        private GameObject _host;
        private WorldDefinition _ownedWorld;
        private VoxelPlayTerrainGenerator _ownedGenerator;
        private bool _started, _shutdownRequested, _nativeInitializationStarted;
        private Exception _teardownFailure;
        private bool _nativeJoinObserved;
        internal bool NativeWorkersJoined { get { return _nativeJoinObserved; } }
        private NativeWorkerRetirementProof _retirementProof;
        /// <summary>
        /// Available only after a completed Close with an observed join. The proof is re-checked
        /// against the environment before it is returned.
        /// </summary>
        internal NativeWorkerRetirementProof RequireRetirementProof()
        {
            RequireThread(); RequireNoTeardownFailure();
            if (!Closed || !_nativeJoinObserved || _retirementProof == null)
                throw new InvalidOperationException("Native retirement proof requires successful observed join and completed Close.");
            _retirementProof.RequireRetired(Environment);
            return _retirementProof;
        }
        /// <summary>
        /// The occupancy's liveness check is evaluated again on each use, so it fails once the
        /// session shuts down, loses ownership or loses source verification.
        /// </summary>
        internal VoxelPlay4AttachmentOccupancy CreateTemplatePhysicalOccupancy()
        {
            RequireThread();
            if (_templateSourceStarted) RequireCurrentTemplateSource();
            if (!Initialized || Closed || _shutdownRequested || _templateSourceStarted && !_templateSourceVerified || Environment == null || Backend == null || !ReferenceEquals(_activeOwner, this)) throw new InvalidOperationException("A live initialized native worker owner is required for physical occupancy.");
            var ownedEnvironment = Environment;
            return VoxelPlay4AttachmentOccupancy.ForWorkerPhysical(ownedEnvironment, () =>
                Initialized && !Closed && !_shutdownRequested && (!_templateSourceStarted || _templateSourceVerified) &&
                Environment != null && Backend != null && ReferenceEquals(_activeOwner, this));
        }
        /// <summary>
        /// If initialization does not finish, for example through an exception or early disposal,
        /// the session is disposed.
        /// </summary>
        internal IEnumerator Initialize(NativeSessionIdentity identity, NativeFrozenRecipe recipe)
        {
            RequireThread();
            var completed=false;
            try
            {
                using(var run=InitializeCore(identity,recipe))
                    while(run.MoveNext()) yield return run.Current;
                completed=true;
            }
            finally
            {
                if(!completed) Dispose();
            }
        }
        private IEnumerator<object> InitializeCore(NativeSessionIdentity identity, NativeFrozenRecipe recipe)
        {
            CheckActive(); if (_started) throw new InvalidOperationException("A native session may initialize only one fresh owner.");
            if (_templateReceiptStarted && !_templateSourceStarted) throw new InvalidOperationException("Receipt decode cannot initialize native state before source-stage admission.");
            if (_templateV2Identity != null)
            {
                if (!ReferenceEquals(identity, _templateV2Identity.WorldContext) || !ReferenceEquals(recipe, _templateV2Recipe) || _stageClosure == null)
                    throw new InvalidOperationException("Fresh V2 worker startup changed its declared world context or closure.");
            }
            if (_templateV2Identity != null) _builder.RequireMatchingTemplateFrozenContext(identity, recipe);
            else _builder.RequireMatchingFrozenContent(identity, recipe);
            // Refuses to start while another owner is registered or any VoxelPlayEnvironment
            // exists, including inactive ones.
            if (_activeOwner != null || UnityEngine.Object.FindObjectsByType<VoxelPlayEnvironment>(FindObjectsInactive.Include).Length != 0)
                throw new InvalidOperationException("The previous native owner must finish Close before a fresh owner starts.");
            _started = true; _activeOwner = this;
            // The host is created inactive so the environment is fully configured before
            // activation runs its startup.
            _host = new GameObject("IxdeZa owned native worker world"); _host.SetActive(false);
            var cameraObject=new GameObject("Owned native camera"); cameraObject.transform.SetParent(_host.transform,false);
            var camera=cameraObject.AddComponent<Camera>();
            var lightObject=new GameObject("Owned native directional light"); lightObject.transform.SetParent(_host.transform,false);
            var light=lightObject.AddComponent<Light>(); light.type=LightType.Directional;
            Environment = _host.AddComponent<VoxelPlayEnvironment>();
            InstallStageAdmissionGuard();
            Environment.world = IxdeZaWorldSelection.CreatePreparedWorld(_builder.Pack, _builder.Active, identity.GenerationProvenance, false, _builder.Bindings);
            _ownedWorld = Environment.world; _ownedGenerator = _ownedWorld.terrainGenerator;
            IxdeZaWorldSelection.CompleteWorldPreparation(Environment, _builder.Pack);
            Environment.UICanvasPrefab=null;
            Environment.inputControllerPCPrefab=null; Environment.inputControllerMobilePrefab=null; Environment.cameraMain=camera;
            // Delayed initialization, server mode, no saves or dynamic loading, single-threaded
            // generation and maxChunks 3000 are the settings that RequireScope and the mesh checks
            // later demand.
            Environment.delayedInitialization=true;
            Environment.serverMode=true; Environment.loadSavedGame=false; Environment.enableDynamicLoad=false;
            Environment.enableClouds=false; Environment.enableTrees=true; Environment.enableVegetation=true;
            Environment.enableOres=true; Environment.enableDetailGenerators=true; Environment.multiThreadGeneration=false;
            Environment.maxChunks=3000; Environment.prewarmChunksInEditor=3000; Environment.distanceAnchor=_host.transform;
            // SuspendAutomaticStreaming disables the environment as soon as it initializes and
            // unsubscribes itself, so CheckPublicationInputs finds it disabled.
            _host.SetActive(true); Environment.OnInitialized += SuspendAutomaticStreaming;
            _nativeInitializationStarted = true;
            VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(Environment, false);
            // Waits frame by frame until the environment reports initialized, re-checking that the
            // session is still active.
            while (!Environment.initialized) { CheckActive(); yield return null; }
            CheckActive();
            VoxelAuthoredTreeRuntime runtime;
            if (VoxelAuthoredTreeRuntime.TryGet(Environment, out runtime)) runtime.RequireHealthy();
            Backend = new VoxelPlay4Backend(Environment, _builder.Active.Content, _builder.RuntimeBindings.VoxelBindings, _builder.RuntimeBindings.PropertyBindings);
            if (!Backend.IsReady) throw new InvalidOperationException(Backend.ReadinessMessage);
            Initialized = true;
        }
        private void SuspendAutomaticStreaming()
        { RequireThread(); Environment.OnInitialized -= SuspendAutomaticStreaming; Environment.enabled = false; }
        private void RequireThread() { if (Thread.CurrentThread.ManagedThreadId != _ownerThread) throw new InvalidOperationException("Native world lifecycle must remain on its authority thread."); }
        /// <summary>
        /// Disposes, requires an observed native join if native startup began, waits frames until
        /// Unity has destroyed the host, world and generator, and then releases source resources
        /// and gives up ownership. A teardown failure is stored and blocks every later lifecycle
        /// call.
        /// </summary>
        internal IEnumerator Close()
        {
            RequireThread(); RequireNoTeardownFailure(); if (Closed) yield break; Dispose();
            if (_nativeInitializationStarted && !_nativeJoinObserved)
            {
                _teardownFailure = new InvalidOperationException("Native owner disappeared without an observed native join.");
                RequireNoTeardownFailure();
            }
            // A reference test is used first, then Unity's overloaded comparison, which becomes
            // true once destruction completes.
            if ((object)_host != null) { yield return null; while (_host != null || _ownedWorld != null || _ownedGenerator != null) yield return null; }
            try { ReleaseTemplateSourceAfterDestruction(); }
            catch (Exception failure) { _teardownFailure = failure; throw; }
            if (ReferenceEquals(_activeOwner, this)) _activeOwner = null; Closed = true;
        }
        /// <summary>
        /// Runs once. If the collider check fails, the session is marked shut down with the failure
        /// stored. Otherwise it shuts down the environment with an observed proof, removes the
        /// admission guard, and destroys the host even if shutdown fails.
        /// </summary>
        public void Dispose()
        {
            RequireThread(); RequireNoTeardownFailure(); if (_shutdownRequested) return;
            try
            {
                if (_templateSourceMesherLifecycle != null)
                    _templateSourceMesherLifecycle.RequireSafeColliderDisposal();
            }
            catch (Exception failure) { _shutdownRequested = true; Initialized = false; _teardownFailure = failure; throw; }
            _shutdownRequested = true; Initialized = false;
            try
            {
                if (Environment != null)
                {
                    Environment.OnInitialized -= SuspendAutomaticStreaming;
                    _retirementProof = VoxelPlay4SceneLifecycle
                        .ShutdownBeforeSceneUnloadWithObservedProof(
                            Environment, () => { _nativeJoinObserved = true; });
                    RemoveStageAdmissionGuard();
                }
            }
            catch (Exception failure) { _teardownFailure = failure; throw; }
            finally { if (_host != null) UnityEngine.Object.Destroy(_host); }
            // A reference test, true only when no host was ever created. In that case closing can
            // finish here. Otherwise Close must wait frames for the destruction to complete.
            if ((object)_host == null)
            {
                try { ReleaseTemplateSourceAfterDestruction(); }
                catch (Exception failure) { _teardownFailure = failure; throw; }
                if (ReferenceEquals(_activeOwner, this)) _activeOwner = null; Closed = true;
            }
        }
        /// <summary>
        /// Once teardown has failed, every lifecycle call throws with the stored cause.
        /// </summary>
        private void RequireNoTeardownFailure()
        {
            if (_teardownFailure != null)
                throw new InvalidOperationException("Native teardown failed; retire this process instead of rebinding its owner.", _teardownFailure);
        }
    }
}
