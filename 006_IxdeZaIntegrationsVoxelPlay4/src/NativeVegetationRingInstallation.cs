/*
 * Guards and tears down a vegetation-ring installation bound to one VoxelPlayEnvironment,
 * capturing that environment's world and terrain generator at construction. RequireTarget and
 * RequireOriginal re-verify that the environment is still the same initialized, owned, disabled
 * and synchronous instance, and that its ring storage is still the empty array recorded for it.
 * CheckExpiry bounds work by a shared Stopwatch deadline. Release clears and returns held storage
 * and handles once, on the constructing thread, then passes the instance to the release callback.
 */
using System;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal sealed partial class NativeVegetationRingInstallation
    {
        readonly VoxelPlayEnvironment _environment;
        readonly WorldDefinition _world;
        readonly VoxelPlayTerrainGenerator _terrain;
        /// <summary>
        /// Called at the end of Release, before the released flag is set; if it throws, a later
        /// Release repeats only the checks and this callback, because the held fields are already
        /// null.
        /// </summary>
        readonly Action<NativeVegetationRingInstallation> _release;
        IDisposable _ticket, _borrow;
        Array _array;
        bool _mayAlias;
        bool _released;
        internal bool MayHaveNativeAliases => _mayAlias;
        /// <summary>
        /// Set by the field initializer, so this is the constructing thread; Release and
        /// RequireTarget reject every other thread.
        /// </summary>
        readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        internal NativeVegetationRingInstallation(VoxelPlayEnvironment environment, Action<NativeVegetationRingInstallation> release)
        {
            _environment = environment;
            _world = environment.world;
            _terrain = _world.terrainGenerator;
            _release = release;
        }

        /// <summary>
        /// sharedEnd is a Stopwatch timestamp; zero counts as no allowance, so it throws just as a
        /// deadline already reached does.
        /// </summary>
        static void CheckExpiry(long sharedEnd)
        {
            if (sharedEnd == 0 || System.Diagnostics.Stopwatch.GetTimestamp() >= sharedEnd) throw new TimeoutException("Original vegetation child shared allowance expired.");
        }

        void RequireTarget(NativeVegetationRingLayout layout, FrozenContentRegistry content, VoxelPlay4ChunkCodec codec, NativeStorageBudget budget, VoxelFrozenColumnInputs.PaintNumericInstallation numeric)
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread
                || layout.MainThread.GetValue(_environment) != Thread.CurrentThread
                || _environment == null
                || _environment.GetType() != typeof(VoxelPlayEnvironment)
                || !_environment.initialized || _environment.enabled || _environment.multiThreadGeneration || _environment.enableVegetation
                || _environment.executePendingTasks || !_environment.applicationIsPlaying || _environment.world == null
                || _environment.world != _world || _world.terrainGenerator != _terrain
                || !VoxelPlay4RuntimeWorldOwnership.Owns(_environment.world, _environment)
                || numeric == null || codec == null) throw new InvalidOperationException("Vegetation child must remain exact, initialized, owned, disabled and synchronous without pending execution.");
            numeric.RequireVegetationInstallation(_environment, codec, budget);
            codec.RequireOwnedVegetationBindings(_environment, content);
        }

        void RequireOriginal(NativeVegetationRingLayout layout, Array original, int first, int last)
        {
            // Equal first and last indices mean the ring holds nothing; with an unchanged array
            // reference and an empty creation queue, this shows the storage is still the one
            // recorded earlier.
            if (!ReferenceEquals(layout.ReadArray(_environment), original) || (int)layout.First.GetValue(_environment) != first || (int)layout.Last.GetValue(_environment) != last
                || _environment.vegetationInCreationQueueCount != 0 || first != last) throw new InvalidOperationException("Vegetation child no longer has its exact original empty ring.");
        }

        internal void Release(NativeWorkerRetirementProof proof)
        {
            if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Vegetation cleanup belongs to its owner thread.");
            if (_released) return;
            // When storage may be aliased natively, refund waits for proof that native workers are
            // retired and for the world and terrain references to compare equal to null.
            if (_mayAlias)
            {
                if (proof == null) throw new InvalidOperationException("Vegetation target storage requires exact native retirement proof.");
                proof.RequireRetired(_environment);
                if (_world != null || _terrain != null) throw new InvalidOperationException("Installed vegetation world and terrain must finish Unity destruction before storage refund.");
            }
            // The array is zeroed before its reference is dropped, then the borrow is disposed
            // before the ticket.
            if (_array != null) { Array.Clear(_array, 0, _array.Length); _array = null; }
            if (_borrow != null) { _borrow.Dispose(); _borrow = null; }
            if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            _release(this);
            _released = true;
        }
    }
}
