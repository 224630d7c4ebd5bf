/*
 * Accepts each event id at most once and only in rising order, after a snapshot has set the
 * starting point.
 */
using IxdeZa.Core.Kernel;
using UnityEngine;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Monotonic event id filter for snapshot and event delivery.
    /// </summary>
    public sealed class IxdeZaProjectileEventCursor
    {
        private bool _ready;
        private ulong _last;

        public bool IsReset => !_ready && _last == 0UL;

        public void Reset()
        {
            _ready = false;
            _last = 0UL;
        }

        public void ObserveSnapshot(ulong lastEventId)
        {
            // The first snapshot after Reset sets the baseline even if it is lower; later
            // snapshots can only raise it. Example: snapshot 10, then TryAccept(11) is true,
            // TryAccept(11) again is false, and snapshot 8 keeps 11.
            if (!_ready || lastEventId > _last)
            {
                _last = lastEventId;
            }

            _ready = true;
        }

        public bool TryAccept(ulong eventId)
        {
            // Id 0 is always rejected, and so is every id that arrives before any snapshot.
            if (!_ready || eventId == 0UL || eventId <= _last)
            {
                return false;
            }

            _last = eventId;
            return true;
        }
    }
}
