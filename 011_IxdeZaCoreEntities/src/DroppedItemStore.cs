/*
 * Keeps the dropped-item rows for a world, keyed by entity, under one store-wide revision that
 * advances on every successful change. Each mutating path first enters a scope from the shared
 * reservation and then refuses to run while a prepared spawn or spawn batch is outstanding. The
 * prepared objects validate everything up front but publish nothing until Apply, which rechecks
 * the base revision. They keep their mutation scope open until they finish. Snapshots and
 * revisioned deltas let another store copy this one, and each delta is applied only on top of the
 * exact revision it was built from.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
	public sealed partial class DroppedItemStore
	{
		/// <summary>
		/// Every insert keys a row by that row's own Entity, so a key always matches its row.
		/// </summary>
		private readonly Dictionary<EntityId, DroppedItemSnapshot> _drops =
			new Dictionary<EntityId, DroppedItemSnapshot>();
		private readonly StoreMutationReservation _mutations =
			new StoreMutationReservation();
		/// <summary>
		/// A single spawn, remove or merge advances this by one, and an applied batch advances it
		/// by its item count. Snapshots and deltas set it directly.
		/// </summary>
		private ulong _revision;
		/// <summary>
		/// At most one of this field and the batch field is set, because every prepare path calls
		/// EnsureNoPreparedSpawn before publishing.
		/// </summary>
		private PreparedDropSpawn? _activePreparedSpawn;
		private PreparedDropSpawnBatch? _activePreparedSpawnBatch;

		/// <summary>Sole reservation point for any synchronous dropped-item projection.</summary>
		public bool TryReserveMutations(out IDisposable? reservation)
		{
			return _mutations.TryReserve(out reservation);
		}

		public int Count => _drops.Count;
		public ulong Revision => _revision;
		public bool HasPreparedSpawn =>
			_activePreparedSpawn is not null || _activePreparedSpawnBatch is not null;

		/// Prepared construction-only transaction for a validated family of new
		/// independently keyed drops. No immutable row is exposed until Apply publishes
		/// every row and the one shared next drop-store revision together.
		public sealed partial class PreparedDropSpawnBatch : IDisposable
		{
			private readonly DroppedItemStore _owner;
			private readonly DroppedItemSnapshot[] _items;
			private readonly ulong _baseRevision;
			private readonly StoreMutationReservation.MutationScope _mutation;
			private bool _applied;
			private bool _finished;

			internal PreparedDropSpawnBatch(
				DroppedItemStore owner,
				DroppedItemSnapshot[] items,
				ulong baseRevision,
				StoreMutationReservation.MutationScope mutation)
			{
				_owner = owner;
				_items = items;
				_baseRevision = baseRevision;
				_mutation = mutation;
			}

			public void Apply()
			{
				EnsureActive();
				if (_applied)
					throw new InvalidOperationException(
						"The spawn batch was already applied.");
				// Any direct mutation or snapshot load since preparation invalidates the batch. In
				// practice the held mutation scope and the prepared-spawn guard already block
				// those paths.
				if (_owner._revision != _baseRevision)
					throw new InvalidOperationException(
						"The drop store changed while a batch was prepared.");

				int countAdded = 0;
				try
				{
					// countAdded counts only rows actually inserted, so the catch block removes
					// exactly those rows.
					for (; countAdded < _items.Length; countAdded++)
						_owner._drops.Add(
							_items[countAdded].Entity,
							_items[countAdded]);
					// The prepare step refused counts that would overflow, so this sum fits. For
					// example, base 5 with 3 items publishes revision 8.
					_owner._revision = _baseRevision + (ulong)_items.Length;
					_applied = true;
				}
				catch
				{
					// The revision is written only after the loop, so undoing the inserted rows
					// fully restores the store before the exception propagates.
					for (int i = 0; i < countAdded; i++)
						_owner._drops.Remove(_items[i].Entity);
					throw;
				}
			}

			public void Complete()
			{
				// Calling this again after the batch has finished does nothing.
				if (_finished)
					return;
				EnsureActive();
				if (!_applied)
					throw new InvalidOperationException(
						"The spawn batch has not been applied.");
				Release();
			}

			public void Rollback()
			{
				if (_finished)
					return;
				EnsureActive();
				if (_applied)
				{
					// Before removing anything, the rollback confirms that the store is still
					// exactly at the applied revision and still holds these same row instances.
					// This way it either removes the whole batch or throws without changing
					// anything.
					if (_owner._revision != _baseRevision + (ulong)_items.Length)
						throw new InvalidOperationException(
							"The applied spawn batch revision changed.");
					foreach (DroppedItemSnapshot item in _items)
						if (!_owner._drops.TryGetValue(item.Entity, out DroppedItemSnapshot? current)
							|| !ReferenceEquals(item, current))
							throw new InvalidOperationException(
								"The applied spawn batch membership changed.");
					foreach (DroppedItemSnapshot item in _items)
						_owner._drops.Remove(item.Entity);
					_owner._revision = _baseRevision;
				}
				Release();
			}

			private void EnsureActive()
			{
				// A batch counts as active only while it is unfinished and is still the object the
				// store records as its active batch.
				if (_finished
					|| !ReferenceEquals(_owner._activePreparedSpawnBatch, this))
					throw new InvalidOperationException(
						"The spawn batch is not active for its store.");
			}

			/// <summary>
			/// Disposing a batch that was never completed rolls it back, and that includes removing
			/// rows that were already applied.
			/// </summary>
			public void Dispose() => Rollback();
		}

		public bool TryPrepareSpawnBatch(
			IReadOnlyList<DroppedItemSnapshot> items,
			out PreparedDropSpawnBatch? prepared)
		{
			prepared = null;
			if (items is null) throw new ArgumentNullException(nameof(items));
			if (items.Count == 0)
				throw new ArgumentException(
					"A spawn batch requires items.",
					nameof(items));
			StoreMutationReservation.MutationScope mutation =
				_mutations.EnterMutation();
			if (!mutation.IsEntered)
				return false;
			bool published = false;
			try
			{
				EnsureNoPreparedSpawn();
				// This rejects batches whose count would push the revision past ulong.MaxValue.
				// For example, at MaxValue - 2 a batch of 3 returns false.
				if (((ulong)items.Count) > ulong.MaxValue - _revision)
					return false;
				DroppedItemSnapshot[] candidate = new DroppedItemSnapshot[items.Count];
				var seenEntities = new HashSet<EntityId>();
				// Validate the entire family before publishing any candidate so a
				// collision cannot leak a prepared batch or mutate the store.
				for (int i = 0; i < candidate.Length; i++)
				{
					DroppedItemSnapshot item = items[i];
					// New drops must start at row revision 0, which matches Spawn. A null item, a
					// repeated entity within the batch, or an entity that is already stored
					// rejects the whole family.
					if (item is null
						|| item.Revision != 0
						|| !seenEntities.Add(item.Entity)
						|| _drops.ContainsKey(item.Entity))
						return false;
					candidate[i] = item;
				}
				// Once the batch is published, it owns the mutation scope. The finally block
				// disposes the scope only when preparation failed or threw.
				prepared = new PreparedDropSpawnBatch(
					this, candidate, _revision, mutation);
				_activePreparedSpawnBatch = prepared;
				published = true;
				return true;
			}
			finally
			{
				if (!published) mutation.Dispose();
			}
		}

		public void Spawn(EntityId entity, ItemStack stack, VoxelAddress origin)
		{
			using StoreMutationReservation.MutationScope mutation =
				_mutations.EnterMutation();
			if (!mutation.IsEntered)
				throw new InvalidOperationException(
					"Dropped item mutations are reserved.");
			EnsureNoPreparedSpawn();
			if (_drops.ContainsKey(entity))
				throw new InvalidOperationException($"Drop entity {entity} already exists.");
			// The next revision is computed before the insert. If the revision space is exhausted,
			// the overflow is thrown while the store is still unchanged.
			ulong nextRevision = NextRevision(_revision);
			_drops.Add(entity, new DroppedItemSnapshot(entity, 0, stack, origin));
			_revision = nextRevision;
		}

		public bool TryPrepareSpawn(
			EntityId entity,
			ItemStack stack,
			VoxelAddress origin,
			out PreparedDropSpawn? prepared)
		{
			prepared = null;
			StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
			if (!mutation.IsEntered)
				return false;
			bool published = false;
			try
			{
				// If building the candidate throws, the finally block still releases the scope.
				DroppedItemSnapshot candidate = new DroppedItemSnapshot(entity, 0, stack, origin);
				EnsureNoPreparedSpawn();
				// Unlike Spawn, an exhausted revision makes this return false instead of throwing.
				if (_drops.ContainsKey(entity) || _revision == ulong.MaxValue)
					return false;
				ulong nextRevision = NextRevision(_revision);
				prepared = new PreparedDropSpawn(this, candidate, _revision, nextRevision, mutation);
				_activePreparedSpawn = prepared;
				published = true;
				return true;
			}
			finally
			{
				if (!published)
					mutation.Dispose();
			}
		}

		public bool TryGet(EntityId entity, out DroppedItemSnapshot snapshot) =>
			_drops.TryGetValue(entity, out snapshot!);

		public bool TryRemove(
			EntityId entity,
			uint expectedRevision,
			out DroppedItemSnapshot snapshot,
			out DroppedItemError error)
		{
			using StoreMutationReservation.MutationScope mutation =
				_mutations.EnterMutation();
			if (!mutation.IsEntered)
			{
				snapshot = null!;
				error = DroppedItemError.MutationReserved;
				return false;
			}
			EnsureNoPreparedSpawn();
			// expectedRevision is compared with the row's own revision, not the store revision, so
			// a stale caller cannot remove a row that was merged since it was read.
			if (!_drops.TryGetValue(entity, out snapshot!)) { error = DroppedItemError.NotFound; return false; }
			if (snapshot.Revision != expectedRevision) { error = DroppedItemError.RevisionMismatch; return false; }
			ulong nextRevision = NextRevision(_revision);
			_drops.Remove(entity);
			_revision = nextRevision;
			error = DroppedItemError.None;
			return true;
		}

		public bool TryMerge(
			EntityId targetEntity,
			EntityId sourceEntity,
			ushort maxStack,
			out DroppedItemSnapshot mergedTarget,
			out DroppedItemSnapshot? remainingSource)
		{
			mergedTarget = null!;
			remainingSource = null;
			// Invalid or identical entities are rejected before any scope is entered.
			if (!targetEntity.IsValid || !sourceEntity.IsValid || targetEntity == sourceEntity)
				return false;
			using StoreMutationReservation.MutationScope mutation =
				_mutations.EnterMutation();
			if (!mutation.IsEntered)
				return false;
			EnsureNoPreparedSpawn();
			// A merge needs both rows, the same item, and room left in the target below maxStack.
			if (!_drops.TryGetValue(targetEntity, out DroppedItemSnapshot target) ||
				!_drops.TryGetValue(sourceEntity, out DroppedItemSnapshot source) ||
				target.Stack.Item != source.Stack.Item ||
				target.Stack.Quantity >= maxStack)
				return false;

			// For example, with maxStack 64, a target of 50 and a source of 20, 14 units move. The
			// target becomes 64 and the source keeps 6.
			int movedQuantity = Math.Min(
				maxStack - target.Stack.Quantity,
				source.Stack.Quantity);
			if (movedQuantity <= 0)
				return false;
			ushort mergedQuantity = checked((ushort)(target.Stack.Quantity + movedQuantity));
			int remainingQuantity = source.Stack.Quantity - movedQuantity;
			ulong nextRevision = NextRevision(_revision);

			mergedTarget = new DroppedItemSnapshot(
				target.Entity,
				target.Revision + 1,
				new ItemStack(target.Stack.Item, mergedQuantity),
				target.Origin);
			// Both changed rows are replaced with new snapshots whose row revisions are one
			// higher, while the store revision moves by one for the whole merge.
			_drops[target.Entity] = mergedTarget;
			if (remainingQuantity <= 0)
			{
				_drops.Remove(source.Entity);
				remainingSource = null;
			}
			else
			{
				remainingSource = new DroppedItemSnapshot(
					source.Entity,
					source.Revision + 1,
					new ItemStack(source.Stack.Item, (ushort)remainingQuantity),
					source.Origin);
				_drops[source.Entity] = remainingSource;
			}
			_revision = nextRevision;
			return true;
		}

		public IReadOnlyList<DroppedItemSnapshot> CaptureAll()
		{
			int count = _drops.Count;
			if (count == 0)
				return Array.Empty<DroppedItemSnapshot>();

			var snapshots = new DroppedItemSnapshot[count];
			int offset = 0;
			foreach (DroppedItemSnapshot item in _drops.Values)
				snapshots[offset++] = item;
			// Sorting by entity makes the result order independent of dictionary iteration.
			if (count > 1)
				Array.Sort(snapshots, static (a, b) => a.Entity.CompareTo(b.Entity));
			return snapshots;
		}

		public DroppedItemSetSnapshot CaptureSnapshot()
		{
			return new DroppedItemSetSnapshot(_revision, CaptureAll());
		}

		public void ApplySnapshot(DroppedItemSetSnapshot snapshot)
		{
			using StoreMutationReservation.MutationScope mutation =
				_mutations.EnterMutation();
			if (!mutation.IsEntered)
				throw new InvalidOperationException(
					"Dropped item mutations are reserved.");
			if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
			EnsureNoPreparedSpawn();
			// The incoming rows are collected into a separate dictionary first. A duplicate entity
			// therefore throws from Add before _drops is cleared, leaving the store unchanged.
			var items = new Dictionary<EntityId, DroppedItemSnapshot>();
			for (int i = 0; i < snapshot.Items.Count; i++)
			{
				DroppedItemSnapshot item = snapshot.Items[i];
				items.Add(item.Entity, item);
			}
			_drops.Clear();
			foreach (var item in items) _drops.Add(item.Key, item.Value);
			_revision = snapshot.Revision;
		}
		public DroppedItemApplyStatus Apply(DroppedItemDelta delta)
		{
			using StoreMutationReservation.MutationScope mutation =
				_mutations.EnterMutation();
			if (!mutation.IsEntered)
				return DroppedItemApplyStatus.MutationReserved;
			if (delta is null) throw new ArgumentNullException(nameof(delta));
			EnsureNoPreparedSpawn();
			// With the store at revision 7, a delta from base 7 to revision 8 applies. A delta at
			// revision 7 or lower is Stale, and one from base 6 to revision 9 reports
			// SnapshotRequired.
			if (delta.Revision <= _revision) return DroppedItemApplyStatus.Stale;
			if (delta.BaseRevision != _revision) return DroppedItemApplyStatus.SnapshotRequired;
			if (delta.Kind == DroppedItemDeltaKind.Spawned)
			{
				if (_drops.ContainsKey(delta.Item.Entity)) return DroppedItemApplyStatus.Conflict;
				_drops.Add(delta.Item.Entity, delta.Item);
			}
			else if (delta.Kind == DroppedItemDeltaKind.Removed)
			{
				// A removal must name the row revision that is currently stored.
				if (!_drops.TryGetValue(delta.Item.Entity, out DroppedItemSnapshot? current) ||
					current.Revision != delta.Item.Revision)
					return DroppedItemApplyStatus.Conflict;
				_drops.Remove(delta.Item.Entity);
			}
			else
			{
				// Any delta kind other than Spawned or Removed is reported as a conflict and
				// leaves the revision unchanged.
				return DroppedItemApplyStatus.Conflict;
			}
			_revision = delta.Revision;
			return DroppedItemApplyStatus.Applied;
		}

		/// <summary>
		/// Every single-step mutation uses this to get its next revision, which is ulong.MaxValue
		/// at most.
		/// </summary>
		private static ulong NextRevision(ulong revision)
		{
			if (revision == ulong.MaxValue)
				throw new OverflowException("Drop-set revision space is exhausted.");
			return revision + 1UL;
		}

		public sealed partial class PreparedDropSpawn : IDisposable
		{
			private readonly DroppedItemStore _owner;
			private readonly DroppedItemSnapshot _item;
			private readonly ulong _baseRevision;
			private readonly ulong _nextRevision;
			private readonly StoreMutationReservation.MutationScope _mutation;
			private bool _applied;
			private bool _completed;
			private bool _rolledBack;

			internal PreparedDropSpawn(
				DroppedItemStore owner,
				DroppedItemSnapshot item,
				ulong baseRevision,
				ulong nextRevision,
				StoreMutationReservation.MutationScope mutation)
			{
				_owner = owner;
				_item = item;
				_baseRevision = baseRevision;
				_nextRevision = nextRevision;
				_mutation = mutation;
			}

			public DroppedItemSnapshot Item => _item;

			public void Apply()
			{
				EnsureActive();
				if (_applied)
					throw new InvalidOperationException("The prepared drop spawn was already applied.");
				// Apply rechecks both the revision and the entity, so the spawn publishes only
				// into the exact state it was prepared against.
				if (_owner._revision != _baseRevision || _owner._drops.ContainsKey(_item.Entity))
					throw new InvalidOperationException("The drop store changed while a spawn was prepared.");
				_owner._drops.Add(_item.Entity, _item);
				_owner._revision = _nextRevision;
				_applied = true;
			}

			public void Dispose() => Rollback();

			private void EnsureActive()
			{
				// After a rollback, a spawn stays unusable even if the store's active reference
				// has not been cleared.
				if (_rolledBack)
					throw new InvalidOperationException("The prepared drop spawn was rolled back.");
				if (!ReferenceEquals(_owner._activePreparedSpawn, this))
					throw new InvalidOperationException("The prepared drop spawn is not active for its store.");
			}
		}

		private void EnsureNoPreparedSpawn()
		{
			// Mutations throw here rather than interleave with an unfinished prepared spawn.
			if (HasPreparedSpawn)
				throw new InvalidOperationException("A prepared drop spawn is already active for this store.");
		}
	}
}
