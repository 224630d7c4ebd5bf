using System;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Keeps the native player's life a projection of the game's own health. Damage that the
    /// engine deals to the native player (falls, lava, drowning) is taken back off the projected
    /// life and handed to the game's damage rule; the native life is then set again from the
    /// game's health, so the game stays the only authority on how much health is left.
    /// </summary>
    public sealed class VoxelPlay4PlayerHealthBridge : IDisposable
    {
        private VoxelPlayPlayer _player;
        private Func<int, bool> _applyDamage;
        private Func<VoxelPlay4HealthView?> _capture;
        private bool _projected;
        private int _projectedLife;

        public VoxelPlay4PlayerHealthBridge(VoxelPlayPlayer player, Func<int, bool> applyDamage, Func<VoxelPlay4HealthView?> capture)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            _player = player;
            _applyDamage = applyDamage ?? throw new ArgumentNullException(nameof(applyDamage));
            _capture = capture ?? throw new ArgumentNullException(nameof(capture));
            Synchronize();
        }

        /// <summary>
        /// Hands any native life lost since the last projection to the damage rule, then projects
        /// the game's health onto the native player. With no health to show (the game is not
        /// ready) the native life is left alone and nothing counts as damage.
        /// </summary>
        public void Synchronize()
        {
            if (_player == null) return;
            if (_projected)
            {
                int lost = _projectedLife - _player.life;
                if (lost > 0) _applyDamage(lost);
            }
            VoxelPlay4HealthView? view = _capture();
            if (!view.HasValue)
            {
                _projected = false;
                return;
            }
            _player.totalLife = view.Value.Maximum;
            _player.life = view.Value.Current;
            _projectedLife = view.Value.Current;
            _projected = true;
        }

        public void Dispose()
        {
            _player = null;
            _applyDamage = null;
            _capture = null;
            _projected = false;
        }
    }
}
