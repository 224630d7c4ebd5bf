/*
 * Keeps per-entity inventories (slot arrays, hotbar size, selected hotbar slot and a revision
 * counter) and applies guarded edits to them. Every mutation enters the shared mutation gate,
 * checks the caller's expected revision, works on a cloned slot array, and writes the new slots
 * and an incremented revision only once every check has passed. Prepared exchange, reward and
 * recovery objects hold a gate reservation so they can commit or roll back later. Inventories live
 * in a plain dictionary until an owned backing bank is prepared against a memory account. From
 * then on, reads are tied to the preparing thread and growth is limited by the admitted owner and
 * slot caps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities;

public sealed class InventoryStore
{
	/// <summary>
	/// Upper bound for both the owner count and the total slot count accepted by
	/// QuoteOwnedInventoryBacking.
	/// </summary>
	public const int MaximumOwnedInventoryDomain = 1048576;
	/// <summary>
	/// Present only while an owned backing is active or being retired. While it is non-null,
	/// _inventories resolves to its dictionary instead of _legacyInventories.
	/// </summary>
	private InventoryBackingBank _backing;
	/// <summary>
	/// Account the backing reservation was taken from. It is cleared only after the reservation has
	/// been released successfully.
	/// </summary>
	private CoreMemoryAccount _backingAccount;
	private CoreMemoryAccount.Reservation _backingTicket;
	/// <summary>
	/// Backing lifecycle: 0 none, 1 constructing, 2 active, 3 retiring, 4 retired, 5 construction
	/// threw. Reads are allowed only in 0, 2 and 3.
	/// </summary>
	private int _backingState;
	/// <summary>
	/// Managed thread id recorded at preparation. Every later backing read, prepare or retire must
	/// come from this thread.
	/// </summary>
	private int _backingThread;
	/// <summary>
	/// Byte count reserved for each store built through the owned-construction paths.
	/// </summary>
	private const long FixedOwnedConstructionBytes = 304;
	public bool IsOwnedInventoryBackingFor(CoreMemoryAccount account)
	{
		// True only for an active backing that was admitted against this exact account, and only
		// when called on that account's owner thread.
		return _backingState == 2 && ReferenceEquals(_backingAccount, account) && account is not null && account.IsOwnerThread;
	}
	/// <summary>
	/// Runs on every _inventories access. With no owned backing it is free; otherwise it rejects
	/// foreign threads and any state other than active or retiring-with-bank-still-attached.
	/// </summary>
	private void RequireInventoryBackingRead()
	{
		if (_backingState == 0) return;
		if (Environment.CurrentManagedThreadId != _backingThread)
		{
			throw new InvalidOperationException("Owned inventory backing belongs to its authority thread.");
		}

		if ((_backingState != 2 && _backingState != 3) || _backing is null || _backing.IsDetached)
		{
			throw new ObjectDisposedException("Owned inventory backing");
		}
	}
	/// <summary>
	/// Non-throwing mirror of RequireInventoryBackingRead. It maps the same conditions to
	/// WrongThread and Closed status codes.
	/// </summary>
	internal CoreMemoryStatus TryEnterInventoryBackingRead()
	{
		if (_backingState == 0) return CoreMemoryStatus.Success;
		if (Environment.CurrentManagedThreadId != _backingThread) return CoreMemoryStatus.WrongThread;
		if ((_backingState != 2 && _backingState != 3) || _backing is null || _backing.IsDetached)
		{
			return CoreMemoryStatus.Closed;
		}
		return CoreMemoryStatus.Success;
	}
	public static long QuoteOwnedInventoryBacking(int maximumOwners, int maximumTotalSlots)
	{
		// Any bound violation surfaces as ArgumentOutOfRangeException; totals that overflow throw
		// OverflowException through checked. Example with 4 owners and 40 slots: capacity is 2*4+3
		// = 11, arrays are quoted for 44 and 264 bytes, and 416 plus 320 bytes are added to the
		// fixed part.
		if (maximumOwners < 1 || maximumOwners > MaximumOwnedInventoryDomain || maximumTotalSlots < maximumOwners || maximumTotalSlots > MaximumOwnedInventoryDomain) throw new ArgumentOutOfRangeException("maximumTotalSlots"); long capacity = 2L * maximumOwners + 3; return checked(240 + CoreMemoryAccount.QuoteArray(4 * capacity) + CoreMemoryAccount.QuoteArray(24 * capacity) + 104L * maximumOwners + 8L * maximumTotalSlots);
	}
	/// <summary>
	/// Admits a backing bank once per store. Repeating the call with the same account and limits
	/// while active is a no-op that reports whether the account still admits work.
	/// </summary>
	public CoreMemoryStatus TryPrepareOwnedInventoryBacking(CoreMemoryAccount originalAccount, int maximumOwners, int maximumTotalSlots)
	{
		if (originalAccount is null) return CoreMemoryStatus.ArgumentInvalid;
		if (!originalAccount.IsOwnerThread || (_backingState != 0 && Environment.CurrentManagedThreadId != _backingThread)) return CoreMemoryStatus.WrongThread;
		if (_backingState == 2)
		{
			// Re-preparing with a different account or different caps is refused instead of
			// resizing the active bank.
			if (!ReferenceEquals(originalAccount, _backingAccount) || !_backing.Matches(maximumOwners, maximumTotalSlots)) return CoreMemoryStatus.ArgumentInvalid;
			return originalAccount.IsAdmissionOpen ? CoreMemoryStatus.Success : CoreMemoryStatus.Closed;
		}
		// State 1 means another preparation is mid-construction. Retiring, retired and failed
		// stores cannot be prepared again.
		if (_backingState != 0) return _backingState == 1 ? CoreMemoryStatus.WouldBlockOnMainThread : CoreMemoryStatus.Closed;
		// Switching to the bank would hide entries already in the legacy dictionary, because
		// _inventories stops reading it. The switch also waits while a mutation reservation is
		// held.
		if (_legacyInventories.Count != 0 || _mutations.HasHeldMutationOwnership) return CoreMemoryStatus.WouldBlockOnMainThread;
		// The quote is computed before reserving so that bad limits cost nothing. The layout check
		// gates every quote-based reservation.
		long reservation; try { reservation = QuoteOwnedInventoryBacking(maximumOwners, maximumTotalSlots); } catch (ArgumentOutOfRangeException) { return CoreMemoryStatus.ArgumentInvalid; } if (!ConstructionLayoutSupported()) return CoreMemoryStatus.DependencyUnavailable;
		CoreMemoryStatus status = originalAccount.TryReserve(reservation, out CoreMemoryAccount.Reservation ticket);
		if (status != CoreMemoryStatus.Success) return status;
		// Account, ticket and thread are recorded, and state moves to 1, before the bank is
		// allocated. A throw during construction then leaves a recognizable failed state.
		_backingAccount = originalAccount; _backingTicket = ticket; _backingThread = Environment.CurrentManagedThreadId; _backingState = 1;
		try { _backing = new InventoryBackingBank(maximumOwners, maximumTotalSlots); _backing.Initialize(); _backingState = 2; return CoreMemoryStatus.Success; }
		catch { _backingState = 5; throw; }
	}
	/// <summary>
	/// Idempotent once retired. A call that hits a held mutation leaves state 3, and the call can
	/// be repeated after the holder lets go.
	/// </summary>
	public CoreMemoryStatus TryRetireOwnedInventoryBacking()
	{
		if (_backingState == 0) return CoreMemoryStatus.Closed;
		if (Environment.CurrentManagedThreadId != _backingThread) return CoreMemoryStatus.WrongThread;
		if (_backingState == 1) return CoreMemoryStatus.WouldBlockOnMainThread; if (_backingState == 4) return CoreMemoryStatus.Success;
		// State 3 is set before the mutation check. Reads keep working in state 3 while the bank
		// is still attached.
		_backingState = 3; if (_mutations.HasHeldMutationOwnership) return CoreMemoryStatus.WouldBlockOnMainThread;
		// The bank is detached before the memory is released. If the release fails, state stays 3
		// with no bank, reads throw, and a retry only repeats the release.
		_backing?.Detach(); _backing = null; CoreMemoryStatus status = _backingAccount.TryRelease(_backingTicket); if (status != CoreMemoryStatus.Success) return status;
		_backingAccount = null; _backingTicket = default; _backingState = 4; return CoreMemoryStatus.Success;
	}
	/// <summary>
	/// No-op without an owned bank. Example: with 100 total slots, 90 used and a 12-slot owner, 102
	/// exceeds the cap and the call throws before anything is added.
	/// </summary>
	private void EnsureOwnedCapacityForNewOwner(int slotCount)
	{
		if (_backing is null) return; if (_backing.Inventories.Count >= _backing.MaximumOwners || checked(_backing.UsedSlots + slotCount) > _backing.MaximumTotalSlots) throw new InvalidOperationException("Inventory backing capacity is exhausted.");
	}
	/// <summary>
	/// Called after the dictionary insert succeeds, so the counter never counts an owner that was
	/// not added.
	/// </summary>
	private void RecordOwnedSlotsAdded(int slotCount)
	{
		if (_backing is not null) _backing.UsedSlots = checked(_backing.UsedSlots + slotCount);
	}
	/// <summary>
	/// Only growth is checked. Shrinking or unchanged slot counts always pass.
	/// </summary>
	private void EnsureOwnedAdditionalSlots(int delta)
	{
		if (_backing is null || delta <= 0) return; if (checked(_backing.UsedSlots + delta) > _backing.MaximumTotalSlots) throw new InvalidOperationException("Inventory slot backing capacity is exhausted.");
	}
	/// <summary>
	/// Accepts negative deltas, so restoring a smaller inventory lowers the used-slot count.
	/// </summary>
	private void AdjustOwnedUsedSlots(int delta)
	{
		if (_backing is not null && delta != 0) _backing.UsedSlots = checked(_backing.UsedSlots + delta);
	}
	/// <summary>
	/// Checked per staged entry during bulk replacement, so an oversized load fails before the live
	/// dictionary is cleared.
	/// </summary>
	private void EnsureOwnedReplaceCapacity(int ownerCount, int totalSlots)
	{
		if (_backing is null) return; if (ownerCount > _backing.MaximumOwners || totalSlots > _backing.MaximumTotalSlots) throw new InvalidOperationException("Inventory replacement exceeded admitted backing capacity.");
	}
	/// <summary>
	/// Overwrites the counter outright. Bulk loads set it to zero on clear and to the staged total
	/// afterwards.
	/// </summary>
	private void SetOwnedUsedSlots(int totalSlots)
	{
		if (_backing is not null) _backing.UsedSlots = totalSlots;
	}
	public static long QuoteOwnedConstruction()
	{
		return FixedOwnedConstructionBytes;
	}
	/// <summary>
	/// Requires a 64-bit process, a 24-byte reservation, 8-byte reference-free EntityId and
	/// ItemStack, and that the module defining Dictionary&lt;,&gt; matches one of two fixed module
	/// version ids. Any mismatch yields DependencyUnavailable from the callers.
	/// </summary>
	internal static bool ConstructionLayoutSupported()
	{
		if (IntPtr.Size != 8 || System.Runtime.CompilerServices.Unsafe.SizeOf<CoreMemoryAccount.Reservation>() != 24 || System.Runtime.CompilerServices.Unsafe.SizeOf<EntityId>() != 8 || System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<EntityId>() || System.Runtime.CompilerServices.Unsafe.SizeOf<ItemStack>() != 8 || System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<ItemStack>()) return false; string moduleVersion = typeof(Dictionary<,>).Module.ModuleVersionId.ToString("D"); return string.Equals(moduleVersion, "79367b45-f073-4508-b819-dc2a100e539b", StringComparison.OrdinalIgnoreCase) || string.Equals(moduleVersion, "fe1d7a67-0f4f-4d07-8f96-3f4439913bcb", StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Reserves the fixed construction bytes on the owner thread and then builds a plain store. The
	/// store itself starts with no owned backing, in state 0.
	/// </summary>
	public static CoreMemoryStatus TryCreateWithOwnedConstruction(CoreMemoryAccount originalAccount, out InventoryStore store)
	{
		store = null;
		if (originalAccount is null) return CoreMemoryStatus.ArgumentInvalid;
		if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
		if (!ConstructionLayoutSupported()) return CoreMemoryStatus.DependencyUnavailable;
		CoreMemoryStatus status = originalAccount.TryReserve(QuoteOwnedConstruction(), out CoreMemoryAccount.Reservation ticket);
		return status != CoreMemoryStatus.Success ? status : TryConstructAdmittedStore(originalAccount, ticket, out store);
	}
	/// <summary>
	/// If the constructor throws, the ticket is released before the exception propagates, so the
	/// reservation does not outlive the failed construction.
	/// </summary>
	private static CoreMemoryStatus TryConstructAdmittedStore(CoreMemoryAccount originalAccount, CoreMemoryAccount.Reservation ticket, out InventoryStore store)
	{
		try { store = new InventoryStore(); return CoreMemoryStatus.Success; }
		catch { originalAccount.TryRelease(ticket); throw; }
	}
	/// <summary>
	/// Holds two pending construction reservations taken together, each of which can be turned into
	/// a store by ordinal.
	/// </summary>
	internal readonly struct ConstructionEscrow
	{
		private readonly CoreMemoryAccount _account;
		private readonly CoreMemoryAccount.Reservation _first;
		private readonly CoreMemoryAccount.Reservation _second;
		internal ConstructionEscrow(CoreMemoryAccount account, CoreMemoryAccount.Reservation first, CoreMemoryAccount.Reservation second)
		{
			_account = account; _first = first; _second = second;
		}
		internal bool IsAssigned => _account is not null;
		/// <summary>
		/// Ordinal 0 uses the first ticket and 1 the second. Anything else, or a different account,
		/// returns ArgumentInvalid without touching either ticket.
		/// </summary>
		internal CoreMemoryStatus TryCreate(CoreMemoryAccount originalAccount, int ordinal, out InventoryStore store)
		{
			store = null;
			if (_account is null || !ReferenceEquals(_account, originalAccount) || ordinal < 0 || ordinal > 1) return CoreMemoryStatus.ArgumentInvalid;
			var ticket = ordinal == 0 ? _first : _second;
			// The pending ticket must be claimed first; a failed claim returns its status and no
			// store is built.
			CoreMemoryStatus status = _account.TryClaimPending(ticket);
			if (status != CoreMemoryStatus.Success) return status;
			return TryConstructAdmittedStore(_account, ticket, out store);
		}
		/// <summary>
		/// A default escrow has nothing to release. Closed is treated as success for each ticket.
		/// Example: first Closed and second Success gives Success, while first WrongThread gives
		/// WrongThread whatever the second returned.
		/// </summary>
		internal CoreMemoryStatus TryClose()
		{
			if (_account is null) return CoreMemoryStatus.Success;
			if (!_account.IsOwnerThread) return CoreMemoryStatus.WrongThread;
			CoreMemoryStatus first = _account.TryReleasePending(_first), second = _account.TryReleasePending(_second);
			if (first is CoreMemoryStatus.Success or CoreMemoryStatus.Closed) return second == CoreMemoryStatus.Closed ? CoreMemoryStatus.Success : second;
			return first;
		}
	}
	internal static CoreMemoryStatus TryReserveConstructionPair(CoreMemoryAccount originalAccount, out ConstructionEscrow escrow)
	{
		escrow = default;
		if (originalAccount is null) return CoreMemoryStatus.ArgumentInvalid;
		if (!originalAccount.IsOwnerThread) return CoreMemoryStatus.WrongThread;
		// Besides the shared layout check, the escrow struct itself must occupy 56 bytes.
		if(!ConstructionLayoutSupported()||System.Runtime.CompilerServices.Unsafe.SizeOf<ConstructionEscrow>()!=56) return CoreMemoryStatus.DependencyUnavailable;
		// Both tickets come from one pair call, so either both exist or the method returns the
		// failure and leaves escrow default.
		CoreMemoryStatus status = originalAccount.TryReservePendingPair(QuoteOwnedConstruction(), out CoreMemoryAccount.Reservation first, out CoreMemoryAccount.Reservation second);
		if (status != CoreMemoryStatus.Success) return status;
		escrow = new ConstructionEscrow(originalAccount, first, second);
		return CoreMemoryStatus.Success;
	}
	/// <summary>
	/// Two-phase commit of an exchange computed in advance. Apply installs the after state,
	/// Complete keeps it and lets go of the gate reservation, and Dispose before Complete puts the
	/// before state back.
	/// </summary>
	public sealed class PreparedInventoryExchange : IDisposable
	{
		private readonly InventoryStore _store;
		private readonly InventoryState _before;
		private readonly InventoryState _after;
		private readonly int _thread;
		private IDisposable _reservation;
		private bool _applied;
		private bool _completed;
		internal PreparedInventoryExchange(InventoryStore store, InventorySnapshot before, InventorySnapshot after,
			IDisposable reservation)
		{
			_store = store;
			Before = before;
			After = after;
			_reservation = reservation;
			// The states to install are built once here, so Apply and Dispose swap whole state
			// objects rather than editing slots.
			_before = InventoryState.FromSnapshot(before);
			_after = InventoryState.FromSnapshot(after);
			_thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
		}
		public InventorySnapshot Before { get; }
		public InventorySnapshot After { get; }
		/// <summary>
		/// Only one Apply is allowed, and only while the reservation is still held.
		/// </summary>
		public void Apply()
		{
			CheckThread();

			if (_reservation is null || _applied)
			{
				throw new InvalidOperationException("Inventory exchange is not pending.");
			}

			// Replaces the dictionary entry for the owner; it does not edit the existing state
			// object.
			_store._inventories[Before.Owner] = _after;
			_applied = true;
		}
		/// <summary>
		/// Repeat calls after completion return quietly. Completing without a prior Apply throws.
		/// </summary>
		public void Complete()
		{
			CheckThread();

			if (_completed)
			{
				return;
			}

			if (_reservation is null || !_applied)
			{
				throw new InvalidOperationException("Inventory exchange has not been applied.");
			}

			_completed = true;
			// Interlocked.Exchange clears the field before disposing, so a later Dispose sees null
			// and neither disposes again nor reverts.
			Interlocked.Exchange(ref _reservation, null)?.Dispose();
		}
		/// <summary>
		/// Disposing after Complete, or a second time, does nothing. Disposing after Apply but
		/// before Complete restores the before state and then releases the reservation.
		/// </summary>
		public void Dispose()
		{
			CheckThread();

			if (_reservation is null)
			{
				return;
			}

			if (_applied && !_completed)
			{
				_store._inventories[Before.Owner] = _before;
			}

			Interlocked.Exchange(ref _reservation, null)?.Dispose();
		}
		private void CheckThread()
		{
			if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
			{
				throw new InvalidOperationException("Inventory exchange changed authority thread.");
			}
		}
	}
	/// <summary>
	/// Applies or reverts a recovery by writing into the live slot array of one owner, after
	/// proving that the inventory is exactly the expected entry or target snapshot.
	/// </summary>
	internal sealed class HeldRecoveryTarget : IDisposable
	{
		private InventoryStore _store;
		private IDisposable _reservation;
		private InventoryState _state;
		private ItemStack[] _slots;
		private InventorySnapshot _entry;
		private InventorySnapshot _target;
		private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
		internal HeldRecoveryTarget(InventoryStore store, IDisposable reservation,InventorySnapshot entry,InventorySnapshot target){
			// Copy writes slots, revision and selection but never the hotbar size or array length,
			// so both snapshots must agree on them.
			if(entry.SlotCount!=target.SlotCount||entry.HotbarSlotCount!=target.HotbarSlotCount) throw new InvalidOperationException("Recovery cannot resize inventory state.");
			// Captures the live state object and its slot array by reference; Validate later
			// requires both identities to be unchanged.
			_store=store;_reservation=reservation;_state=store._inventories[entry.Owner];_slots=_state.Slots;_entry=entry;_target=target;ValidateEntry();
		}
		internal void ValidateEntry(){Validate(_entry);}
		internal void ValidateTarget(){Validate(_target);}
		private void Validate(InventorySnapshot expected){
			if(System.Threading.Thread.CurrentThread.ManagedThreadId!=_thread) throw new InvalidOperationException("Inventory recovery belongs to its original thread.");
			if(_store is null) throw new ObjectDisposedException(nameof(HeldRecoveryTarget));
			// Fails if the gate reservation was released, the owner's entry was replaced, the slot
			// array was swapped, or any metadata differs from the expected snapshot.
			if(!_store._mutations.OwnsReservation(_reservation)||!_store._inventories.TryGetValue(expected.Owner,out var state)||!ReferenceEquals(state,_state)||!ReferenceEquals(state.Slots,_slots)||_slots.Length!=expected.SlotCount||state.Revision!=expected.Revision||state.HotbarSlotCount!=expected.HotbarSlotCount||state.SelectedHotbarSlot!=expected.SelectedHotbarSlot) throw new InvalidOperationException("Held inventory target or exact entry metadata changed.");
			// Compares every slot with the snapshot, so a single changed stack blocks the copy.
			for(int slot=0;slot<_slots.Length;slot++) if(_slots[slot]!=expected.GetSlot(slot)) throw new InvalidOperationException("Held inventory contents changed.");
		}
		/// <summary>
		/// Apply requires the live data to equal the entry snapshot, and Revert requires it to
		/// equal the target, so each direction runs only from the state the other one produced.
		/// </summary>
		internal void Apply(){ValidateEntry();Copy(_target);}internal void Revert(){ValidateTarget();Copy(_entry);}
		/// <summary>
		/// Writes in place, which keeps the slot array identity that later Validate calls depend
		/// on.
		/// </summary>
		private void Copy(InventorySnapshot value){for(int slot=0;slot<_slots.Length;slot++)_slots[slot]=value.GetSlot(slot);_state.Revision=value.Revision;_state.SelectedHotbarSlot=value.SelectedHotbarSlot;}
		/// <summary>
		/// Dropping every reference makes later Validate calls throw ObjectDisposedException. The
		/// reservation is dropped here but not disposed.
		/// </summary>
		public void Dispose(){if(System.Threading.Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Inventory recovery belongs to its original thread.");_store=null;_reservation=null;_state=null;_slots=null;_entry=null;_target=null;}
	}
	/// <summary>
	/// Prices an exchange without touching live state. The costs are applied to a throwaway copy,
	/// and the result is returned as a PreparedInventoryExchange that keeps the gate reservation.
	/// </summary>
	public bool TryPrepareExchange(EntityId actor, uint revision, IReadOnlyList<ItemStack> costs,
		out PreparedInventoryExchange prepared, out InventoryMutationError error)
	{
		prepared = null;
		error = InventoryMutationError.MutationReserved;

		// The reservation is taken before the snapshot is read, so no other mutation can move the
		// revision between this check and a later Apply.
		if (!_mutations.TryReserve(out IDisposable reservation))
		{
			return false;
		}

		try
		{
			if (!TryGetSnapshot(actor, out InventorySnapshot before))
			{
				error = InventoryMutationError.EntityNotFound;
				return false;
			}

			if (before.Revision != revision)
			{
				error = InventoryMutationError.RevisionMismatch;
				return false;
			}

			if (costs is null) throw new ArgumentNullException(nameof(costs));
			// The scratch store has its own mutation gate and no owned backing, so the held
			// reservation on this store does not block TryExchange on the copy.
			InventoryStore copy = new InventoryStore(); copy.RestoreExact(before);
			InventorySnapshot after = before;
			// An empty cost list skips TryExchange, which would otherwise report NoChange for no
			// costs and no reward. After then equals before.
			if (costs.Count != 0
				&& !copy.TryExchange(actor, revision, costs, ItemStack.Empty, 0,
				out after, out error))
			{
				return false;
			}

			prepared = new PreparedInventoryExchange(this, before, after, reservation);
			// Ownership of the reservation passes to the prepared object. Nulling the local stops
			// the finally block from releasing it.
			reservation = null;
			error = InventoryMutationError.None;
			return true;
		}
		finally
		{
			reservation?.Dispose();
		}
	}
	/// <summary>
	/// Requires the caller's reservation to be the one currently held, both snapshots to name the
	/// same existing owner, and then defers all content checks to HeldRecoveryTarget.
	/// </summary>
	internal HeldRecoveryTarget PrepareRecoveryTarget(IDisposable reservation,InventorySnapshot entry,InventorySnapshot target){
		if(!_mutations.OwnsReservation(reservation)||entry is null||target is null||entry.Owner!=target.Owner||!_inventories.TryGetValue(entry.Owner,out var state)) throw new InvalidOperationException("Inventory recovery requires its exact held store token and actor.");
		return new HeldRecoveryTarget(this,reservation,entry,target);
	}
	internal readonly struct RewardGrant
	{
		internal RewardGrant(ContentHandle item,int quantity,ushort maximumStack){Item=item;Quantity=quantity;MaximumStack=maximumStack;}
		internal ContentHandle Item{get;} internal int Quantity{get;} internal ushort MaximumStack{get;}
	}
	/// <summary>
	/// Holds a precomputed replacement state for one owner. Commit installs it, and Dispose
	/// releases the gate reservation whether or not Commit ran.
	/// </summary>
	internal sealed class PreparedRewardGrant:IDisposable{
		private readonly InventoryStore _store;private readonly EntityId _actor;private readonly InventoryState _next;private IDisposable _reservation;private bool _committed;
		internal PreparedRewardGrant(InventoryStore store,EntityId actor,uint revision,int hotbarSlots,int selectedSlot,ItemStack[] slots,IDisposable reservation){_store=store;_actor=actor;_next=new InventoryState(revision,hotbarSlots,selectedSlot,slots);_reservation=reservation;}
		/// <summary>
		/// Commit swaps in a new state object; later readers see the new slot array and revision
		/// together.
		/// </summary>
		internal void Commit(){if(_reservation is null||_committed) throw new InvalidOperationException("Reward grant is no longer prepared.");_store._inventories[_actor]=_next;_committed=true;}
		public void Dispose(){Interlocked.Exchange(ref _reservation,null)?.Dispose();}
	}
	/// <summary>
	/// Fits all grants into a clone of the owner's slots. Any grant that does not fully fit fails
	/// the whole batch, and a null expectedRevision skips the revision check.
	/// </summary>
	internal bool TryPrepareRewardGrant(EntityId owner,IReadOnlyList<RewardGrant> grants,out PreparedRewardGrant prepared,out InventoryMutationError error,uint? expectedRevision=null)
	{
		prepared=null;error=InventoryMutationError.MutationReserved;if(!_mutations.TryReserve(out IDisposable reservation))return false;
		try{
			if(!_inventories.TryGetValue(owner,out var state)){error=InventoryMutationError.EntityNotFound;return false;}if(expectedRevision is not null&&state.Revision!=expectedRevision.Value){error=InventoryMutationError.RevisionMismatch;return false;}
			if(grants is null)throw new ArgumentNullException(nameof(grants));ItemStack[] copy=(ItemStack[])state.Slots.Clone();
			// For each grant in order, existing stacks of the item are topped up first and then
			// empty slots are filled. Example: 10 items with a maximum stack of 8 and slot 0
			// holding 5 puts 3 into slot 0 and 7 into the first empty slot.
			for(int rewardIndex=0;rewardIndex<grants.Count;rewardIndex++){var grant=grants[rewardIndex];if(!grant.Item.IsValid){error=InventoryMutationError.InvalidItem;return false;}if(grant.Quantity<=0||grant.MaximumStack==0){error=InventoryMutationError.InvalidQuantity;return false;}int remaining=grant.Quantity;for(int slot=0;slot<copy.Length&&remaining>0;slot++){var s=copy[slot];if(!s.IsEmpty&&s.Item==grant.Item&&s.Quantity<grant.MaximumStack){int add=Math.Min(remaining,grant.MaximumStack-s.Quantity);copy[slot]=new ItemStack(grant.Item,(ushort)(s.Quantity+add));remaining-=add;}}for(int slot=0;slot<copy.Length&&remaining>0;slot++)if(copy[slot].IsEmpty){int add=Math.Min(remaining,grant.MaximumStack);copy[slot]=new ItemStack(grant.Item,(ushort)add);remaining-=add;}if(remaining!=0){error=InventoryMutationError.CapacityExceeded;return false;}}
			// The revision is advanced now and fixed in the prepared state; NextRevision throws
			// here, before any change, if the revision is at its maximum.
			prepared=new PreparedRewardGrant(this,owner,NextRevision(state.Revision),state.HotbarSlotCount,state.SelectedHotbarSlot,copy,reservation);reservation=null;error=InventoryMutationError.None;return true;
		}finally{reservation?.Dispose();}
	}
	/// <summary>
	/// Lets outside callers hold the gate. While held, mutations entered through EnterMutation
	/// report MutationReserved or throw, and the holder can pass the reservation to
	/// PrepareRecoveryTarget.
	/// </summary>
	public bool TryReserveMutations(out IDisposable reservation)
	{
		return _mutations.TryReserve(out reservation);
	}
	/// <summary>
	/// Mutation gate shared by every mutating method and every prepared object in this class.
	/// </summary>
	private readonly StoreMutationReservation _mutations = new();
	private readonly Dictionary<EntityId, InventoryState> _legacyInventories = new();
	/// <summary>
	/// Capacity-limited store used once an owned backing is admitted. UsedSlots tracks the sum of
	/// slot counts across its owners.
	/// </summary>
	private sealed class InventoryBackingBank
	{
		internal readonly int MaximumOwners;internal readonly int MaximumTotalSlots;internal int UsedSlots;internal bool IsDetached;internal Dictionary<EntityId, InventoryState> Inventories;
		internal InventoryBackingBank(int maximumOwners,int maximumTotalSlots){MaximumOwners=maximumOwners;MaximumTotalSlots=maximumTotalSlots;}
		internal bool Matches(int maximumOwners,int maximumTotalSlots)=>MaximumOwners==maximumOwners&&MaximumTotalSlots==maximumTotalSlots;
		internal void Initialize()=>Inventories=new Dictionary<EntityId, InventoryState>(MaximumOwners);
		/// <summary>
		/// After detaching, the bank's dictionary is gone and RequireInventoryBackingRead rejects
		/// reads.
		/// </summary>
		internal void Detach(){IsDetached=true;Inventories=null;}
	}
	/// <summary>
	/// Every access re-checks thread and lifecycle, and then picks the bank dictionary or the
	/// legacy one.
	/// </summary>
	private Dictionary<EntityId, InventoryState> _inventories { get { RequireInventoryBackingRead(); return _backing is null ? _legacyInventories : _backing.Inventories; } }
	public int Count => _inventories.Count;

	public bool TryGetSlotCount(EntityId owner, out int count)
	{
		count = 0;

		if (!_inventories.TryGetValue(owner, out InventoryState state))
		{
			return false;
		}

		count = state.Slots.Length;
		return true;
	}
	/// <summary>
	/// The unsigned comparison also rejects negative indexes; an out-of-range selection yields a
	/// default stack rather than throwing.
	/// </summary>
	internal bool TryReadSelectedSlotMetadata(EntityId owner, out uint revision, out int selectedHotbarSlot, out ItemStack selectedItem)
	{
		revision = 0;
		selectedHotbarSlot = 0;
		selectedItem = default;
		if (!_inventories.TryGetValue(owner, out InventoryState state))
		{
			return false;
		}

		revision = state.Revision;
		selectedHotbarSlot = state.SelectedHotbarSlot;
		selectedItem = (uint)selectedHotbarSlot < (uint)state.Slots.Length
			? state.Slots[selectedHotbarSlot]
			: default;
		return true;
	}
	/// <summary>
	/// Creates an empty inventory at revision 0 with hotbar slot 0 selected. The hotbar must fit
	/// inside the slot count, and a duplicate owner throws.
	/// </summary>
	public void Create(EntityId owner, int slotCount, int hotbarSlotCount)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			throw new InvalidOperationException("Store mutations are reserved.");
		}

		if (!owner.IsValid)
		{
			throw new ArgumentException("Inventory owner must be valid.", nameof(owner));
		}

		if (slotCount <= 0) throw new ArgumentOutOfRangeException("slotCount");
		if (hotbarSlotCount <= 0 || hotbarSlotCount > slotCount) throw new ArgumentOutOfRangeException("hotbarSlotCount");

		if (_inventories.ContainsKey(owner))
		{
			throw new InvalidOperationException($"Inventory for entity {owner} already exists.");
		}
		// The capacity check runs before allocation and insertion, so an exhausted bank leaves the
		// dictionary unchanged.
		EnsureOwnedCapacityForNewOwner(slotCount);
		ItemStack[] slots = new ItemStack[slotCount];

		_inventories.Add(owner, new InventoryState(0, hotbarSlotCount, 0, slots));
		RecordOwnedSlotsAdded(slotCount);
	}
	public bool TryGetSnapshot(EntityId owner, out InventorySnapshot snapshot)
	{
		if (_inventories.TryGetValue(owner, out InventoryState state))
		{
			snapshot = state.ToSnapshot(owner);
			return true;
		}

		snapshot = null;
		return false;
	}

	/// <summary>
	/// Snapshots come back sorted by owner, so the output order does not depend on dictionary
	/// order.
	/// </summary>
	public IReadOnlyList<InventorySnapshot> CaptureAll()
	{
		Dictionary<EntityId, InventoryState> source = _inventories;
		int count = source.Count;

		if (count == 0)
		{
			return Array.Empty<InventorySnapshot>();
		}

		EntityId[] owners = new EntityId[count];
		source.Keys.CopyTo(owners, 0);

		if (count > 1)
		{
			Array.Sort(owners);
		}

		InventorySnapshot[] snapshots = new InventorySnapshot[count];

		for (int index = 0; index < count; index++)
		{
			EntityId owner = owners[index];
			snapshots[index] = source[owner].ToSnapshot(owner);
		}

		return snapshots;
	}
	internal bool ContainsOwner(EntityId owner)
	{
		return _inventories.ContainsKey(owner);
	}
	/// <summary>
	/// Layout: an int count, then per owner in sorted order the owner value, the revision, three
	/// ushorts (hotbar size, selected slot, slot count) and then item and quantity per slot.
	/// Returns false at the first owner over maximumSlotCount, after earlier entries are already
	/// written.
	/// </summary>
	internal bool TryWriteEncodedEntries(System.IO.BinaryWriter writer, int maximumSlotCount, out EntityId exceedingOwner)
	{
		Dictionary<EntityId, InventoryState> source = _inventories;
		int count = source.Count;
		writer.Write(count);
		if (count == 0) { exceedingOwner = default; return true; }
		EntityId[] owners = new EntityId[count]; source.Keys.CopyTo(owners, 0); Array.Sort(owners);
		for (int inventory = 0; inventory < owners.Length; inventory++)
		{
			EntityId owner = owners[inventory]; InventoryState state = source[owner];
			if (state.Slots.Length > maximumSlotCount) { exceedingOwner = owner; return false; }
			// The checked ushort casts throw OverflowException for values above 65535, which keeps
			// the fixed-width fields exact.
			writer.Write(owner.Value); writer.Write(state.Revision); writer.Write(checked((ushort)state.HotbarSlotCount)); writer.Write(checked((ushort)state.SelectedHotbarSlot)); writer.Write(checked((ushort)state.Slots.Length));
			for (int slot = 0; slot < state.Slots.Length; slot++) { ItemStack stack = state.Slots[slot]; writer.Write(stack.Item.Value); writer.Write(stack.Quantity); }
		}
		exceedingOwner = default; return true;
	}
	/// <summary>
	/// Parses the layout written by TryWriteEncodedEntries into a staging dictionary, and replaces
	/// the live contents only after the whole stream validates. errorKind 1 marks malformed entries
	/// and 2 marks limit or metadata violations.
	/// </summary>
	internal bool TryLoadEncodedEntries(System.IO.BinaryReader reader, int maximumInventoryCount, int maximumSlotCount, out string errorMessage, out byte errorKind)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered) throw new InvalidOperationException("Store mutations are reserved.");
		int count = reader.ReadInt32(); if (count < 0 || count > maximumInventoryCount) { errorMessage = $"Inventory count {count} exceeds the decode limit."; errorKind = 2; return false; }
		Dictionary<EntityId, InventoryState> inventories = new(count); int slotTotal = 0;
		for (int inventory = 0; inventory < count; inventory++)
		{
			EntityId owner = new(reader.ReadUInt64()); if (!owner.IsValid) { errorMessage = "Inventory owner must be valid."; errorKind = 1; return false; } if (inventories.ContainsKey(owner)) { errorMessage = $"Inventory owner {owner} appears more than once."; errorKind = 1; return false; }
			uint revision = reader.ReadUInt32(); int hotbar = reader.ReadUInt16(), selected = reader.ReadUInt16(), slots = reader.ReadUInt16();
			// The selected slot must lie inside the hotbar, and the hotbar inside the slot count.
			// Example: 9 hotbar slots with selection 9 is rejected.
			if (slots <= 0 || slots > maximumSlotCount || hotbar <= 0 || hotbar > slots || selected >= hotbar) { errorMessage = $"Inventory {owner} contains invalid slot metadata."; errorKind = 2; return false; }
			// The running totals are checked against the bank caps per entry, so an oversized load
			// throws before the live data is cleared.
			slotTotal = checked(slotTotal + slots); EnsureOwnedReplaceCapacity(inventories.Count + 1, slotTotal);
			var stacks = new ItemStack[slots];
			// An item value of 0 encodes an empty slot and must carry quantity 0; any other item
			// needs a non-zero quantity.
			for (int slot = 0; slot < slots; slot++) { uint item = reader.ReadUInt32(); ushort quantity = reader.ReadUInt16(); if (item == 0) { if (quantity != 0) { errorMessage = $"Inventory {owner} slot {slot} has quantity without an item."; errorKind = 1; return false; } stacks[slot] = ItemStack.Empty; } else { if (quantity == 0) { errorMessage = $"Inventory {owner} slot {slot} has an item without quantity."; errorKind = 1; return false; } stacks[slot] = new ItemStack(new ContentHandle(item), quantity); } }
			inventories.Add(owner, new InventoryState(revision, hotbar, selected, stacks));
		}
		// The used-slot counter is zeroed on clear and then set to the staged total once every
		// entry is inserted.
		_inventories.Clear(); SetOwnedUsedSlots(0); foreach (KeyValuePair<EntityId, InventoryState> entry in inventories) _inventories.Add(entry.Key, entry.Value);
		SetOwnedUsedSlots(slotTotal);
		errorMessage = null; errorKind = 0; return true;
	}
	/// <summary>
	/// Same staged-then-swap pattern as the binary load. Null or duplicate snapshots throw before
	/// the live dictionary is touched.
	/// </summary>
	public void ReplaceAll(IEnumerable<InventorySnapshot> snapshots)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			throw new InvalidOperationException("Store mutations are reserved.");
		}

		if (snapshots is null) throw new ArgumentNullException("snapshots");
		var replacement = new Dictionary<EntityId, InventoryState>();
		int totalSlots = 0;

		foreach (InventorySnapshot snapshot in snapshots)
		{
			if (snapshot is null)
			{
				throw new ArgumentException("Inventory snapshots cannot contain null entries.", nameof(snapshots));
			}

			if (replacement.ContainsKey(snapshot.Owner))
			{
				throw new ArgumentException($"Inventory owner {snapshot.Owner} is duplicated.", nameof(snapshots));
			}

			totalSlots = checked(totalSlots + snapshot.SlotCount);
			EnsureOwnedReplaceCapacity(replacement.Count + 1, totalSlots);
			replacement.Add(snapshot.Owner, InventoryState.FromSnapshot(snapshot));
		}

		_inventories.Clear();
		SetOwnedUsedSlots(0);
		foreach (KeyValuePair<EntityId, InventoryState> entry in replacement)
		{
			_inventories.Add(entry.Key, entry.Value);
		}
		SetOwnedUsedSlots(totalSlots);
	}
	/// <summary>
	/// Overwrites an existing owner in place, keeping the state object, or inserts a new one with
	/// the same capacity checks as Create.
	/// </summary>
	public void RestoreExact(InventorySnapshot snapshot)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			throw new InvalidOperationException("Store mutations are reserved.");
		}

		if (snapshot is null) throw new ArgumentNullException("snapshot");
		if (_inventories.TryGetValue(snapshot.Owner, out InventoryState existing))
		{
			// A positive delta must fit in the bank before anything changes. The counter is
			// adjusted only after the new fields are written.
			int slotDelta = snapshot.SlotCount - existing.Slots.Length;
			if (slotDelta > 0) EnsureOwnedAdditionalSlots(slotDelta);
			ItemStack[] restoredSlots = snapshot.CopySlots();
			existing.Revision = snapshot.Revision;
			existing.HotbarSlotCount = snapshot.HotbarSlotCount;
			existing.SelectedHotbarSlot = snapshot.SelectedHotbarSlot;
			existing.Slots = restoredSlots;
			AdjustOwnedUsedSlots(slotDelta);
			return;
		}

		EnsureOwnedCapacityForNewOwner(snapshot.SlotCount);
		_inventories[snapshot.Owner] = InventoryState.FromSnapshot(snapshot);
		RecordOwnedSlotsAdded(snapshot.SlotCount);
	}
	/// <summary>
	/// Moves part or all of a stack between two slots, merging same items up to maximumStack or
	/// swapping whole stacks of different items.
	/// </summary>
	public bool TryMoveStack(
		EntityId owner,
		uint expectedRevision,
		int source,
		int destination,
		ushort quantity,
		ushort maximumStack,
		out InventorySnapshot snapshot,
		out InventoryMutationError error)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			snapshot = null;
			error = InventoryMutationError.MutationReserved;
			return false;
		}

		snapshot = null;

		if (!TryGetState(owner, expectedRevision, out InventoryState state, out error))
		{
			return false;
		}

		// Taken before slot validation, so any later failure still returns the current, unchanged
		// state to the caller.
		snapshot = state.ToSnapshot(owner);

		if (source < 0 || destination < 0 || source >= state.Slots.Length || destination >= state.Slots.Length)
		{
			error = InventoryMutationError.InvalidSlot;
			return false;
		}

		if (source == destination)
		{
			error = InventoryMutationError.NoChange;
			return false;
		}

		ItemStack sourceStack = state.Slots[source];
		ItemStack destinationStack = state.Slots[destination];

		if (sourceStack.IsEmpty)
		{
			error = InventoryMutationError.InvalidItem;
			return false;
		}

		if (quantity == 0 || quantity > sourceStack.Quantity || maximumStack == 0)
		{
			error = InventoryMutationError.InvalidQuantity;
			return false;
		}

		ItemStack[] slots = (ItemStack[])state.Slots.Clone();

		// Different items can only be swapped, so a partial quantity is rejected.
		if (!destinationStack.IsEmpty && destinationStack.Item != sourceStack.Item)
		{
			if (quantity != sourceStack.Quantity)
			{
				error = InventoryMutationError.InvalidQuantity;
				return false;
			}

			slots[source] = destinationStack;
			slots[destination] = sourceStack;
		}
		else
		{
			// Example: moving 5 from a source of 10 onto 6 of the same item with maximumStack 8
			// gives capacity 2, so 2 move, leaving 8 in each slot. A destination already at or
			// over the maximum yields CapacityExceeded.
			int capacity = maximumStack - (destinationStack.IsEmpty ? 0 : destinationStack.Quantity);
			int moved = Math.Min((int)quantity, capacity);

			if (moved <= 0)
			{
				error = InventoryMutationError.CapacityExceeded;
				return false;
			}

			slots[destination] = new ItemStack(
				sourceStack.Item,
				(ushort)((destinationStack.IsEmpty ? 0 : destinationStack.Quantity) + moved));
			slots[source] = sourceStack.Quantity == moved
				? ItemStack.Empty
				: new ItemStack(sourceStack.Item, (ushort)(sourceStack.Quantity - moved));
		}

		// The revision is computed before the writes, so an exhausted revision throws with the
		// state untouched.
		uint nextRevision = NextRevision(state.Revision);
		state.Slots = slots;
		state.Revision = nextRevision;
		snapshot = state.ToSnapshot(owner);
		error = InventoryMutationError.None;
		return true;
	}
	public bool TrySelectHotbar(
		EntityId owner,
		uint expectedRevision,
		int slot,
		out InventorySnapshot snapshot,
		out InventoryMutationError error)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			snapshot = null;
			error = InventoryMutationError.MutationReserved;
			return false;
		}

		if (!TryGetState(owner, expectedRevision, out InventoryState state, out error))
		{
			snapshot = null;
			return false;
		}

		// Only hotbar indexes are selectable, not the full slot range.
		if (slot < 0 || slot >= state.HotbarSlotCount)
		{
			snapshot = state.ToSnapshot(owner);
			error = InventoryMutationError.InvalidSlot;
			return false;
		}

		// Reselecting the current slot returns NoChange and does not bump the revision.
		if (slot == state.SelectedHotbarSlot)
		{
			snapshot = state.ToSnapshot(owner);
			error = InventoryMutationError.NoChange;
			return false;
		}

		uint nextRevision = NextRevision(state.Revision);
		state.SelectedHotbarSlot = slot;
		state.Revision = nextRevision;
		snapshot = state.ToSnapshot(owner);
		error = InventoryMutationError.None;
		return true;
	}
	public bool TryAdd(
		EntityId owner,
		uint expectedRevision,
		ItemStack stack,
		ushort maximumStack,
		out InventorySnapshot snapshot,
		out InventoryMutationError error)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			snapshot = null;
			error = InventoryMutationError.MutationReserved;
			return false;
		}

		if (stack.IsEmpty)
		{
			snapshot = null;
			error = InventoryMutationError.InvalidItem;
			return false;
		}

		if (maximumStack == 0)
		{
			snapshot = null;
			error = InventoryMutationError.InvalidQuantity;
			return false;
		}

		if (!TryGetState(owner, expectedRevision, out InventoryState state, out error))
		{
			snapshot = null;
			return false;
		}

		// Works on a clone so that a partial fit leaves the live slots unchanged.
		ItemStack[] slots = (ItemStack[])state.Slots.Clone();
		int remaining = stack.Quantity;

		// First pass tops up existing stacks of the same item. Example: adding 10 with
		// maximumStack 8 to a slot holding 5 moves 3 there, and the second pass puts 7 into an
		// empty slot.
		for (int slot = 0; slot < slots.Length && remaining > 0; slot++)
		{
			ItemStack current = slots[slot];

			if (current.IsEmpty || current.Item != stack.Item || current.Quantity >= maximumStack)
			{
				continue;
			}

			int added = Math.Min(remaining, maximumStack - current.Quantity);
			slots[slot] = new ItemStack(stack.Item, checked((ushort)(current.Quantity + added)));
			remaining -= added;
		}

		for (int slot = 0; slot < slots.Length && remaining > 0; slot++)
		{
			if (!slots[slot].IsEmpty)
			{
				continue;
			}

			int added = Math.Min(remaining, (int)maximumStack);
			slots[slot] = new ItemStack(stack.Item, checked((ushort)added));
			remaining -= added;
		}

		// Any leftover rejects the whole add; the clone is discarded.
		if (remaining > 0)
		{
			snapshot = state.ToSnapshot(owner);
			error = InventoryMutationError.CapacityExceeded;
			return false;
		}

		uint nextRevision = NextRevision(state.Revision);
		state.Slots = slots;
		state.Revision = nextRevision;
		snapshot = state.ToSnapshot(owner);
		error = InventoryMutationError.None;
		return true;
	}
	/// <summary>
	/// On failure the snapshot is null when the owner or revision check failed, or an unchanged
	/// snapshot when a later slot check failed.
	/// </summary>
	public bool TryRemoveFromSlot(
		EntityId owner,
		uint expectedRevision,
		int slot,
		ContentHandle expectedItem,
		ushort quantity,
		out InventorySnapshot snapshot,
		out InventoryMutationError error)
	{
		if (!TryRemoveFromSlotCore(owner, expectedRevision, slot, expectedItem, quantity, out InventoryState state,
			out uint _, out error))
		{
			snapshot = state?.ToSnapshot(owner);
			return false;
		}

		snapshot = state.ToSnapshot(owner);
		return true;
	}
	/// <summary>
	/// Same removal without building a snapshot; the caller receives only the new revision.
	/// </summary>
	internal bool TryRemoveFromSlotMetadata(
		EntityId owner,
		uint expectedRevision,
		int slot,
		ContentHandle expectedItem,
		ushort quantity,
		out uint nextRevision,
		out InventoryMutationError error)
	{
		return TryRemoveFromSlotCore(owner, expectedRevision, slot, expectedItem, quantity, out _, out nextRevision,
			out error);
	}
	/// <summary>
	/// Unlike the other mutations, this writes one slot straight into the live array. That write
	/// comes only after every check has passed.
	/// </summary>
	private bool TryRemoveFromSlotCore(
		EntityId owner,
		uint expectedRevision,
		int slot,
		ContentHandle expectedItem,
		ushort quantity,
		out InventoryState state,
		out uint nextRevision,
		out InventoryMutationError error)
	{
		state = null;
		nextRevision = 0;
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			error = InventoryMutationError.MutationReserved;
			return false;
		}
		if (!expectedItem.IsValid)
		{
			error = InventoryMutationError.InvalidItem;
			return false;
		}

		if (quantity == 0)
		{
			error = InventoryMutationError.InvalidQuantity;
			return false;
		}

		if (!TryGetState(owner, expectedRevision, out state, out error))
		{
			state = null;
			return false;
		}

		if (!TryComputeSlotRemoval(state.Slots, state.Revision, slot, expectedItem, quantity, out nextRevision, out ItemStack updatedSlot, out error))
		{
			return false;
		}

		state.Slots[slot] = updatedSlot;
		state.Revision = nextRevision;
		error = InventoryMutationError.None;
		return true;
	}

	/// <summary>
	/// Runs the same removal rules as the store path against a snapshot, producing the resulting
	/// snapshot without touching any store.
	/// </summary>
	internal static bool TryPlanRemoveFromSlot(
		InventorySnapshot current,
		int slot,
		ContentHandle expectedItem,
		ushort quantity,
		out InventorySnapshot afterSnapshot,
		out InventoryMutationError error)
	{
		afterSnapshot = null;

		if (current is null) throw new ArgumentNullException("current");
		if (!expectedItem.IsValid)
		{
			error = InventoryMutationError.InvalidItem;
			return false;
		}

		if (quantity == 0)
		{
			error = InventoryMutationError.InvalidQuantity;
			return false;
		}

		ItemStack[] slots = current.CopySlots();

		if (!TryComputeSlotRemoval(slots, current.Revision, slot, expectedItem, quantity, out uint nextRevision, out ItemStack updatedSlot, out error))
		{
			return false;
		}

		slots[slot] = updatedSlot;
		afterSnapshot = new InventorySnapshot(
			current.Owner,
			nextRevision,
			current.HotbarSlotCount,
			current.SelectedHotbarSlot,
			slots);
		error = InventoryMutationError.None;
		return true;
	}

	/// <summary>
	/// Shared by the live and planned removals, so both agree on errors and results. Example:
	/// removing 3 from a stack of 3 leaves ItemStack.Empty, while removing 2 from 5 leaves 3.
	/// </summary>
	private static bool TryComputeSlotRemoval(
		ItemStack[] slots,
		uint revision,
		int slot,
		ContentHandle expectedItem,
		ushort quantity,
		out uint nextRevision,
		out ItemStack updatedSlot,
		out InventoryMutationError error)
	{
		nextRevision = 0;
		updatedSlot = ItemStack.Empty;

		if (slot < 0 || slot >= slots.Length)
		{
			error = InventoryMutationError.InvalidSlot;
			return false;
		}

		ItemStack current = slots[slot];

		if (current.IsEmpty || current.Item != expectedItem || current.Quantity < quantity)
		{
			error = InventoryMutationError.SlotMismatch;
			return false;
		}

		// Computed first so that an exhausted revision throws before any caller writes the updated
		// slot.
		nextRevision = NextRevision(revision);
		ushort remaining = checked((ushort)(current.Quantity - quantity));
		updatedSlot = remaining == 0 ? ItemStack.Empty : new ItemStack(current.Item, remaining);
		error = InventoryMutationError.None;
		return true;
	}

	/// <summary>
	/// Removes all costs and then adds the reward, all on one cloned slot array. The reward may use
	/// slots that the costs just freed, and nothing is written unless both phases succeed.
	/// </summary>
	public bool TryExchange(
		EntityId owner,
		uint expectedRevision,
		IReadOnlyList<ItemStack> costs,
		ItemStack reward,
		ushort maximumRewardStack,
		out InventorySnapshot snapshot,
		out InventoryMutationError error)
	{
		using StoreMutationReservation.MutationScope mutation = _mutations.EnterMutation();
		if (!mutation.IsEntered)
		{
			snapshot = null;
			error = InventoryMutationError.MutationReserved;
			return false;
		}

		if (costs is null) throw new ArgumentNullException("costs");
		// The reward's maximum stack is checked before the owner lookup, so this failure returns
		// no snapshot.
		if (!reward.IsEmpty && maximumRewardStack == 0)
		{
			snapshot = null;
			error = InventoryMutationError.InvalidQuantity;
			return false;
		}

		if (costs.Count == 0 && reward.IsEmpty)
		{
			snapshot = null;
			error = InventoryMutationError.NoChange;
			return false;
		}

		if (!TryGetState(owner, expectedRevision, out InventoryState state, out error))
		{
			snapshot = null;
			return false;
		}

		// Costs are summed per item before removal. Example: costs A×3 and A×2 require A=5, and
		// the checked sum throws OverflowException if it overflows.
		Dictionary<ContentHandle, int> required = new();

		for (int index = 0; index < costs.Count; index++)
		{
			ItemStack stack = costs[index];

			if (stack.IsEmpty)
			{
				snapshot = state.ToSnapshot(owner);
				error = InventoryMutationError.InvalidItem;
				return false;
			}

			required.TryGetValue(stack.Item, out int current);
			required[stack.Item] = checked(current + stack.Quantity);
		}

		ItemStack[] slots = (ItemStack[])state.Slots.Clone();

		foreach (KeyValuePair<ContentHandle, int> requirement in required)
		{
			int remaining = requirement.Value;

			// Removes from slots front to back, emptying stacks as they reach zero.
			for (int slot = 0; slot < slots.Length && remaining > 0; slot++)
			{
				ItemStack current = slots[slot];

				if (current.IsEmpty || current.Item != requirement.Key)
				{
					continue;
				}

				int removed = Math.Min(remaining, current.Quantity);
				int leftover = current.Quantity - removed;
				slots[slot] = leftover == 0
					? ItemStack.Empty
					: new ItemStack(current.Item, checked((ushort)leftover));
				remaining -= removed;
			}

			if (remaining > 0)
			{
				snapshot = state.ToSnapshot(owner);
				error = InventoryMutationError.InsufficientItems;
				return false;
			}
		}

		// The reward placement repeats TryAdd's two passes: partial stacks first, then empty
		// slots.
		if (!reward.IsEmpty)
		{
			int remaining = reward.Quantity;

			for (int slot = 0; slot < slots.Length && remaining > 0; slot++)
			{
				ItemStack current = slots[slot];

				if (current.IsEmpty || current.Item != reward.Item || current.Quantity >= maximumRewardStack)
				{
					continue;
				}

				int added = Math.Min(remaining, maximumRewardStack - current.Quantity);
				slots[slot] = new ItemStack(reward.Item, checked((ushort)(current.Quantity + added)));
				remaining -= added;
			}

			for (int slot = 0; slot < slots.Length && remaining > 0; slot++)
			{
				if (!slots[slot].IsEmpty)
				{
					continue;
				}

				int added = Math.Min(remaining, (int)maximumRewardStack);
				slots[slot] = new ItemStack(reward.Item, checked((ushort)added));
				remaining -= added;
			}

			if (remaining > 0)
			{
				snapshot = state.ToSnapshot(owner);
				error = InventoryMutationError.CapacityExceeded;
				return false;
			}
		}

		uint nextRevision = NextRevision(state.Revision);
		state.Slots = slots;
		state.Revision = nextRevision;
		snapshot = state.ToSnapshot(owner);
		error = InventoryMutationError.None;
		return true;
	}
	/// <summary>
	/// A missing owner is reported as EntityNotFound before the revision is compared.
	/// </summary>
	private bool TryGetState(
		EntityId owner,
		uint expectedRevision,
		out InventoryState state,
		out InventoryMutationError error)
	{
		if (!_inventories.TryGetValue(owner, out state))
		{
			error = InventoryMutationError.EntityNotFound;
			return false;
		}

		if (state.Revision != expectedRevision)
		{
			error = InventoryMutationError.RevisionMismatch;
			return false;
		}

		error = InventoryMutationError.None;
		return true;
	}
	/// <summary>
	/// Refuses to wrap to 0, so an earlier revision number is never reused. Every caller in this
	/// file computes it before writing state.
	/// </summary>
	private static uint NextRevision(uint revision)
	{
		if (revision == uint.MaxValue)
		{
			throw new OverflowException("Inventory revision space is exhausted.");
		}

		return revision + 1;
	}
	/// <summary>
	/// Mutable per-owner record stored by reference. Prepared objects and recovery targets compare
	/// or replace these instances directly.
	/// </summary>
	private sealed class InventoryState
	{
		public InventoryState(
			uint revision,
			int hotbarSlotCount,
			int selectedHotbarSlot,
			ItemStack[] slots)
		{
			Revision = revision;
			HotbarSlotCount = hotbarSlotCount;
			SelectedHotbarSlot = selectedHotbarSlot;
			Slots = slots;
		}
		public uint Revision { get; set; }
		public int HotbarSlotCount { get; set; }
		public int SelectedHotbarSlot { get; set; }
		public ItemStack[] Slots { get; set; }
		/// <summary>
		/// Passes the live slot array to the snapshot constructor.
		/// </summary>
		public InventorySnapshot ToSnapshot(EntityId owner)
		{
			return new InventorySnapshot(owner, Revision, HotbarSlotCount, SelectedHotbarSlot, Slots);
		}
		/// <summary>
		/// Builds the state from the snapshot's CopySlots result rather than its own slot storage.
		/// </summary>
		public static InventoryState FromSnapshot(InventorySnapshot snapshot)
		{
			return new InventoryState(
				snapshot.Revision,
				snapshot.HotbarSlotCount,
				snapshot.SelectedHotbarSlot,
				snapshot.CopySlots());
		}
	}
}
