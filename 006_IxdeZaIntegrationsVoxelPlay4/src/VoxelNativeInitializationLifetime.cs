/*
 * Ties native procedural startup to the lifetime of a Voxel Play environment and gates that
 * startup behind a revocable permit. Bind attaches a component to the environment's GameObject
 * that holds the runtime. If that component is disabled after having been enabled, or is
 * destroyed, it calls AbortNativeInitialization, until Release detaches it. The permit snapshots
 * the owner, its world, terrain generator, design generator, seed and calling thread. It counts as
 * current only while all of these still hold and the supplied phase predicate returns true.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Authoring;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelNativeInitializationLifetime : MonoBehaviour
    {
        private VoxelAuthoredTreeRuntime _runtime;
        /// <summary>
        /// Set by OnEnable, so OnDisable only aborts when this component was enabled at some point.
        /// </summary>
        private bool _armed;
        internal static VoxelNativeInitializationLifetime Bind(VoxelPlayEnvironment environment, VoxelAuthoredTreeRuntime runtime)
        {
            var lifetime = environment.gameObject.AddComponent<VoxelNativeInitializationLifetime>();
            lifetime._runtime = runtime;
            return lifetime;
        }
        private void OnEnable()
        {
            _armed = true;
        }
        private void OnDisable()
        {
            if (_armed) _runtime?.AbortNativeInitialization();
        }
        private void OnDestroy()
        {
            _runtime?.AbortNativeInitialization();
        }

        internal void Release(VoxelAuthoredTreeRuntime runtime)
        {
            // Only the runtime that was bound can release; a release for any other runtime is
            // ignored.
            if (!ReferenceEquals(_runtime, runtime)) return;
            // Clearing first means the OnDisable and OnDestroy caused by the destruction below
            // find no runtime and do not abort.
            _runtime = null;
            // Unity's overloaded null check: the component may already be destroyed.
            if (this == null) return;
            if (Application.isPlaying) Destroy(this); else DestroyImmediate(this);
        }
    }
    internal sealed class VoxelNativeInitializationPermit
    {
        private readonly VoxelPlayEnvironment _owner;
        private readonly WorldDefinition _world;
        private readonly VoxelPlayTerrainGenerator _terrain;
        private readonly VoxelAuthoredDesignGenerator _generator;
        private readonly uint _seed;
        private readonly int _thread;
        private readonly Func<bool> _phaseCurrent;
        private bool _revoked;
        internal VoxelNativeInitializationPermit(VoxelPlayEnvironment owner, VoxelAuthoredDesignGenerator generator, uint seed, Func<bool> phaseCurrent)
        {
            _owner = owner; _world = owner.world; _terrain = _world.terrainGenerator; _generator = generator;
            _seed = seed; _thread = generator.AuthorityThread; _phaseCurrent = phaseCurrent;
        }
        internal bool IsCurrent
        {
            get
            {
                // Thread, revocation and phase are checked first; Revoke has no undo, so a revoked
                // permit never becomes current again.
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread || _revoked || !_phaseCurrent()) return false;
                if (_owner == null || !_owner.isActiveAndEnabled || _world == null || _terrain == null ||
                    !ReferenceEquals(_owner.world, _world) || !ReferenceEquals(_world.terrainGenerator, _terrain) ||
                    !_terrain.isInitialized || _world.seed != (int)_seed) return false;
                // The design generator must still sit at its recorded slot in the world's detail
                // generator array.
                int index = _generator.detailGeneratorIndex;
                return _world.detailGenerators != null && index >= 0 && index < _world.detailGenerators.Length
                    && ReferenceEquals(_world.detailGenerators[index], _generator);
            }
        }
        internal void Require(VoxelPlayEnvironment owner, uint seed)
        {
            if (!ReferenceEquals(owner, _owner) || seed != _seed || !IsCurrent)
                throw new InvalidOperationException("Native procedural startup permit is absent, out of phase or bound to another owner.");
        }
        internal void Revoke() { _revoked = true; }
    }

}
