using System;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4 {
    /// <summary>
    /// Owns the storage budget that native initialization's first meshing draws from, for one
    /// world from preparation until the world releases it. Installed in the world's runtime
    /// ownership, at most once a world; every stage method requires the preparing thread.
    /// </summary>
    internal sealed class NativeRootInitialMesherConstruction : IDisposable {
        private VoxelPlayEnvironment _environment;
        private WorldDefinition _world;
        private NativeStorageBudget _budget;
        private readonly int _thread;
        private bool _initialized, _joined;

        private NativeRootInitialMesherConstruction(VoxelPlayEnvironment environment, NativeStorageBudget budget) {
            _environment = environment; _world = environment.world; _budget = budget;
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Prepares and installs the owner for an environment that has a world and is not yet
        /// initialized. A refusal gives its reason and installs nothing.
        /// </summary>
        internal static bool TryPrepare(VoxelPlayEnvironment environment, NativeStorageBudget budget,
            out NativeRootInitialMesherConstruction construction, out string reason) {
            construction = null; reason = null;
            if (environment == null || environment.world == null) { reason = "Initial mesher construction requires an environment with a world."; return false; }
            if (budget == null || budget.MaximumBytes <= 0 || budget.MaximumReservations <= 0) { reason = "Initial mesher construction requires a positive storage budget."; return false; }
            if (environment.initialized) { reason = "Initial mesher construction must precede native initialization."; return false; }
            var owner = new NativeRootInitialMesherConstruction(environment, budget);
            VoxelPlay4RuntimeWorldOwnership.InstallInitialMesher(environment.world, owner);
            construction = owner;
            return true;
        }

        /// <summary>Runs native initialization once, with this owner installed.</summary>
        internal void InitializeNativeEnvironment() {
            Need(_environment != null && !_initialized && !_joined, "initialization already ran or the owner is closed");
            _initialized = true;
            VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(_environment);
        }

        internal NativeStorageBudget RequireBudget(VoxelPlayEnvironment environment) {
            Need(_budget != null && !_joined && ReferenceEquals(environment, _environment), "budget requested for a foreign or closed environment");
            return _budget;
        }

        internal void ObserveNativeDisposed(VoxelPlayEnvironment environment, WorldDefinition world) {
            Need(ReferenceEquals(environment, _environment) && ReferenceEquals(world, _world), "foreign native join");
            _joined = true;
        }

        public void Dispose() { _budget = null; _environment = null; _world = null; }

        private void Need(bool value, string message) {
            if (!value || _thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Initial mesher construction: " + message + ".");
        }
    }
}
