/*
 * Captures a frozen image of a VoxelPlay environment's vegetation creation ring: its 20000 raw
 * rows, the header indices, the feature switches and the pack's voxel bindings. Later it proves
 * that nothing has changed before the image is handed to a child environment. Capture reads every
 * row through the layout accessors, maps each row's definition to a frozen content key and a dense
 * local alias, and charges two reservations to the storage budget. RequireCurrent repeats every
 * identity, header, switch, binding and row comparison, and only passes on the owner thread, in
 * the capture frame and before a shared deadline. The intended order is Capture, RequireCurrent as
 * needed, RetireSource, InstallIntoOwnedChild, release of the loan, then Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap {
    /// <summary>
    /// Same compares every field by value. The seed context hash uses ordinal comparison and the
    /// root position goes through NativeTreeRingLayout.Same, so two headers match only when all of
    /// their values agree.
    /// </summary>
    internal struct NativeWholeTreeHeader {
        internal int Version, SelectedSlot, SelectedModel, H, B, A, U, K, RootAlias, RootIndex, Rotation, InitialStamp, FinalStamp, RandomIndex, RandomBits;
        internal uint Seed;
        internal string SeedContextHash;
        internal Vector3d RootPosition;
        internal bool Above, RandomUsed;
        internal bool Same(NativeWholeTreeHeader b) { return Version == b.Version && SelectedSlot == b.SelectedSlot && SelectedModel == b.SelectedModel && H == b.H && B == b.B && A == b.A && U == b.U && K == b.K && RootAlias == b.RootAlias && RootIndex == b.RootIndex && Rotation == b.Rotation && InitialStamp == b.InitialStamp && FinalStamp == b.FinalStamp && RandomIndex == b.RandomIndex && RandomBits == b.RandomBits && Seed == b.Seed && string.Equals(SeedContextHash, b.SeedContextHash, StringComparison.Ordinal) && NativeTreeRingLayout.Same(RootPosition, b.RootPosition) && Above == b.Above && RandomUsed == b.RandomUsed; }
    }
    /// <summary>
    /// Equality includes both reserved fields, so two records that differ only there still count as
    /// different.
    /// </summary>
    internal struct NativeWholeTreeSkip {
        internal int Slot, Outcome, Alias, Model, Reserved0, Reserved1;
        internal bool Same(NativeWholeTreeSkip b) { return Slot == b.Slot && Outcome == b.Outcome && Alias == b.Alias && Model == b.Model && Reserved0 == b.Reserved0 && Reserved1 == b.Reserved1; }
    }
    internal struct NativeWholeTreeRead {
        internal int Bit, Alias, Index, BottomAlias, BottomIndex, EffectiveKey, Outcome, CacheSlot;
        internal bool Same(NativeWholeTreeRead b) { return Bit == b.Bit && Alias == b.Alias && Index == b.Index && BottomAlias == b.BottomAlias && BottomIndex == b.BottomIndex && EffectiveKey == b.EffectiveKey && Outcome == b.Outcome && CacheSlot == b.CacheSlot; }
    }
    /// <summary>
    /// Equality is exact on hash, stamp and alias, with no partial match.
    /// </summary>
    internal struct NativeWholeTreeCache { internal long Hash; internal int Stamp, Alias; internal bool Same(NativeWholeTreeCache b) { return Hash == b.Hash && Stamp == b.Stamp && Alias == b.Alias; } }

internal sealed class NativeVegetationRingInputs : IDisposable {
    // Bound all post-capture revalidation to one comfortable interactive
    // execution envelope.
    const double IntendedOnlineSeconds = 120;
    /// <summary>
    /// The budget and deadline are kept past retirement so installation charges the same ledger and
    /// tightens the same ceiling; InstallIntoOwnedChild rejects any other budget instance.
    /// </summary>
    NativeStorageBudget _budget;
    NativeDeadline _deadline;
    /// <summary>
    /// _sharedEnd is a Stopwatch timestamp after which every guarded check throws; the code only
    /// ever moves it earlier.
    /// </summary>
    long _sharedEnd; FrozenContentRegistry _content; IDisposable _ticket;
    /// <summary>
    /// _rows holds one captured entry per native ring slot; _first, _last and _count are the raw
    /// queue header read at capture and compared on every revalidation.
    /// </summary>
    NativeVegetationRingLayout _layout; NativeVegetationRingRow[] _rows; int _first, _last, _count;
    VoxelPlayEnvironment _environment; WorldDefinition _world; Array _native;
    VoxelDefinition[] _nativeDefinitions; VoxelDefinition[] _definitions; int _nativeDefinitionCount;
    IxdeZaPackRuntimeBindings _bindings; ContentHandle[] _handles; int[] _indices; ContentKey[] _keys;
    /// <summary>
    /// _aliases numbers distinct physical definitions in first-seen slot order, so definitions
    /// first met at slots 4 and 9 get aliases 0 and 1; _keyAliases allows only one physical
    /// definition per stable key.
    /// </summary>
    bool[] _switches; Dictionary<VoxelDefinition, int> _aliases;
    Dictionary<ContentKey, VoxelDefinition> _keyAliases;
    NativeVegetationRingInstallation _loan;
    /// <summary>
    /// _busy blocks reentry while a guarded operation runs; _disposing and _retiring make
    /// RequireOpen reject during Dispose; _claimed stops a second installation while a child may
    /// still hold aliases.
    /// </summary>
    bool _retired, _closed, _disposing, _retiring, _claimed, _busy;
    IDisposable _payloadTicket;
    /// <summary>
    /// Field initializers record the creating thread and Unity frame, so guarded members must run
    /// on that thread and RequireCurrent only passes within that frame.
    /// </summary>
    int _thread = Thread.CurrentThread.ManagedThreadId, _frame = Time.frameCount;
    internal static NativeVegetationRingInputs Capture(VoxelPlayEnvironment environment, IxdeZaPackRuntimeBindings bindings, FrozenContentRegistry content, NativeStorageBudget budget, NativeDeadline deadline) {
        if (budget == null || deadline == null || bindings == null || content == null) throw new ArgumentNullException();
        // The control reservation is taken before the image exists, so the catch must dispose it
        // directly if creating the image itself throws.
        IDisposable controlTicket = budget.ReserveAuthorityProof(131072L);
        NativeVegetationRingInputs image = null;
        try {
        image = new NativeVegetationRingInputs { _ticket = controlTicket, _budget = budget, _deadline = deadline, _content = content };
        controlTicket = null; // ownership moved even if setup below throws
        // With a 10 MHz Stopwatch, for example, the allowance ends 1,200,000,000 ticks after this
        // timestamp.
        long started = Stopwatch.GetTimestamp();
        // Stopwatch timestamps are scaled by Stopwatch.Frequency, not by
        // TimeSpan.TicksPerSecond.
        long sharedAllowance = checked(Stopwatch.Frequency * (long)IntendedOnlineSeconds);
        // Saturate the ceiling instead of overflowing here.
        image._sharedEnd = started > long.MaxValue - sharedAllowance
            ? long.MaxValue : started + sharedAllowance;
        // The binding count must be between 1 and 65535 and cannot exceed the registry size,
        // because it sizes the payload reservation and the parallel arrays.
        int physicalBindings = ((IReadOnlyCollection<VoxelPlay4Binding>)bindings.VoxelBindings).Count;
        if (physicalBindings < 1 || physicalBindings > ushort.MaxValue || physicalBindings > content.Count) throw new InvalidOperationException("Vegetation source binding vector is unbounded.");
        // Ten bindings, for example, reserve 2,560,000 + 20,480 = 2,580,480 units; checked
        // arithmetic throws instead of wrapping.
        image._payloadTicket = budget.ReserveAuthorityProof(
            checked(2560000L + 2048L * physicalBindings));
        image._layout = new NativeVegetationRingLayout();
        // ReferenceEquals runs first so a true null never reaches the layout accessor. The later
        // == null uses Unity's overloaded comparison and also rejects a destroyed component, and
        // the exact type test refuses subclasses.
        if (ReferenceEquals(environment, null) || image._layout.MainThread.GetValue(environment) != Thread.CurrentThread || environment == null || environment.GetType() != typeof(VoxelPlayEnvironment) ||
            !environment.initialized || environment.world == null) throw new InvalidOperationException("Vegetation capture requires its initialized exact native main-thread environment.");
        image._environment = environment;
        image._world = environment.world; image._bindings = bindings;
        image._nativeDefinitions = environment.voxelDefinitions; image._nativeDefinitionCount = environment.voxelDefinitionsCount;
        // The array reference itself is kept; RequireCurrent demands that the environment still
        // returns this same array.
        image._native = image._layout.ReadArray(environment);
        image._first = (int)image._layout.First.GetValue(environment);
        image._last = (int)image._layout.Last.GetValue(environment);
        image._count = environment.vegetationInCreationQueueCount;
        image._layout.CheckHeader(image._first, image._last, image._count);
        // Capture and revalidation both build the snapshot with Switches, so entries are compared
        // by position.
        image._switches = Switches(environment);
        image._definitions = new VoxelDefinition[physicalBindings]; image._handles = new ContentHandle[physicalBindings];
        image._indices = new int[physicalBindings]; image._keys = new ContentKey[physicalBindings];
        image._rows = new NativeVegetationRingRow[20000];
        image._aliases = new Dictionary<VoxelDefinition, int>(
            20000,
            DefinitionComparer.Instance);
        image._keyAliases = new Dictionary<ContentKey, VoxelDefinition>(physicalBindings);
        // Each binding needs an exact VoxelDefinition, declared as voxel-definition content with a
        // valid key of at most 512 characters, and no key may repeat; the four arrays below share
        // index b.
        HashSet<ContentKey> declaredKeys = new HashSet<ContentKey>();
        for (int b = 0; b < physicalBindings; b++) {
            VoxelPlay4Binding binding = bindings.VoxelBindings[b];
            ContentDeclaration declaration = content.GetDeclaration(binding.Content);
            if (binding.Definition == null || binding.Definition.GetType() != typeof(VoxelDefinition) ||
                declaration.Kind != ContentKind.VoxelDefinition || !declaration.Key.IsValid ||
                declaration.Key.Value.Length > 512 ||
                !declaredKeys.Add(declaration.Key))
                throw new InvalidOperationException("Vegetation source bindings are not bounded bijective frozen voxel declarations.");
            image._definitions[b] = binding.Definition; image._handles[b] = binding.Content;
            image._indices[b] = binding.Definition.index; image._keys[b] = declaration.Key;
        }
        // All 20000 slots are read, active or not. The deadline is tested at slots 0, 256, 512 and
        // so on, so a slow read overruns by at most 255 rows.
        for (int slot = 0; slot < image._rows.Length; slot++) {
            if ((slot & 255) == 0) {
                image.CheckSharedExpiry();
            }
            image._rows[slot] = image.ReadNativeRow(slot, true);
        }
        // The deadline's ceiling is measured from the capture start and merged with Math.Min, so
        // it can only shorten the 120-second allowance.
        image._sharedEnd = Math.Min(image._sharedEnd,
            deadline.CaptureSharedExpiry(() => started,
                Stopwatch.Frequency));
        // Running the full revalidation before returning makes capture fail if the Unity frame
        // advanced while the rows were read.
        image.RequireCurrent(); return image;
        } catch (Exception first) {
            if (image != null) {
                try { image.Dispose(); }
                catch (Exception cleanup) {
                    throw new ConstructionFailure(new AggregateException(
                        first, cleanup), image);
                }
            } else if (controlTicket != null) {
                controlTicket.Dispose();
            }
            throw;
        }
    }
    static bool[] Switches(VoxelPlayEnvironment e) {
        return new bool[] {
            e.enabled, e.enableGeneration, e.generateAroundCamera, e.multiThreadGeneration, e.serverMode,
            e.enableTrees, e.enableVegetation, e.enableDetailGenerators, e.initialized, e.applicationIsPlaying, e.executePendingTasks
        };
    }
    void CheckThread() { if (_thread != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Vegetation image belongs to its owner thread."); }
    void RequireOpen() { CheckThread(); if (_closed || _disposing || _retiring) throw new ObjectDisposedException("NativeVegetationRingInputs"); if (_busy) throw new InvalidOperationException("Vegetation image is executing a guarded operation."); }
    NativeVegetationRingRow ReadNativeRow(int slot, bool capture) {
        object native = _native.GetValue(slot);
        Vector3d position = (Vector3d)_layout.Position.GetValue(native);
        // Finiteness is enforced only for slots the layout reports active between first and last;
        // inactive slots may hold any position.
        if (_layout.Active(slot, _first, _last) && (double.IsNaN(position.x) ||
            double.IsInfinity(position.x) || double.IsNaN(position.y) ||
            double.IsInfinity(position.y) || double.IsNaN(position.z) ||
            double.IsInfinity(position.z)))
            throw new InvalidOperationException(
                "Active vegetation request has a nonfinite position.");
        VoxelDefinition physical = (VoxelDefinition)
            _layout.Definition.GetValue(native);
        // A slot without a definition yields the default key and alias -1.
        ContentKey key = default(ContentKey); int alias = -1;
        if (!ReferenceEquals(physical, null)) {
            // The reference is known non-null here, so a true == null means Unity reports the
            // definition destroyed.
            if (physical == null || physical.GetType() != typeof(VoxelDefinition))
                throw new InvalidOperationException(
                    "Vegetation request definition is unavailable.");
            int match = -1;
            // A binding matches either the runtime definition or the source it came from. Exactly
            // one binding must match, so two bindings resolving to this object are rejected.
            UnityEngine.Object source = VoxelPlay4RuntimeWorldOwnership
                .GetSourceOrSelf(physical);
            for (int b = 0; b < _definitions.Length; b++) {
                if (ReferenceEquals(physical, _definitions[b]) || ReferenceEquals(source, _definitions[b])) {
                    if (match != -1)
                        throw new InvalidOperationException(
                            "Vegetation request has ambiguous stable bindings.");
                    match = b;
                }
            }
            if (match < 0)
                throw new InvalidOperationException(
                    "Vegetation request has no actual frozen binding.");
            key = _keys[match]; int physicalAlias = physical.index;
            // The native index must be above 2, inside both the declared count and the array, and
            // must point back to this same object.
            if (_nativeDefinitions == null || physicalAlias <= 2 ||
                physicalAlias >= _nativeDefinitionCount ||
                physicalAlias >= _nativeDefinitions.Length ||
                !ReferenceEquals(_nativeDefinitions[physicalAlias], physical))
                throw new InvalidOperationException(
                    "Vegetation source alias native index changed.");
            // Only capture may assign new aliases. Revalidation requires the alias to exist
            // already, so a definition first seen afterwards fails even when the key matches.
            if (capture) {
                VoxelDefinition previous;
                if (_keyAliases.TryGetValue(key, out previous) && !ReferenceEquals(previous, physical))
                    throw new InvalidOperationException(
                        "Distinct vegetation aliases for one stable key need a faithful owned alias codec.");
                _keyAliases[key] = physical;
                if (!_aliases.TryGetValue(physical, out alias)) {
                    alias = _aliases.Count; _aliases.Add(physical, alias);
                }
            } else if (!_aliases.TryGetValue(physical, out alias)) {
                throw new InvalidOperationException(
                    "Vegetation source physical alias changed.");
            }
        }
        return new NativeVegetationRingRow(position, key, alias,
            (int)_layout.Remaining.GetValue(native),
            (int)_layout.Direction.GetValue(native),
            (bool)_layout.Modified.GetValue(native));
    }
    void CheckSharedExpiry() {
        // A zero ceiling counts as already expired.
        if (_sharedEnd == 0 || Stopwatch.GetTimestamp() >= _sharedEnd)
            throw new TimeoutException(
                "Original vegetation image shared allowance expired.");
    }
    /// <summary>
    /// The ceiling can only be lowered, never extended, before the expiry test.
    /// </summary>
    internal void RequirePassiveExpiry(long sharedCeiling = long.MaxValue) {
        RequireOpen();
        _sharedEnd = Math.Min(_sharedEnd, sharedCeiling);
        CheckSharedExpiry();
    }
    internal void RequireCurrent() {
        RequireOpen();
        if (_retired || _frame != Time.frameCount) throw new InvalidOperationException("Vegetation source guard is retired or outside its capture frame.");
        // _busy makes RequireOpen reject any other member, including calls reached through the
        // deadline callback, until the finally clears it.
        _busy = true;
        try {
            CheckSharedExpiry();
            // Expiry is tested before and after merging the deadline's current ceiling, so a
            // ceiling that has already passed fails immediately.
            _sharedEnd = Math.Min(_sharedEnd,
                _deadline.CaptureSharedExpiry(Stopwatch.GetTimestamp,
                    Stopwatch.Frequency));
            CheckSharedExpiry();
            // Arrays and the world are compared by reference, so a rebuilt array with equal
            // contents still counts as a change.
            if (_environment == null || !_environment.initialized ||
                !ReferenceEquals(_environment.world, _world) || _world == null ||
                _layout.MainThread.GetValue(_environment) !=
                    Thread.CurrentThread || !ReferenceEquals(_layout.ReadArray(_environment), _native) ||
                _environment.voxelDefinitions != _nativeDefinitions ||
                _environment.voxelDefinitionsCount != _nativeDefinitionCount ||
                (int)_layout.First.GetValue(_environment) != _first ||
                (int)_layout.Last.GetValue(_environment) != _last ||
                _environment.vegetationInCreationQueueCount != _count)
                throw new InvalidOperationException("Vegetation source environment, ring identity or raw header changed.");
            bool[] switches = Switches(_environment);
            for (int i = 0; i < switches.Length; i++) { if (switches[i] != _switches[i]) throw new InvalidOperationException("Vegetation source switch changed."); }
            if (((IReadOnlyCollection<VoxelPlay4Binding>)_bindings.VoxelBindings).Count != _definitions.Length) throw new InvalidOperationException("Vegetation frozen binding vector changed.");
            for (int b = 0; b < _definitions.Length; b++) {
                VoxelPlay4Binding now = _bindings.VoxelBindings[b];
                // Each binding must keep its definition object, content handle, native index and
                // declared key.
                if (_definitions[b] == null || !ReferenceEquals(now.Definition, _definitions[b]) || now.Content != _handles[b] || _definitions[b].index != _indices[b] || _content.GetDeclaration(now.Content).Key != _keys[b]) throw new InvalidOperationException("Vegetation actual frozen binding changed.");
            }
            // Rows are re-read with capture off and compared whole, because a payload edit can
            // leave the header and count unchanged.
            for (int slot = 0; slot < _rows.Length; slot++) {
                if ((slot & 255) == 0) CheckSharedExpiry();
                if (!_rows[slot].Same(ReadNativeRow(slot, false))) throw new InvalidOperationException("Vegetation raw backing payload changed even if queue counts are equal.");
            }
            CheckSharedExpiry();
        } finally { _busy = false; }
    }
    /// <summary>
    /// These accessors return the captured header and keep working after RetireSource, but fail
    /// once Dispose starts or while busy.
    /// </summary>
    internal int First { get { RequireOpen(); return _first; } }
    internal int Last { get { RequireOpen(); return _last; } }
    internal int Count { get { RequireOpen(); return _count; } }
    /// <summary>
    /// ReadRow returns the capture-time row, never live native state.
    /// </summary>
    internal NativeVegetationRingRow ReadRow(int index) {
        RequireOpen(); if (_rows == null) throw new ObjectDisposedException("NativeVegetationRingInputs"); if (index < 0 || index >= _rows.Length) throw new ArgumentOutOfRangeException("index"); return _rows[index];
    }
    /// <summary>
    /// RetireSource drops every live native and binding reference but keeps the rows, layout,
    /// content, deadline and budget that installation needs. Afterwards RequireCurrent always
    /// throws.
    /// </summary>
    internal void RetireSource() {
        CheckThread(); if (_busy) throw new InvalidOperationException("Vegetation source is executing.");
        _environment = null; _world = null; _native = null; _nativeDefinitions = null; _definitions = null;
        _bindings = null; _handles = null; _indices = null; _keys = null; _switches = null; _aliases = null;
        _keyAliases = null;
        _retired = true;
    }
    internal NativeVegetationRingInstallation InstallIntoOwnedChild(VoxelPlayEnvironment child, VoxelPlay4ChunkCodec codec, NativeStorageBudget budget, VoxelFrozenColumnInputs.PaintNumericInstallation numeric) {
        RequireOpen();
        // Installation requires a retired image with no claim or outstanding loan, the same budget
        // instance, and non-null child, codec and numeric installation.
        if (!_retired || _claimed || _loan != null || !ReferenceEquals(budget, _budget) || child == null || codec == null || numeric == null) throw new InvalidOperationException("Vegetation child requires the retired one-use image, exact ledger and completed hydration.");
        _busy = true;
        try {
            // The loan gets ReleaseLoan as its callback. _claimed is set before staging, so a
            // failed install still blocks another attempt.
            _loan = new NativeVegetationRingInstallation(child, ReleaseLoan);
            _claimed = true;
            // _sharedEnd is passed by reference so staging can tighten this image's deadline.
            try { _loan.StageAndInstall(_rows, _first, _last, _count, _layout, _content, codec, budget, _deadline, numeric, ref _sharedEnd); return _loan; }
            catch (Exception error) {
                // Native allocation/totals can mutate before rollback is known complete.
                throw new InstallationFailure(error, _loan);
            }
        } finally { _busy = false; }
    }
    /// <summary>
    /// Exposes the image whose Dispose threw, so the catching code owns the remaining cleanup.
    /// </summary>
    internal sealed class ConstructionFailure : InvalidOperationException {
        internal readonly NativeVegetationRingInputs CleanupOwner;
        internal ConstructionFailure(Exception error, NativeVegetationRingInputs owner)
            : base("Vegetation source image retains exact cleanup ownership.", error) {
            CleanupOwner = owner;
        }
    }
    /// <summary>
    /// The loan stays recorded in _loan after a failure, so Dispose refuses until the loan is
    /// released through ReleaseLoan.
    /// </summary>
    internal sealed class InstallationFailure : InvalidOperationException {
        internal readonly NativeVegetationRingInstallation CleanupOwner;
        internal InstallationFailure(Exception error, NativeVegetationRingInstallation owner) : base("Vegetation installation retains target cleanup ownership; no rollback is claimed.", error) { CleanupOwner = owner; }
    }

    /// <summary>
    /// Only the current loan may release itself. The claim stays set when the child may still hold
    /// native aliases, which blocks reinstalling into another child.
    /// </summary>
    void ReleaseLoan(NativeVegetationRingInstallation loan) { CheckThread(); if (_busy || !ReferenceEquals(_loan, loan)) throw new InvalidOperationException("Vegetation cleanup lease is foreign or busy."); _claimed = loan.MayHaveNativeAliases; _loan = null; }
    public void Dispose() {
        // A closed image returns quietly, but one that is busy, already disposing or still leased
        // throws instead of closing.
        CheckThread(); if (_closed) return; if (_busy || _disposing || _loan != null) throw new InvalidOperationException("Vegetation image is busy or still leased to a child.");
        // _retiring stays true even if a ticket disposal throws, so a half-closed image still
        // rejects guarded calls while Dispose can be called again.
        _disposing = true; _retiring = true;
        try {
            RetireSource(); _rows = null; _layout = null; _content = null; _deadline = null;
            // The payload ticket is released before the control ticket, in reverse of reservation
            // order.
            if (_payloadTicket != null) { _payloadTicket.Dispose(); _payloadTicket = null; }
            if (_ticket != null) { _ticket.Dispose(); _ticket = null; } _budget = null; _closed = true;
        } finally { _disposing = false; }
    }
    /// <summary>
    /// Uses reference identity and the runtime identity hash, which bypasses UnityEngine.Object's
    /// overloaded equality so a destroyed definition still hashes and matches as itself.
    /// </summary>
    sealed class DefinitionComparer : IEqualityComparer<VoxelDefinition> {
        internal static readonly DefinitionComparer Instance = new DefinitionComparer();
        public bool Equals(VoxelDefinition a, VoxelDefinition b) { return ReferenceEquals(a, b); }
        public int GetHashCode(VoxelDefinition value) { return RuntimeHelpers.GetHashCode(value); }
    }
}
}
