/*
 * Captures a verified snapshot of a VoxelPlay environment's voxel-definition table, its reflected
 * light-intensity lookup and the pack's voxel binding catalog, and later checks that none of it
 * has changed. Capture copies the live references, values and per-slot flags into a source, and
 * freezes every source field into a receipt. Scan recomputes all of this under one deadline.
 * Passive views are prepaid loans that each allow six rescans. Work objects hold the boxed version
 * reads, two per credit. A separate helper maps an explicit vertical growth step to a chunk
 * coordinate and voxel index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Exact active-definition emission-value source for one or more aligned complete chunks.</summary>
    internal sealed class NativeEmissionLookupSource : IDisposable
    {
        internal VoxelPlayEnvironment Environment;
        internal WorldDefinition World;
        internal IxdeZaPackRuntimeBindings Bindings;
        internal FrozenContentRegistry Content;
        internal NativeStorageBudget Budget;
        internal NativeDeadline Deadline;
        internal long End;
        /// <summary>
        /// Fresh object per capture, so a receipt matches only the source instance it was built
        /// from.
        /// </summary>
        internal object Identity;
        /// <summary>
        /// Growing reservation owned by the source once Capture has run; it is grown for every
        /// array and copied key before allocation.
        /// </summary>
        internal NativeStorageBudget.GrowingReservation Payment;
        internal VoxelDefinition[] Table;
        internal VoxelDefinition[] Definitions;
        internal int[] Indices;
        internal byte[] Emissions;
        internal byte[] Lookup;
        /// <summary>
        /// Clone of Lookup's contents at capture; Lookup keeps the live array reference, so Scan
        /// can detect both replacement and in-place edits.
        /// </summary>
        internal byte[] Snapshot;
        internal int LookupVersion;
        internal int DefinitionVersion;
        internal int Count;
        /// <summary>
        /// Per-slot status: 0 means a single VoxelType binding at a consistent index; 1 is a true
        /// null and 2 a destroyed definition; any other value is a set of bits 2 to 5, so it is at
        /// least 4 and never equals 1 or 2.
        /// </summary>
        internal byte[] Kinds;
        /// <summary>
        /// Content key of the slot's only binding, or null when the slot is null, destroyed or not
        /// bound exactly once.
        /// </summary>
        internal string[] Keys;
        internal FieldInfo LookupFI;
        internal FieldInfo LookupVersionFI;
        internal FieldInfo DefinitionVersionFI;
        internal NativeEmissionLookupReceipt Receipt;
        internal bool Retired;
        internal bool Closed;
        internal NativeWorkerRetirementProof Proof;
        /// <summary>
        /// Number of live passive views; Dispose and RetireSource both refuse while it is nonzero.
        /// </summary>
        internal int Loans;
        /// <summary>
        /// Capturing thread; Scan, retirement and Dispose all require this same thread.
        /// </summary>
        internal readonly int Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        internal IReadOnlyList<VoxelPlay4Binding> Catalog;
        internal VoxelPlay4Binding[] CatalogSnapshot;
        private NativeEmissionLookupReceipt _originalReceipt;
        /// <summary>
        /// Initial reservation taken before anything is allocated; Capture later grows this same
        /// reservation for the arrays.
        /// </summary>
        internal const long Metadata = 32832L;

        /// <summary>
        /// Single failure point for every identity and value check, so any mismatch surfaces as the
        /// same InvalidOperationException.
        /// </summary>
        internal static void Need(bool condition)
        {
            if (!condition) throw new InvalidOperationException("Emission LUT physical source identity/value changed.");
        }

        /// <summary>
        /// Pins the field layout of the four helper types. Each type adds 16 plus 8 per declared
        /// field to a base of 32, so the 76 expected fields give 32 + 4*16 + 8*76 = 704.
        /// </summary>
        internal static void Qualify()
        {
            int fields = 0; long metadata = 32;
            foreach (Type type in new Type[] { typeof(NativeEmissionLookupSource), typeof(NativeEmissionLookupReceipt), typeof(NativeEmissionLookupPassive), typeof(NativeEmissionLookupWork) })
            {
                FieldInfo[] fs = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                try
                {
                    fields += fs.Length;
                    metadata += 16 + (long)8 * fs.Length;
                    // Only runtime field descriptors with short names are accepted, and any
                    // value-type field must be int, long or bool.
                    foreach (FieldInfo f in fs)
                        if (f.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || f.Name.Length > 64 || f.FieldType.IsPointer || (f.FieldType.IsValueType && f.FieldType != typeof(int) && f.FieldType != typeof(long) && f.FieldType != typeof(bool))) throw new NotSupportedException("Emission source helper field shape unsupported.");
                }
                finally { Array.Clear(fs, 0, fs.Length); }
            }
            // The binding stride must be 16 bytes because Capture charges the catalog snapshot at
            // 16 bytes per entry.
            if (fields != 76 || metadata != 704 || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<VoxelPlay4Binding>() != 16) throw new NotSupportedException("Emission source exact metadata/typed binding stride changed.");
        }
        /// <summary>
        /// Resolves a private VoxelPlayEnvironment instance field by exact name, declaring type and
        /// field type, and throws rather than returning a look-alike.
        /// </summary>
        private static FieldInfo Field(string name, Type type)
        {
            FieldInfo f = typeof(VoxelPlayEnvironment).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null || f.DeclaringType != typeof(VoxelPlayEnvironment) || f.Name != name || f.FieldType != type || f.IsStatic || f.GetType().FullName != "System.Reflection.RuntimeFieldInfo") throw new NotSupportedException("Emission source native descriptor unsupported.");
            return f;
        }
        /// <summary>
        /// Fails fast on bad context, then copies state and recomputes every slot's flags. It
        /// returns only after a full Scan of the fresh capture has passed.
        /// </summary>
        internal static NativeEmissionLookupSource Capture(VoxelPlayEnvironment env, VoxelChunk[] members, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content, NativeStorageBudget budget, NativeDeadline deadline)
        {
            // At most 256 chunks per capture; each one is checked against the environment below.
            if (env == null || !env.initialized || env.world == null || members == null || members.Length < 1 || members.Length > 256 || bindings == null || content == null || budget == null || deadline == null) throw new ArgumentException("Emission source requires genuine initialized bounded native context.");
            NativeStorageBudget.GrowingReservation payment = budget.ReserveGrowing(NativeEmissionLookupSource.Metadata);
            NativeEmissionLookupSource s = null;
            try
            {
                NativeEmissionLookupSource.Qualify(); s = new NativeEmissionLookupSource { Environment = env, World = env.world, Bindings = bindings, Content = content, Budget = budget, Deadline = deadline, Identity = new object(), Payment = payment };
                // Nulling the local hands the reservation to the source, so the catch disposes the
                // source rather than releasing the reservation twice.
                payment = null; s.LookupFI = Field("lightIntensityByType", typeof(byte[])); s.LookupVersionFI = Field("lightIntensityLookupVersion", typeof(int)); s.DefinitionVersionFI = Field("voxelDefinitionsVersion", typeof(int));
                // One expiry for the whole capture and all later scans; Ceiling and Scan compare
                // against this captured End, not against a fresh deadline.
                s.End = deadline.CaptureSharedExpiry(() => Stopwatch.GetTimestamp(), Stopwatch.Frequency);
                NativeEmissionLookupSource.Need(env != null && env.initialized && ReferenceEquals(env.world, s.World));
                for (int i = 0; i < members.Length; i++) { VoxelChunk p = members[i]; NativeEmissionLookupSource.Need(p != null); NativeTreeRingLayout.RequireMember(env, p, p.position, p.voxels); }
                s.Table = env.voxelDefinitions; s.Count = env.voxelDefinitionsCount; s.Lookup = (byte[])s.LookupFI.GetValue(env); s.Catalog = bindings.VoxelBindings;
                // The catalog must be exactly a ReadOnlyCollection, not just any list.
                NativeEmissionLookupSource.Need(s.Table != null && s.Count >= 0 && s.Count <= s.Table.Length && s.Lookup != null && s.Catalog != null && s.Catalog.GetType() == typeof(System.Collections.ObjectModel.ReadOnlyCollection<VoxelPlay4Binding>));
                // Charges all new arrays before allocating them: two 8-byte reference arrays
                // (Definitions, Keys), one int array, two byte arrays (Emissions, Kinds), the
                // lookup clone and 16 bytes per binding.
                int n = s.Count, bn = s.Catalog.Count, ln = s.Lookup.Length; s.Payment.Add(checked(NativeBoundaryLayout.ArrayBytes(8, n) + NativeBoundaryLayout.ArrayBytes(4, n) + 2L * NativeBoundaryLayout.ArrayBytes(1, n) + NativeBoundaryLayout.ArrayBytes(8, n) + NativeBoundaryLayout.ArrayBytes(1, ln) + NativeBoundaryLayout.ArrayBytes(16, bn)));
                s.Definitions = new VoxelDefinition[n]; s.Indices = new int[n]; s.Emissions = new byte[n]; s.Kinds = new byte[n]; s.Keys = new string[n]; s.Snapshot = (byte[])s.Lookup.Clone(); s.CatalogSnapshot = new VoxelPlay4Binding[bn];
                // (i & 255) == 0 holds at 0, 256, 512 and so on, so the deadline is checked once
                // per 256 entries.
                for (int i = 0; i < bn; i++) { if ((i & 255) == 0) s.Ceiling(); s.CatalogSnapshot[i] = s.Catalog[i]; }
                // One credit gives exactly two box slots, for the two version reads below.
                var work = NativeEmissionLookupWork.Create(budget, 1);
                try
                {
                    work.Begin();
                    object lookup=s.LookupVersionFI.GetValue(env); work.Keep(lookup);
                    object version=s.DefinitionVersionFI.GetValue(env); work.Keep(version);
                    s.LookupVersion=(int)lookup;
                    s.DefinitionVersion=(int)version;
                    for (int i=0;i<n;i++)
                    {
                        s.Ceiling();
                        VoxelDefinition d = s.Definitions[i] = s.Table[i];
                        // A true null reference and a destroyed object that only compares equal to
                        // null are recorded apart, as kind 1 and kind 2.
                        if (ReferenceEquals(d, null)) { s.Kinds[i] = 1; continue; }
                        if (d == null) { s.Kinds[i] = 2; continue; }
                        s.Indices[i] = d.index; s.Emissions[i] = d.lightIntensity;
                        // Bit 2 marks the first three slots and bit 3 a stored index that differs
                        // from the slot. For example, slot 5 with index 7 and two bindings ends
                        // with 8 | 32 = 40.
                        byte f = 0; if (i < 3) f |= 1 << 2; if (d.index != i) f |= 1 << 3;
                        int count = 0; string key = null;
                        // Bindings are matched by reference to the definition; a match whose
                        // declaration is not a VoxelType sets bit 4.
                        for (int j = 0; j < bn; j++)
                        {
                            if ((j & 255) == 0) s.Ceiling();
                            if (ReferenceEquals(s.CatalogSnapshot[j].Definition, d))
                            {
                                count++;
                                var r = content.GetDeclaration(s.CatalogSnapshot[j].Content);
                                if (r.Kind != ContentKind.VoxelType) f |= 1 << 4; else key = r.Key.Value;
                            }
                        }
                        if (count != 1) f |= 1 << 5;
                        // The key is kept only for a single binding, and its bytes are charged
                        // before the copy is stored.
                        if (count == 1 && key != null) { s.Payment.Add(NativeTreeDefaultSource.StringBytes(key)); s.Keys[i] = string.Copy(key); }
                        s.Kinds[i] = f;
                    }
                    // The receipt is taken only after every array is filled, so it freezes the
                    // completed state.
                    s.Receipt = s._originalReceipt = new NativeEmissionLookupReceipt(s);
                }
                catch { ReleaseWork(work); throw; }
                ReleaseWork(work);
                // Re-verifies the fresh capture immediately, so a change made during the scan
                // fails here.
                s.RequireCurrent(env);
                return s;
            }
            catch (Exception ex)
            {
                // Marking the source retired lets its Dispose precondition pass during cleanup.
                if (s != null) s.Retired = true;
                IDisposable owner = s == null ? (IDisposable)payment : s;
                NativeModelCaptureCleanupFailure failure = ex as NativeModelCaptureCleanupFailure;
                // When the failure came from an earlier cleanup, that owner and the current one
                // are disposed together.
                IDisposable result = failure == null ? owner : new NativeModelCaptureCleanup(failure.CleanupOwner, owner, null);
                try
                {
                    if (result != null) result.Dispose();
                }
                catch { throw new NativeModelCaptureCleanupFailure(result); }
                // If cleanup succeeded, the original exception propagates unchanged.
                throw;
            }
        }
        /// <summary>
        /// Throws as soon as the captured expiry is reached.
        /// </summary>
        private void Ceiling() { if (Stopwatch.GetTimestamp() >= End) throw new TimeoutException("Emission source original deadline elapsed during scan."); }
        /// <summary>
        /// Turns a failing Dispose into a cleanup failure that carries the work object.
        /// </summary>
        private static void ReleaseWork(NativeEmissionLookupWork work)
        {
            try { work.Dispose(); }
            catch { throw new NativeModelCaptureCleanupFailure(work); }
        }
        /// <summary>
        /// Recomputes the capture in the same order: context, references, versions, catalog, lookup
        /// bytes, then per-slot flags and keys.
        /// </summary>
        internal void Scan(NativeEmissionLookupReceipt receipt, NativeEmissionLookupWork work)
        {
            receipt.Require(this);
            Need(!Closed && !Retired && Thread == System.Threading.Thread.CurrentThread.ManagedThreadId && Environment != null && Environment.initialized && World != null && ReferenceEquals(Environment.world, World));
            Payment.RequireTransferOwner(Budget);
            if (Stopwatch.GetTimestamp() >= End) throw new TimeoutException("Emission source original deadline elapsed.");
            // Array identities must be unchanged; swapping in an equal-content array still fails.
            Need(Environment.voxelDefinitions == Table && Environment.voxelDefinitionsCount == Count && Bindings.VoxelBindings == Catalog && Catalog.Count == CatalogSnapshot.Length && LookupFI.GetValue(Environment) == Lookup);
            object lookupVersion=LookupVersionFI.GetValue(Environment); work.Keep(lookupVersion); object definitionVersion=DefinitionVersionFI.GetValue(Environment); work.Keep(definitionVersion);
            // Version reads are boxed and held by the work object, which allows two per credit.
            Need((int)lookupVersion == LookupVersion && (int)definitionVersion == DefinitionVersion);
            for (int i = 0; i < CatalogSnapshot.Length; i++) { if ((i & 255) == 0) Ceiling(); VoxelPlay4Binding b = Catalog[i], s = CatalogSnapshot[i]; Need(b.Content == s.Content && Object.ReferenceEquals(b.Definition, s.Definition)); }
            Need(Lookup.Length == Snapshot.Length);
            // Byte-by-byte comparison against the clone catches in-place edits to the live lookup.
            for (int i = 0; i < Snapshot.Length; i++) { if ((i & 255) == 0) Ceiling(); Need(Lookup[i] == Snapshot[i]); }
            for (int i = 0; i < Count; i++)
            {
                // The table slot must still hold the very same definition reference that was
                // captured.
                Ceiling(); VoxelDefinition d = Definitions[i]; Need(ReferenceEquals(Table[i], d));
                // A slot that is null now must have been the same kind of null at capture (1 for a
                // true null, 2 for a destroyed one), with no key recorded.
                if (ReferenceEquals(d, null)) { Need(Kinds[i] == 1 && Keys[i] == null); continue; }
                if (d == null) { Need(Kinds[i] == 2 && Keys[i] == null); continue; }
                // Captured index and light intensity must still match the definition.
                Need(d != null && d.index == Indices[i] && d.lightIntensity == Emissions[i]);
                // Same flag rules as Capture; see the example there.
                byte f = 0; if (i < 3) f |= 1 << 2; if (d.index != i) f |= 1 << 3; int count = 0; string key = null;
                for (int j = 0; j < CatalogSnapshot.Length; j++)
                {
                    if ((j & 255) == 0) Ceiling();
                    if (ReferenceEquals(CatalogSnapshot[j].Definition, d))
                    {
                        count++; var r = Content.GetDeclaration(CatalogSnapshot[j].Content);
                        if (r.Kind != ContentKind.VoxelType) f |= 1 << 4; else key = r.Key.Value;
                    }
                }
                // Flags and key must equal the captured ones exactly, with keys compared
                // ordinally.
                if (count != 1) f |= 1 << 5; Need(Kinds[i] == f && string.Equals(Keys[i], count == 1 ? key : null, StringComparison.Ordinal));
            }
            // A final deadline check, so a scan that overruns fails even if every comparison
            // passed.
            if (Stopwatch.GetTimestamp() >= End) throw new TimeoutException("Emission source deadline elapsed during complete scan.");
        }
        /// <summary>
        /// Runs a one-credit full Scan against the original receipt for this environment only.
        /// </summary>
        internal void RequireCurrent(VoxelPlayEnvironment env)
        {
            Need(ReferenceEquals(env, Environment));
            var work = NativeEmissionLookupWork.Create(Budget, 1);
            try { work.Begin(); Scan(_originalReceipt, work); }
            catch { ReleaseWork(work); throw; }
            ReleaseWork(work);
        }
        /// <summary>
        /// Checks that the source is current, then lends a passive view that holds its own
        /// reservation and a six-credit work object.
        /// </summary>
        internal NativeEmissionLookupPassive PreparePassiveCurrent(int credits)
        {
            if (credits != 6) throw new ArgumentOutOfRangeException(nameof(credits), "Emission source closed prepaid profile requires six attempts.");
            RequireCurrent(Environment);
            NativeStorageBudget.GrowingReservation payment = Budget.ReserveGrowing(384L);
            NativeEmissionLookupPassive p = null;
            // If Prepare throws, disposing the passive view also undoes its loan.
            try { p = new NativeEmissionLookupPassive(this, _originalReceipt, payment); payment = null; p.Prepare(credits); return p; }
            catch (Exception ex)
            {
                IDisposable owner = p == null ? (IDisposable)payment : p;
                NativeModelCaptureCleanupFailure failure = ex as NativeModelCaptureCleanupFailure;
                IDisposable r = failure == null ? owner : new NativeModelCaptureCleanup(failure.CleanupOwner, owner, null);
                try { if (r != null) r.Dispose(); }
                catch { throw new NativeModelCaptureCleanupFailure(r); }
                throw;
            }
        }
        /// <summary>
        /// Portable output needs every slot to have kind 0 and a key.
        /// </summary>
        internal void RequirePortableEligibility()
        {
            RequireCurrent(Environment); _originalReceipt.Require(this);
            for (int i = 0; i < Count; i++) if (Kinds[i] != 0 || Keys[i] == null) throw new InvalidOperationException("INCOMPLETE emission registry has unmapped/unknown-reserved/null/destroyed/index-inconsistent slots; no portable image published.");
        }
        internal object ExportMemberEmissionLookup()
        {
            RequirePortableEligibility();
            throw new NotSupportedException("INCOMPLETE portable emission image is not implemented; no image published.");
        }
        /// <summary>
        /// Repeating the call with the same proof returns at once; a different proof fails.
        /// </summary>
        internal void RetireSource(NativeWorkerRetirementProof proof)
        {
            Need(Thread == System.Threading.Thread.CurrentThread.ManagedThreadId && Loans == 0 && proof != null);
            if (Retired) { Need(ReferenceEquals(Proof, proof)); return; }
            Need(_originalReceipt != null); proof.RequireRetired(_originalReceipt.Environment);
            Need(_originalReceipt.Environment == null && _originalReceipt.World == null);
            Proof = proof; Retired = true;
        }
        /// <summary>
        /// Only a closed or retired source with no loans can be disposed, and a second call does
        /// nothing. The reservation is taken from the original receipt, so a reassigned Payment
        /// field is not the one released.
        /// </summary>
        public void Dispose() { Need(Thread == System.Threading.Thread.CurrentThread.ManagedThreadId && Loans == 0 && (Closed || Retired)); if (Closed) return; if (_originalReceipt != null) Payment = _originalReceipt.Payment; Environment=null; World=null; Bindings=null; Content=null; Deadline=null; Identity=null; Table=Definitions=null; Indices=null; Emissions=Lookup=Snapshot=null; Kinds=null; Keys=null; Receipt=_originalReceipt=null; Catalog=null; CatalogSnapshot=null; LookupFI=LookupVersionFI=DefinitionVersionFI=null; if (Payment != null) { Payment.Dispose(); Payment = null; } Budget = null; Proof = null; Closed = true; }
    }

    /// <summary>
    /// Read-only copy of every source field, made when Capture completes.
    /// </summary>
    internal sealed class NativeEmissionLookupReceipt
    {
        internal readonly NativeEmissionLookupSource Source; internal readonly VoxelPlayEnvironment Environment; internal readonly WorldDefinition World; internal readonly IxdeZaPackRuntimeBindings Bindings; internal readonly FrozenContentRegistry Content; internal readonly NativeStorageBudget Budget; internal readonly NativeDeadline Deadline; internal readonly long End; internal readonly object Identity; internal readonly NativeStorageBudget.GrowingReservation Payment; internal readonly VoxelDefinition[] Table, Definitions; internal readonly int[] Indices; internal readonly byte[] Emissions, Lookup, Snapshot, Kinds; internal readonly string[] Keys; internal readonly FieldInfo LookupFI, LookupVersionFI, DefinitionVersionFI; internal readonly int Count, LookupVersion, DefinitionVersion; internal readonly IReadOnlyList<VoxelPlay4Binding> Catalog; internal readonly VoxelPlay4Binding[] CatalogSnapshot;
        internal NativeEmissionLookupReceipt(NativeEmissionLookupSource s) { Source=s; Environment=s.Environment; World=s.World; Bindings=s.Bindings; Content=s.Content; Budget=s.Budget; Deadline=s.Deadline; End=s.End; Identity=s.Identity; Payment=s.Payment; Table=s.Table; Definitions=s.Definitions; Indices=s.Indices; Emissions=s.Emissions; Lookup=s.Lookup; Snapshot=s.Snapshot; Kinds=s.Kinds; Keys=s.Keys; LookupFI=s.LookupFI; LookupVersionFI=s.LookupVersionFI; DefinitionVersionFI=s.DefinitionVersionFI; Count=s.Count; LookupVersion=s.LookupVersion; DefinitionVersion=s.DefinitionVersion; Catalog=s.Catalog; CatalogSnapshot=s.CatalogSnapshot; }
        /// <summary>
        /// Compares every source field with its frozen copy, so reassigning any internal field of
        /// the source makes later scans fail.
        /// </summary>
        internal void Require(NativeEmissionLookupSource s) { NativeEmissionLookupSource.Need(ReferenceEquals(s,Source)&&ReferenceEquals(s.Receipt,this)&&ReferenceEquals(s.Environment,Environment)&&ReferenceEquals(s.World,World)&&ReferenceEquals(s.Bindings,Bindings)&&ReferenceEquals(s.Content,Content)&&ReferenceEquals(s.Budget,Budget)&&ReferenceEquals(s.Deadline,Deadline)&&s.End==End&&s.Identity==Identity&&ReferenceEquals(s.Payment,Payment)&&s.Table==Table&&s.Definitions==Definitions&&s.Indices==Indices&&s.Emissions==Emissions&&s.Lookup==Lookup&&s.Snapshot==Snapshot&&s.Kinds==Kinds&&s.Keys==Keys&&ReferenceEquals(s.LookupFI,LookupFI)&&ReferenceEquals(s.LookupVersionFI,LookupVersionFI)&&ReferenceEquals(s.DefinitionVersionFI,DefinitionVersionFI)&&s.Count==Count&&s.LookupVersion==LookupVersion&&s.DefinitionVersion==DefinitionVersion&&s.Catalog==Catalog&&s.CatalogSnapshot==CatalogSnapshot); }
    }

    /// <summary>
    /// Loan on a source that allows a fixed number of prepaid rescans on the thread that created
    /// it.
    /// </summary>
    internal sealed class NativeEmissionLookupPassive : IDisposable
    {
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        private NativeEmissionLookupSource _source; private NativeEmissionLookupReceipt _receipt; private NativeEmissionLookupWork _work; private NativeStorageBudget.GrowingReservation _payment; private bool _closed;
        private NativeEmissionLookupSource _originalSource; private NativeEmissionLookupReceipt _originalReceipt; private NativeEmissionLookupWork _originalWork; private NativeStorageBudget.GrowingReservation _originalPayment;
        /// <summary>
        /// Counts as a loan on the source until Dispose, which blocks the source's disposal and
        /// retirement.
        /// </summary>
        internal NativeEmissionLookupPassive(NativeEmissionLookupSource source, NativeEmissionLookupReceipt receipt, NativeStorageBudget.GrowingReservation payment) { _source=_originalSource=source; _receipt=_originalReceipt=receipt; _payment=_originalPayment=payment; source.Loans++; }
        internal void Prepare(int credits) { _work=_originalWork=NativeEmissionLookupWork.Create(_source.Budget, credits); }
        internal void RequireCurrent()
        {
            // Begin runs first, so every call uses up a credit even when a later check fails;
            // after six calls Begin itself fails.
            NativeEmissionLookupSource.Need(_originalWork != null); _originalWork.Begin();
            NativeEmissionLookupSource.Need(!_closed && _thread == Thread.CurrentThread.ManagedThreadId && ReferenceEquals(_source, _originalSource) && ReferenceEquals(_receipt,_originalReceipt) && ReferenceEquals(_work,_originalWork) && ReferenceEquals(_payment,_originalPayment));
            _originalReceipt.Require(_originalSource); _originalSource.Scan(_originalReceipt, _originalWork);
        }
        public void Dispose()
        {
            // Releases the work and reservation first and ends the loan last.
            NativeEmissionLookupSource.Need(_thread == Thread.CurrentThread.ManagedThreadId); if (_closed) return; if (_originalWork != null) { _originalWork.Dispose(); _originalWork = null; } _work=null; _receipt=_originalReceipt=null; _source=null; if (_originalPayment != null) { _originalPayment.Dispose(); _originalPayment = null; } _payment = null; if (_originalSource != null) { _originalSource.Loans--; _originalSource = null; } _closed = true;
        }
    }

    /// <summary>
    /// Prepaid store for boxed values, split into one two-slot window per credit.
    /// </summary>
    internal sealed class NativeEmissionLookupWork : IDisposable
    {
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId; private NativeStorageBudget _budget; private NativeStorageBudget.GrowingReservation _payment; private object[] _boxes; private int _cursor,_end,_credits,_width;
        internal static NativeEmissionLookupWork Create(NativeStorageBudget budget, int credits)
        {
            if (credits < 1) throw new ArgumentOutOfRangeException(nameof(credits)); int width=checked(2 * credits);
            // The reservation covers the box array and grows with the credit count before anything
            // is allocated.
            NativeStorageBudget.GrowingReservation payment=budget.ReserveGrowing(checked(368L + NativeBoundaryLayout.ArrayBytes(8, width) + 64L * credits));
            NativeEmissionLookupWork w = null;
            try { w=new NativeEmissionLookupWork{_budget=budget,_payment=payment,_credits=credits,_width=2}; payment=null; w._boxes=new object[width]; return w; }
            catch { IDisposable d = w == null ? (IDisposable)payment : w; try { if (d != null) d.Dispose(); } catch { throw new NativeModelCaptureCleanupFailure(d); } throw; }
        }
        /// <summary>
        /// Each Begin takes the next window. With 6 credits the array has 12 slots: the first Begin
        /// leaves 5 credits and gives 12-6*2 = 0..2, the second gives 2..4. Begin fails once no
        /// credits are left.
        /// </summary>
        internal void Begin() { NativeEmissionLookupSource.Need(_thread==Thread.CurrentThread.ManagedThreadId && _boxes != null && _credits > 0); _credits--; _cursor=checked(_boxes.Length-(_credits+1)*_width); _end=checked(_cursor+_width); _payment.RequireTransferOwner(_budget); }
        /// <summary>
        /// More than two Keep calls after one Begin fail.
        /// </summary>
        internal void Keep(object value) { NativeEmissionLookupSource.Need(_boxes != null && _cursor < _end); _boxes[_cursor++] = value; }
        public void Dispose() { NativeEmissionLookupSource.Need(_thread==Thread.CurrentThread.ManagedThreadId); _boxes=null; if (_payment != null) { _payment.Dispose(); _payment = null; } _budget = null; }
    }

    /// <summary>
    /// Chunk coordinate paired with a voxel index inside that chunk.
    /// </summary>
    internal readonly struct NativeExplicitVegetationAddress
    {
        internal readonly ChunkCoord Coordinate;
        internal readonly int VoxelIndex;
        internal NativeExplicitVegetationAddress(ChunkCoord coordinate, int index) { Coordinate = coordinate; VoxelIndex = index; }
    }

    internal static class NativeExplicitVegetationGrowth
    {
        /// <summary>
        /// A non-negative remaining count allows remaining+1 positions, ordinals 0 through
        /// remaining.
        /// </summary>
        internal static long MeasurePotential(int remaining, int direction)
        {
            if (remaining < 0) throw new ArgumentOutOfRangeException(nameof(remaining), "Random-derived growth is outside the explicit profile.");
            if (direction != 1 && direction != -1) throw new ArgumentOutOfRangeException(nameof(direction), "Explicit growth direction must be +1 or -1.");
            return checked(remaining + 1L);
        }
        /// <summary>
        /// Moves ordinal layers up or down from a voxel and returns the chunk and index reached.
        /// </summary>
        internal static NativeExplicitVegetationAddress Address(ChunkCoord origin, int index, int remaining, long ordinal, int direction)
        {
            long total = MeasurePotential(remaining, direction);
            if (index < 0 || index >= 4096) throw new ArgumentOutOfRangeException(nameof(index));
            if (ordinal < 0 || ordinal >= total) throw new ArgumentOutOfRangeException(nameof(ordinal));
            if (origin.X < -0x800000 || origin.X > 0x7fffff || origin.Z < -0x800000 || origin.Z > 0x7fffff || origin.Y < -0x8000 || origin.Y > 0x7fff) throw new ArgumentOutOfRangeException(nameof(origin), "Origin is outside native signed24/16/24 chunk coordinates.");
            // index/256 is the layer inside the chunk, added to origin.Y*16, so rel counts layers
            // across chunks.
            long rel = checked((long)origin.Y * 16 + index / 256 + ordinal * direction);
            // Floors the division. For example, origin.Y 0, index 5, ordinal 1, direction -1 gives
            // rel -1; C# gives 0 and -1, corrected to chunk -1, layer 15, index 15*256+5 = 3845.
            long y = rel / 16; long row = rel % 16; if (row < 0) { y--; row += 16; }
            // Origin X and Z are kept unchanged, so only the Y result needs a range check.
            if (y < -0x8000 || y > 0x7fff) throw new ArgumentOutOfRangeException(nameof(ordinal), "Reached address is outside native signed Y domain.");
            return new NativeExplicitVegetationAddress(new ChunkCoord((int)origin.X, (int)y, (int)origin.Z), checked((int)row * 256 + index % 256));
        }
    }
}
