using System;

namespace IxdeZa.Core.Entities
{
	public sealed partial class DroppedItemStore
	{
		public sealed partial class PreparedDropSpawnBatch
		{
			/// <summary>
			/// Ends the batch: the store accepts other mutations again.
			/// </summary>
			private void Release()
			{
				_finished = true;
				if (ReferenceEquals(_owner._activePreparedSpawnBatch, this))
					_owner._activePreparedSpawnBatch = null;
				_mutation.Dispose();
			}
		}

		public sealed partial class PreparedDropSpawn
		{
			/// <summary>Keeps the applied row and ends the prepared spawn.</summary>
			public void Complete()
			{
				if (_completed || _rolledBack)
					return;
				EnsureActive();
				if (!_applied)
					throw new InvalidOperationException("The prepared drop spawn has not been applied.");
				_completed = true;
				Release();
			}

			/// <summary>
			/// Discards the prepared spawn. An applied row is removed only while the store still
			/// holds exactly what Apply produced; after Complete this does nothing.
			/// </summary>
			public void Rollback()
			{
				if (_completed || _rolledBack)
					return;
				EnsureActive();
				if (_applied)
				{
					if (_owner._revision != _nextRevision
						|| !_owner._drops.TryGetValue(_item.Entity, out DroppedItemSnapshot? current)
						|| !ReferenceEquals(current, _item))
						throw new InvalidOperationException("The applied drop spawn changed.");
					_owner._drops.Remove(_item.Entity);
					_owner._revision = _baseRevision;
				}
				_rolledBack = true;
				Release();
			}

			private void Release()
			{
				if (ReferenceEquals(_owner._activePreparedSpawn, this))
					_owner._activePreparedSpawn = null;
				_mutation.Dispose();
			}
		}
	}
}
