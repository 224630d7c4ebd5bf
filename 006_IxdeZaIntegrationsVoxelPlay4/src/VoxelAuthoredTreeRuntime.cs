/*
 * Binds one VoxelPlayEnvironment to a runtime that replaces its tree-before-create handler with a
 * dispatcher. The dispatcher applies authored admission first and then each legacy predicate in
 * turn. Attach validates everything, swaps the handler, registers the owner and wires generator
 * callbacks, and rolls these changes back if any step fails. An owned startup runs through
 * InitializeNativeEnvironment: PrepareNativeInputs certifies the procedural inputs during detail
 * initialization, and the Init completion callback marks completion. Failures funnel into Latch,
 * which keeps the first reason, revokes the startup permit, faults the generator, disables the
 * environment and notifies onFault once. Every entry point requires the generator's authority
 * thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Owns the pinned native tree callback chain for exactly one environment.</summary>
    public sealed class VoxelAuthoredTreeRuntime : IDisposable
    {
        private const BindingFlags EventFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The weak table keeps at most one owner per environment and does not keep an environment
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<VoxelPlayEnvironment, VoxelAuthoredTreeRuntime> Owners =
            new ConditionalWeakTable<VoxelPlayEnvironment, VoxelAuthoredTreeRuntime>();
        /// <summary>
        /// Reflection reads the event's backing delegate fields so the real handler chain can be
        /// compared. A missing field leaves null here, which the constructor rejects.
        /// </summary>
        private static readonly FieldInfo BeforeField = typeof(VoxelPlayEnvironment).GetField("OnTreeBeforeCreate", EventFields);
        private static readonly FieldInfo AfterField = typeof(VoxelPlayEnvironment).GetField("OnTreeAfterCreate", EventFields);
        private readonly VoxelPlayEnvironment _environment;
        private readonly WorldDefinition _world;
        private readonly VoxelAuthoredDesignGenerator _generator;
        private readonly VoxelAuthoredTreeAdmission _admission;
        private readonly VoxelPlayDetailGenerator[] _details;
        private readonly Action<string> _onFault;
        private readonly int _ownerThread;
        private bool _disposed;
        private volatile bool _fault;
        private bool _notified;
        private bool _wasInitialized;
        private bool _nativeStarted;
        private bool _nativeInputsReady;
        private bool _nativeCompleted;
        private bool _observingStartupExceptions;
        private VoxelNativeInitializationPermit _startup;
        private VoxelNativeInitializationLifetime _startupLifetime;

        public bool HasGenerationFault
        {
            get { return _fault || _generator.HasGenerationFault; }
        }

        public string FaultReason { get; private set; }
        public TreeBeforeCreateEvent Dispatcher { get; private set; }
        public TreeBeforeCreateEvent LegacyBefore { get; private set; }
        public TreeAfterCreateEvent LegacyAfter { get; private set; }

        public VoxelAuthoredTreeInputs Inputs
        {
            get { return _generator.TreeInputs; }
        }

        public string ProfileIdentity
        {
            get { return _generator.ProfileIdentity; }
        }

        /// <summary>True only after this owner's exact initialization completes.</summary>
        public bool IsNativeInitializationComplete
        {
            // Before an owned startup begins, completion means the environment has already been
            // seen initialized. Once this owner starts a startup, only its own completion callback
            // counts.
            get { return !_disposed && !HasGenerationFault && (!_nativeStarted ? _wasInitialized : _nativeCompleted); }
        }

        public long AllowedTrees { get; private set; }
        public long AuthoredVetoes { get; private set; }
        public long LegacyVetoes { get; private set; }

        private VoxelAuthoredTreeRuntime(
            VoxelPlayEnvironment environment,
            VoxelAuthoredTreeAdmission admission,
            TreeBeforeCreateEvent legacyBefore,
            Action<string> onFault,
            TreeAfterCreateEvent legacyAfter)
        {
            _environment = environment;
            _world = environment.world;
            _admission = admission;
            _onFault = onFault;

            // Exactly one authored generator with prepared TreeInputs must be present; other
            // detail generators are ignored here.
            VoxelAuthoredDesignGenerator[] adapters = (_world.detailGenerators ??
                    Array.Empty<VoxelPlayDetailGenerator>())
                .OfType<VoxelAuthoredDesignGenerator>()
                .Where((value) => value.TreeInputs != null)
                .ToArray();
            if (adapters.Length != 1)
            {
                throw new InvalidOperationException("Protected tree admission requires one prepared authored generator.");
            }
            _generator = adapters[0];
            // The thread id comes from the generator before any other check, so
            // RequireAuthorityThread can run immediately.
            _ownerThread = _generator.AuthorityThread;
            RequireAuthorityThread();
            if (environment == null || _world == null)
            {
                throw new InvalidOperationException("Prepared tree owner is destroyed.");
            }
            // The admission must share the generator's planner instance and seed, and the geometry
            // instance must match. The seed is compared to the world seed after an int cast, so
            // uint 4294967295 matches a world seed of -1.
            if (_generator.HasGenerationFault ||
                _generator.HasAttachedAdmission ||
                !ReferenceEquals(admission.Planner, _generator.Planner) ||
                admission.Seed != _generator.Seed ||
                (int)admission.Seed != _world.seed ||
                !ReferenceEquals(admission.Geometry, Inputs.Geometry))
            {
                throw new InvalidOperationException("Admission must match the unbound prepared planner, seed and geometry.");
            }
            if (BeforeField == null || AfterField == null)
            {
                throw new InvalidOperationException("Pinned native tree event fields are unavailable.");
            }
            // Delegate equality compares invocation lists, so the live fields must equal the
            // declared legacy pair exactly.
            if (!object.Equals(ReadBefore(environment), legacyBefore) ||
                !object.Equals(ReadAfter(environment), legacyAfter))
            {
                throw new InvalidOperationException("Native tree callback inventory differs from the declared owned legacy pair.");
            }
            Delegate[] befores = legacyBefore == null
                ? Array.Empty<Delegate>() : legacyBefore.GetInvocationList();
            // Duplicate before-predicates are rejected, and at most one after observer is allowed.
            if (befores.Distinct().Count() != befores.Length ||
                (legacyAfter == null ? 0 : legacyAfter.GetInvocationList().Length) > 1)
            {
                throw new InvalidOperationException("Duplicate predicates or multiple legacy after observers are unsupported.");
            }
            // A snapshot of the detail generators, compared element by element in
            // ValidateOwnerInputs.
            _details = (_world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>()).ToArray();
            LegacyBefore = legacyBefore;
            LegacyAfter = legacyAfter;
            // One delegate instance is created and reused, so later subscribe, unsubscribe and
            // equality checks all refer to the same handler.
            Dispatcher = BeforeCreate;
            Inputs.Geometry.RequireAllUnchanged();
        }

        public static VoxelAuthoredTreeRuntime Attach(
            VoxelPlayEnvironment environment,
            VoxelAuthoredTreeAdmission admission,
            TreeBeforeCreateEvent legacyBefore,
            Action<string> onFault,
            TreeAfterCreateEvent legacyAfter = null)
        {
            if (environment == null || admission == null || onFault == null)
            {
                throw new ArgumentNullException();
            }
            // Validate both the exact pinned memory field and explicit owned
            // provenance before publishing the new predicate. A stale user
            // value, a stale owner registration, or an unproven working context
            // is rejected with the static chain and owner state unchanged.
            VoxelAuthoredDesignGenerator.RequirePreparedAuthority(admission.Planner);
            if (environment == null || environment.world == null)
            {
                throw new ArgumentNullException("environment");
            }
            VoxelAuthoredTreeRuntime runtime;
            // A second Attach for the same environment fails while the first owner is still
            // registered.
            if (Owners.TryGetValue(environment, out runtime))
            {
                throw new InvalidOperationException("Native tree admission already has an owner.");
            }
            // All constructor checks run before any mutation, so a failure at this point leaves
            // the environment untouched.
            runtime = new VoxelAuthoredTreeRuntime(
                environment, admission, legacyBefore, onFault, legacyAfter);
            // The legacy chain is removed before the dispatcher is added. The dispatcher then
            // becomes the only before-handler and calls the legacy predicates itself.
            environment.OnTreeBeforeCreate -= legacyBefore;
            environment.OnTreeBeforeCreate += runtime.Dispatcher;
            try
            {
                // Confirms that the field now holds exactly the dispatcher and that the
                // after-handler is unchanged.
                runtime.ValidateInventory();
                Owners.Add(environment, runtime);
                runtime._generator.AttachAdmissionValidation(
                    runtime.RequirePlanningHealth);
                runtime._generator.AttachNativeInitializationCallbacks(
                    runtime.PrepareNativeInputs, runtime.Latch);
                runtime._startupLifetime = VoxelNativeInitializationLifetime.Bind(
                    environment, runtime);
                // Ties this runtime's Dispose to the release of the world.
                VoxelPlay4RuntimeWorldOwnership.OnRelease(
                    runtime._world, runtime.Dispose);
            }
            catch
            {
                // Partial publication is fatal. Roll back only this runtime's
                // known registration; never blindly remove a live predecessor.
                if (runtime._startupLifetime != null)
                {
                    runtime._startupLifetime.Release(runtime);
                }
                // Restores the legacy chain in place of the dispatcher.
                environment.OnTreeBeforeCreate -= runtime.Dispatcher;
                environment.OnTreeBeforeCreate += legacyBefore;
                VoxelAuthoredTreeRuntime current;
                if (Owners.TryGetValue(environment, out current) && ReferenceEquals(current, runtime))
                {
                    Owners.Remove(environment);
                }
                throw;
            }
            return runtime;
        }

        /// <summary>Returns the unique owner, if any; never creates callback identity.</summary>
        public static bool TryGet(VoxelPlayEnvironment environment, out VoxelAuthoredTreeRuntime runtime)
        {
            runtime = null;
            // ReferenceEquals tests the reference itself rather than Unity's overloaded equality,
            // so an owner is still found for a destroyed environment that is still referenced.
            return !ReferenceEquals(environment, null) && Owners.TryGetValue(environment, out runtime);
        }

        public void RequireHealthy()
        {
            RequireAuthorityThread();
            RequireHealthy(false);
        }

        /// <summary>
        /// Fail-closed service check for planning. It validates ownership and
        /// native inputs while tolerating a native startup that has not yet
        /// completed.
        /// </summary>
        private void RequirePlanningHealth()
        {
            RequireAuthorityThread();
            // Passing planningDuringStartup skips the check that the startup has completed, so
            // planning can run while the startup is still in progress.
            RequireHealthy(false, true, true);
        }

        /// <summary>
        /// Read-only check that the owned native context is already initialized
        /// and bound. It never latches or awaits native startup.
        /// </summary>
        internal void RequireBoundHealthReadOnly()
        {
            RequireAuthorityThread();
            ValidateOwnerInputs();
            // All four conditions must already hold. Unlike RequireHealthy, failures here throw
            // without latching a fault.
            if (!_environment.initialized || !_wasInitialized ||
                !IsNativeInitializationComplete ||
                (_nativeStarted && !_nativeInputsReady))
            {
                throw new InvalidOperationException(
                    "The owned native tree context is not already initialized and bound.");
            }
            _generator.RequireBoundColumnContextReadOnly(_environment);
        }

        private void ValidateOwnerInputs()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException("Tree admission requires its authority thread.");
            }
            if (_disposed || _fault || _generator.HasGenerationFault)
            {
                throw new InvalidOperationException(FaultReason ?? "Protected tree runtime is disposed or faulted.");
            }
            // The world instance and the int-cast seed must both still match those captured at
            // construction.
            if (_environment == null || _world == null ||
                !ReferenceEquals(_environment.world, _world) ||
                _world.seed != (int)_admission.Seed)
            {
                throw new InvalidOperationException("Protected tree runtime owner, world or seed changed.");
            }
            ValidateInventory();
            VoxelPlayDetailGenerator[] details = _world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>();
            // Compares element by element, by reference, against the construction-time snapshot,
            // so any replacement or reordering counts as a change.
            if (details.Length != _details.Length || details.Where((value, index) => !ReferenceEquals(value, _details[index])).Any())
            {
                throw new InvalidOperationException("Prepared native detail producer inventory changed.");
            }
            Inputs.Geometry.RequireAllUnchanged();
        }

        /// <summary>
        /// nativeRequired demands a completed native context. bindColumns false checks only
        /// ownership. planningDuringStartup tolerates a startup that has not finished. Any failure
        /// latches a fault and is rethrown.
        /// </summary>
        private void RequireHealthy(
            bool nativeRequired, bool bindColumns = true,
            bool planningDuringStartup = false)
        {
            try
            {
                ValidateOwnerInputs();
                if (!bindColumns)
                {
                    return;
                }
                // The environment is already initialized but the owned callback has not run, which
                // is acceptable only for planning.
                if (_nativeStarted && !_nativeCompleted &&
                    _environment.initialized && !planningDuringStartup)
                {
                    throw new InvalidOperationException(
                        "Native initialization has not completed its owned callback.");
                }
                // Inputs are not yet certified. This fails if the environment is initialized or
                // native generation is required; otherwise it returns without binding columns.
                if (_nativeStarted && !_nativeInputsReady)
                {
                    if (nativeRequired || _environment.initialized)
                    {
                        throw new InvalidOperationException("Native startup has not certified its procedural inputs.");
                    }
                    return;
                }
                // Records that initialization was seen, so a later uninitialized state fails at
                // the last branch.
                if (_environment.initialized)
                {
                    _wasInitialized = true;
                    _generator.RequireColumnContext();
                }
                else if (_nativeStarted && _nativeInputsReady && !_nativeCompleted && !nativeRequired)
                {
                    // Startup is still in progress but its inputs are certified;
                    // rebind the column context before continuing.
                    _generator.RequireColumnContext();
                    return;
                }
                else if (nativeRequired || _wasInitialized)
                {
                    throw new InvalidOperationException("Native tree admission requires its initialized owner.");
                }
            }
            catch (Exception error) { Latch(error.Message); throw; }
        }

        public static void InitializeNativeEnvironment(VoxelPlayEnvironment environment, bool loadSavedGame = false)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            VoxelAuthoredTreeRuntime runtime;
            // Owned environments go through the protected startup, and all others initialize
            // directly.
            if (TryGet(environment, out runtime))
            {
                runtime.StartNativeInitialization(loadSavedGame);
                return;
            }
            if (loadSavedGame)
            {
                environment.InitAndLoadSaveGame();
            }
            else
            {
                environment.Init();
            }
        }

        private void StartNativeInitialization(bool loadSavedGame)
        {
            RequireAuthorityThread();
            RequireHealthy(false, false);
            // Each owner permits only one startup, and only if it has never seen the environment
            // initialized.
            if (_nativeStarted || _wasInitialized)
            {
                throw new InvalidOperationException("A protected native startup requires a fresh prepared owner.");
            }
            Action load = null;
            if (loadSavedGame)
            {
                // The private save-load method is bound only after its signature is checked to be
                // a void method with no parameters. It runs only after completion succeeds.
                MethodInfo method = typeof(VoxelPlayEnvironment).GetMethod(
                    "MayLoadSaveGame", BindingFlags.NonPublic | BindingFlags.Instance);
                if (method == null || method.ReturnType != typeof(void) || method.GetParameters().Length != 0)
                {
                    throw new InvalidOperationException("Pinned native save-load initialization callback changed.");
                }
                load = (Action)Delegate.CreateDelegate(
                    typeof(Action), _environment, method);
            }
            // Set before Init so that PrepareNativeInputs, called during Init, sees an owned
            // startup in progress.
            _nativeStarted = true;
            // Until completion, any error or exception written to the Unity log latches a fault.
            Application.logMessageReceived += ObserveStartupException;
            _observingStartupExceptions = true;
            // The permit predicate holds only between certification and completion, and only while
            // the runtime is neither disposed nor faulted.
            _startup = new VoxelNativeInitializationPermit(
                _environment, _generator, _admission.Seed,
                () => _nativeStarted && _nativeInputsReady && !_nativeCompleted && !_disposed && !_fault);
            try
            {
                // Latch on failure instead of reinitializing a possibly
                // mutated environment.
                _environment.Init(() =>
                {
                    try
                    {
                        // Completion is rejected unless PrepareNativeInputs certified the inputs
                        // and the environment reports itself initialized.
                        if (_disposed || _fault || !_nativeInputsReady || !_environment.initialized)
                        {
                            throw new InvalidOperationException("Native initialization completed without certified procedural inputs.");
                        }
                        _nativeCompleted = true;
                        _wasInitialized = true;
                        _startup.Revoke();
                        StopObservingStartupExceptions();
                        // Runs after the flags are set, so the full health check binds the column
                        // context on the initialized environment before any save load.
                        RequireHealthy();
                        if (load != null)
                        {
                            load();
                        }
                    }
                    catch (Exception error) { Latch(error.Message); throw; }
                });
            }
            catch (Exception error) { Latch(error.Message); throw; }
        }

        /// <summary>Permanently stops this exact owner's native startup wait.</summary>
        public void AbortNativeInitialization()
        {
            RequireAuthorityThread();
            // Does nothing when no owned startup is pending or a fault is already latched.
            if (_disposed || !_nativeStarted || _nativeCompleted ||
                _fault)
            {
                return;
            }
            try
            {
                Latch("Owned native initialization was canceled before completion.");
            }
            finally
            {
                if (_environment != null)
                {
                    // Runs in finally, so the startup coroutines stop even if Latch throws, for
                    // example from onFault.
                    _environment.StopAllCoroutines();
                }
            }
        }

        private void ObserveStartupException(
            string message, string stackTrace, LogType type)
        {
            // Warnings and ordinary logs are ignored, as are messages logged after completion,
            // disposal or an earlier fault.
            if ((type == LogType.Exception || type == LogType.Error) &&
                !_nativeCompleted && !_disposed && !_fault)
            {
                Latch("Error or exception during owned native initialization: " + message);
            }
        }

        private void StopObservingStartupExceptions()
        {
            // Makes unsubscribing idempotent, so Latch, Dispose and completion can all call it.
            if (!_observingStartupExceptions)
            {
                return;
            }
            Application.logMessageReceived -= ObserveStartupException;
            _observingStartupExceptions = false;
        }

        /// <summary>
        /// Invoked by native detail initialization; certifies the procedural
        /// inputs once during the owned native startup.
        /// </summary>
        private void PrepareNativeInputs()
        {
            RequireAuthorityThread();
            try
            {
                RequireHealthy(false, false);
                // Without an owned startup, certification is accepted only for an environment that
                // is already initialized.
                if (!_nativeStarted)
                {
                    if (!_environment.initialized)
                    {
                        throw new InvalidOperationException("Protected generation requires an owned native startup.");
                    }
                    _wasInitialized = true;
                    _generator.RequireColumnContext();
                    return;
                }
                if (_nativeInputsReady)
                {
                    _generator.RequireColumnContext();
                    return;
                }
                // Certification must happen while the owned startup is still running, before the
                // environment reports itself initialized.
                if (_environment.initialized)
                {
                    throw new InvalidOperationException("Native detail Init must certify inputs during the owned startup phase.");
                }
                // The flag is set before the permit check because the permit's predicate requires
                // _nativeInputsReady.
                _nativeInputsReady = true;
                _startup.Require(_environment, _admission.Seed);
                _generator.PrepareNativeInitialization(_environment, _startup);
            }
            catch (Exception error) { Latch(error.Message); throw; }
        }

        private bool BeforeCreate(Vector3d root, ModelDefinition model)
        {
            RequireAuthorityThread();
            try
            {
                // Tree placement requires a fully initialized and bound native context.
                RequireHealthy(true);
                // Authored admission runs first, so legacy predicates see only trees it allowed.
                // Each call increments exactly one counter unless it throws.
                if (!_admission.Allows(model, root))
                {
                    AuthoredVetoes++;
                    return false;
                }
                // Each predicate is invoked on its own and stops at the first false, because
                // invoking a multicast delegate would return only the last predicate's result.
                Delegate[] list = LegacyBefore == null ? Array.Empty<Delegate>() : LegacyBefore.GetInvocationList();
                for (int i = 0; i < list.Length; i++)
                {
                    if (!((TreeBeforeCreateEvent)list[i])(root, model))
                    {
                        LegacyVetoes++;
                        return false;
                    }
                }
                AllowedTrees++;
                return true;
            }
            catch (Exception error) { Latch(error.Message); throw; }
        }

        private void ValidateInventory()
        {
            if (!object.Equals(ReadBefore(_environment), Dispatcher) ||
                !object.Equals(ReadAfter(_environment), LegacyAfter))
            {
                throw new InvalidOperationException("Owned native tree callback inventory drifted.");
            }
        }

        private static TreeBeforeCreateEvent ReadBefore(VoxelPlayEnvironment environment)
        {
            return (TreeBeforeCreateEvent)BeforeField.GetValue(environment);
        }

        private static TreeAfterCreateEvent ReadAfter(VoxelPlayEnvironment environment)
        {
            return (TreeAfterCreateEvent)AfterField.GetValue(environment);
        }

        /// <summary>
        /// Keeps the first reason only. Revocation, generator fault, disabling the environment and
        /// stopping coroutines are repeated on every call, while onFault runs just once.
        /// </summary>
        private void Latch(string reason)
        {
            RequireAuthorityThread();
            if (!_fault)
            {
                FaultReason = reason;
                _fault = true;
            }
            if (_startup != null)
            {
                _startup.Revoke();
            }
            StopObservingStartupExceptions();
            _generator.LatchGenerationFault();
            if (_environment != null)
            {
                _environment.enabled = false;
            }
            if (_nativeStarted && !_nativeCompleted && _environment != null)
            {
                // Cancel the pending native startup instead of retrying it.
                _environment.StopAllCoroutines();
            }
            if (!_notified)
            {
                _notified = true;
                _onFault(FaultReason);
            }
        }

        public void Detach() { Dispose(); }

        /// <summary>
        /// Idempotent. It faults the generator so planning stops, revokes the permit and
        /// unsubscribes the dispatcher.
        /// </summary>
        public void Dispose()
        {
            RequireAuthorityThread();
            if (_disposed) return;
            _disposed = true;
            _generator.LatchGenerationFault();
            if (_startup != null)
            {
                _startup.Revoke();
            }
            StopObservingStartupExceptions();
            if (_environment != null)
            {
                // An environment now bound to a different world is left enabled.
                if (ReferenceEquals(_environment.world, _world))
                {
                    // Only disable an environment still bound to this owner's world.
                    _environment.enabled = false;
                }
                _environment.OnTreeBeforeCreate -= Dispatcher;
            }
            if (_startupLifetime != null)
            {
                _startupLifetime.Release(this);
            }
            VoxelAuthoredTreeRuntime current;
            // Only this runtime's own registration is removed, never a different owner's.
            if (Owners.TryGetValue(_environment, out current) && ReferenceEquals(current, this))
            {
                Owners.Remove(_environment);
            }
        }

        private void RequireAuthorityThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException("Tree admission operations require the prepared world's authority thread.");
            }
        }
    }
}
