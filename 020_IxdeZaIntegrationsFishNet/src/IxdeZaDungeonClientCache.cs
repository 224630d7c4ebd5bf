/*
 * Holds the latest dungeon instance received from the server and turns each incoming snapshot or
 * delta into change events. Both apply methods record the broadcast's server tick and replace the
 * whole cached instance with the received one. They then compare it with the previous lifecycle
 * and boss health to decide which change events to raise. The countdown events fire on every apply
 * while the lifecycle is Collapsing or Escaping. Clear drops the instance but leaves
 * LastServerTick as it was.
 */
using System;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Boundary client cache for dungeon instance state received from the server.
    /// </summary>
    public sealed class IxdeZaDungeonClientCache
    {
        /// <summary>
        /// Raised on every applied snapshot or delta, even when nothing in the instance differs
        /// from the cached one.
        /// </summary>
        public event Action<IxdeZaDungeonInstanceWire> DungeonStateChanged;
        public event Action<DungeonLifecycle> LifecycleChanged;
        public event Action<float> CollapseWarningTicked;
        public event Action<float> EscapeCountdownTicked;
        public event Action<uint, uint> BossHealthChanged;

        private IxdeZaDungeonInstanceWire _currentInstance;
        private bool _hasInstance;
        private uint _lastServerTick;

        public IxdeZaDungeonInstanceWire CurrentInstance => _currentInstance;
        /// <summary>
        /// False after Clear, and false when the last broadcast carried an invalid instance.
        /// </summary>
        public bool HasInstance => _hasInstance && _currentInstance.IsValid;
        public uint LastServerTick => _lastServerTick;

        public void ApplySnapshot(IxdeZaDungeonSnapshotBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            // With no cached instance the previous values count as 0. A first broadcast whose
            // lifecycle byte is 0 therefore raises no LifecycleChanged, while any other lifecycle
            // value does.
            byte previousLifecycle = _hasInstance ? _currentInstance.Lifecycle : (byte)0;
            uint previousBossHp = _hasInstance ? _currentInstance.BossCurrentHealth : 0u;

            _currentInstance = broadcast.Instance;
            _hasInstance = _currentInstance.IsValid;

            DungeonStateChanged?.Invoke(_currentInstance);

            if (_currentInstance.Lifecycle != previousLifecycle)
            {
                LifecycleChanged?.Invoke((DungeonLifecycle)_currentInstance.Lifecycle);
            }
            // Unlike ApplyDelta, a snapshot also raises BossHealthChanged when the received
            // instance is invalid, even if the health value equals the previous one.
            if (_currentInstance.BossCurrentHealth != previousBossHp || !_hasInstance)
            {
                BossHealthChanged?.Invoke(_currentInstance.BossCurrentHealth, _currentInstance.BossMaxHealth);
            }

            // Timers are re-reported on each apply rather than only when they change, so listeners
            // get one tick per broadcast in these two states.
            if (_currentInstance.Lifecycle == (byte)DungeonLifecycle.Collapsing)
            {
                CollapseWarningTicked?.Invoke(_currentInstance.WarningTimeRemainingSeconds);
            }
            else if (_currentInstance.Lifecycle == (byte)DungeonLifecycle.Escaping)
            {
                EscapeCountdownTicked?.Invoke(_currentInstance.EscapeTimeRemainingSeconds);
            }
        }

        public void ApplyDelta(IxdeZaDungeonDeltaBroadcast broadcast)
        {
            _lastServerTick = broadcast.ServerTick;
            byte previousLifecycle = _hasInstance ? _currentInstance.Lifecycle : (byte)0;
            uint previousBossHp = _hasInstance ? _currentInstance.BossCurrentHealth : 0u;

            _currentInstance = broadcast.Instance;
            _hasInstance = _currentInstance.IsValid;

            DungeonStateChanged?.Invoke(_currentInstance);

            if (_currentInstance.Lifecycle != previousLifecycle)
            {
                LifecycleChanged?.Invoke((DungeonLifecycle)_currentInstance.Lifecycle);
            }
            // Deltas report boss health only when the value differs from the prior cached one, or
            // from 0 when there was no prior instance.
            if (_currentInstance.BossCurrentHealth != previousBossHp)
            {
                BossHealthChanged?.Invoke(_currentInstance.BossCurrentHealth, _currentInstance.BossMaxHealth);
            }

            if (_currentInstance.Lifecycle == (byte)DungeonLifecycle.Collapsing)
            {
                CollapseWarningTicked?.Invoke(_currentInstance.WarningTimeRemainingSeconds);
            }
            else if (_currentInstance.Lifecycle == (byte)DungeonLifecycle.Escaping)
            {
                EscapeCountdownTicked?.Invoke(_currentInstance.EscapeTimeRemainingSeconds);
            }
        }

        public void Clear()
        {
            // LastServerTick keeps the last received value.
            _currentInstance = default;
            _hasInstance = false;
        }
    }
}
