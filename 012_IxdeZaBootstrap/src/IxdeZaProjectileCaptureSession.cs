using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Reads and advances through whichever form the session holds. A legacy list belongs to no
    /// particular authority, so it counts as current for any; an owned view answers for its own
    /// loan.
    /// </summary>
    internal readonly ref partial struct IxdeZaProjectileCaptureSession
    {
        // The shorthand TryBegin passes these defaults by reference; as static fields they outlive
        // the session it hands back, which a local would not.
        private static readonly CoreCaptureRuntimeContext DefaultEngineContext = default;
        private static readonly TimedProjectileOwnedIO NoOwnedIO = default;

        internal bool IsFor(TimedProjectileItemAuthority producer, FrozenContentRegistry registry)
            => !_owned || _capture.IsFor(producer, registry);

        internal CoreMemoryStatus TryGetCount(out int count)
        {
            if (_owned) return _capture.TryGetCount(out count);
            count = _legacy.Count;
            return CoreMemoryStatus.Success;
        }

        internal CoreMemoryStatus TryRead(int index, out ProjectileCaptureRow row)
        {
            if (_owned) return _capture.TryRead(index, out row);
            row = default;
            if (index < 0 || index >= _legacy.Count) return CoreMemoryStatus.InvalidArgument;
            row = new ProjectileCaptureRow(_legacy[index]);
            return CoreMemoryStatus.Success;
        }

        /// <summary>
        /// An owned session with its I/O bundle advances through the bundle's fixed output banks;
        /// without one it advances against the captured view; a legacy session advances plainly.
        /// </summary>
        internal TimedProjectileAdvanceDecision Advance(
            TimedProjectileItemAuthority authority, ulong instanceId, ulong serverTick, ITimedProjectileWorldQuery world)
        {
            if (!_owned) return authority.Advance(instanceId, serverTick, world);
            if (_ownedIO.IsValid) return _ownedIO.AdvanceWithCaptureThroughOwnedIO(authority, instanceId, serverTick, world, in _capture);
            return authority.AdvanceWithCapture(instanceId, serverTick, world, in _capture);
        }

        /// <summary>Closes the owned loan; a legacy list holds nothing to close.</summary>
        public void Dispose()
        {
            if (_owned) _capture.Dispose();
        }
    }
}
