/*
 * Holds short-lived, owner-thread-only snapshots in slots whose indices come from reservations on
 * a CoreMemoryAccount, so each array is charged against that account before it is allocated.
 * TryCapture copies a producer's projectile dictionary into rows sorted by InstanceId.
 * TryCaptureActors derives a child slot from such a capture, holding actor resources sorted by
 * actor and, for blasts, a damage-request buffer that is filled, sealed and then read. Detonation
 * outputs give a slot a fixed-size ring buffer guarded by writer and reader tokens. Accesses are
 * checked against slot state, lease generation and the producer's source generation, and _busy
 * rejects re-entrant calls during a capture or retire.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Core.Simulation { public sealed class ProjectileCapturePool { const int Reserving=1, Ready=2, Retiring=3, ProjectileKind=1, ActorKind=2, BlastOpenKind=4, BlastSealedKind=8, AllActorKinds=14;
/// <summary>
/// Per-slot arrays are indexed by lease index, except _producers, _sourceGenerations and
/// _sourceCounts, which are indexed by source slot (the producer's position chosen in TryCapture).
/// _sourceSlots maps a capture slot to that source slot and becomes -1 once the slot is released.
/// The kind constants are bit flags, so AllActorKinds (2|4|8) accepts the actor kind and both blast
/// kinds in Validate. _sourceCounts holds how many live captures share a source.
/// </summary>
readonly CoreMemoryAccount _account; readonly int _ownerThread, _capacity; readonly ProjectileCaptureRow[][] _rows; readonly AbilityActorResourceSnapshot[][] _actorRows; readonly DirectDamageRequest[][] _requestRows; readonly FrozenContentRegistry[] _registries; readonly TimedProjectileItemAuthority[] _producers; readonly int[] _sourceSlots; readonly ulong[] _sourceGenerations; readonly int[] _sourceCounts, _counts, _states, _kinds; readonly CoreMemoryAccount.Reservation[] _leases; bool _busy; ulong _nextSourceGeneration;
/// <summary>
/// Charges 48 bytes per actor snapshot, the size TryCreate insists on; for example 10 actors quote
/// QuoteArray(480). Zero actors cost nothing, which matches no array being allocated for an empty
/// capture.
/// </summary>
public static long QuoteActorRows(int count) { if (count<0) throw new ArgumentOutOfRangeException("count"); return count==0?0L:CoreMemoryAccount.QuoteArray(48L*count); }
/// <summary>
/// Derives a child slot from a Ready projectile capture whose source still belongs to the same
/// producer and whose registry is the actor pack's content. The child reuses the parent's source
/// slot and raises its count, so the producer stays registered while the child lives. With
/// includeRequests the slot starts as BlastOpenKind with a zero request count and one request row
/// per actor; otherwise _counts holds the actor count. The actor read scope stays open during the
/// copy, and a throw retires the half-built slot before rethrowing.
/// </summary>
internal CoreMemoryStatus TryCaptureActors(scoped in ProjectileCaptureView parent, int parentSlot, ulong parentLoan, ulong sourceGeneration, AbilityAuthority actors, TimedProjectileItemAuthority producer, ContentHandle resource, bool includeRequests, out AbilityActorResourceReadSetView view) { view=default(AbilityActorResourceReadSetView); var parentStatus=Validate(parentSlot, parentLoan, sourceGeneration, ProjectileKind); if (parentStatus!=CoreMemoryStatus.Success) return parentStatus; if (!ReferenceEquals(_producers[_sourceSlots[parentSlot]], producer) || !ReferenceEquals(_registries[parentSlot], actors.PackSet.Content)) return CoreMemoryStatus.Closed; if (_busy) return CoreMemoryStatus.Busy; CoreMemoryStatus status=actors.TryEnterActorBackingRead(out var scope); if (status!=CoreMemoryStatus.Success) return status; using (scope) { _busy=true; try { RetryRetiring(); int count=actors.ActorCount; long bytes=includeRequests?QuoteBlastScratch(count):QuoteActorRows(count); status=_account.TryReserve(bytes, out var lease); if (status!=CoreMemoryStatus.Success) return status; int slot=lease.Index; if (_states[slot]!=0 || _detonationContexts[slot].State!=0) { _account.TryRelease(lease); return CoreMemoryStatus.Busy; } int source=_sourceSlots[parentSlot]; _leases[slot]=lease; _states[slot]=Reserving; _kinds[slot]=includeRequests?BlastOpenKind:ActorKind; _sourceSlots[slot]=source; _sourceCounts[source]++; _registries[slot]=_registries[parentSlot]; _counts[slot]=includeRequests?0:count; try { if (count!=0) { _actorRows[slot]=new AbilityActorResourceSnapshot[count]; actors.CopyActorResourceTo(resource, _actorRows[slot]); SortActors(_actorRows[slot]); if (includeRequests) _requestRows[slot]=new DirectDamageRequest[count]; } _states[slot]=Ready; view=new AbilityActorResourceReadSetView(this, slot, lease.Generation, sourceGeneration, parent); return CoreMemoryStatus.Success; } catch { BeginRetire(slot); throw; } } finally { _busy=false; } } }
/// <summary>
/// Besides the slot's own checks, the parent capture must still answer TryGetCount, so closing or
/// invalidating the parent makes the child unreadable even while its slot is held.
/// </summary>
CoreMemoryStatus ValidateActor(int slot, ulong loan, ulong source, in ProjectileCaptureView parent) { var status=Validate(slot, loan, source, AllActorKinds); if (status!=CoreMemoryStatus.Success) return status; return parent.TryGetCount(out _); }
/// <summary>
/// The count comes from the actor array length rather than _counts, because for blast slots _counts
/// tracks appended requests; a slot captured from zero actors has no array and reports 0.
/// </summary>
internal CoreMemoryStatus TryGetActorCount(int slot, ulong loan, ulong source, in ProjectileCaptureView parent, out int count) { count=0; var gate=ValidateActor(slot, loan, source, parent); if (gate==CoreMemoryStatus.Success) count=_actorRows[slot]?.Length??0; return gate; }
/// <summary>
/// The unsigned compare rejects negative indices and indices at or past the end in one test; a null
/// row array counts as length 0.
/// </summary>
internal CoreMemoryStatus TryReadActor(int slot, ulong loan, ulong source, in ProjectileCaptureView parent, int index, out AbilityActorResourceSnapshot row) { row=default(AbilityActorResourceSnapshot); var gate=ValidateActor(slot, loan, source, parent); if (gate!=CoreMemoryStatus.Success) return gate; var rows=_actorRows[slot]; if ((uint)index>=(uint)(rows?.Length??0)) return CoreMemoryStatus.InvalidArgument; row=rows[index]; return CoreMemoryStatus.Success; }
/// <summary>
/// In-place heap sort, ascending by Actor, with no extra allocation; it is not stable, so rows with
/// equal Actor keep no particular order. For keys [5,9,2] heapify gives [9,5,2], then swapping the
/// maximum to the end and re-sifting yields [2,5,9].
/// </summary>
static void SortActors(AbilityActorResourceSnapshot[] rows){ for(int i=rows.Length/2-1;i>=0;i--) SiftActors(rows,i,rows.Length); for(int end=rows.Length-1;end>0;end--){ var swap=rows[0]; rows[0]=rows[end]; rows[end]=swap; SiftActors(rows,0,end); } }
/// <summary>
/// Moves the root down a max-heap over the first length rows: it picks the larger child and stops
/// once the root is not smaller, or when root reaches length/2 and has no children.
/// </summary>
static void SiftActors(AbilityActorResourceSnapshot[] rows,int root,int length){ while(root<length/2){ int child=root*2+1; if(child+1<length && rows[child].Actor.CompareTo(rows[child+1].Actor)<0) child++; if(rows[root].Actor.CompareTo(rows[child].Actor)>=0) return; var swap=rows[root]; rows[root]=rows[child]; rows[child]=swap; root=child; } }
/// <summary>
/// 24 bytes per request matches the DirectDamageRequest size checked in TryCreate.
/// </summary>
public static long QuoteDamageRequestRows(int count){ if(count<0) throw new ArgumentOutOfRangeException("count"); return count==0?0L:CoreMemoryAccount.QuoteArray(24L*count); }
/// <summary>
/// A blast slot allocates both arrays at the actor count, so its single reservation is the sum of
/// both quotes.
/// </summary>
public static long QuoteBlastScratch(int actorCount){ return QuoteActorRows(actorCount)+QuoteDamageRequestRows(actorCount); }
/// <summary>
/// Like ValidateActor but with one exact kind, so open and sealed blasts accept different
/// operations.
/// </summary>
CoreMemoryStatus ValidateBlast(int slot, ulong loan, ulong source, in ProjectileCaptureView parent, int kind){ var status=Validate(slot, loan, source, kind); if(status!=CoreMemoryStatus.Success) return status; return parent.TryGetCount(out _); }
/// <summary>
/// Only valid while the blast is open; each request needs a valid target and resource and a
/// positive magnitude. Capacity is the actor count, so with 3 actors the fourth append returns
/// InsufficientMemory and _counts stays 3.
/// </summary>
internal CoreMemoryStatus TryAppendDamageRequest(int slot, ulong loan, ulong source, in ProjectileCaptureView parent, DirectDamageRequest request){ var gate=ValidateBlast(slot, loan, source, parent, BlastOpenKind); if(gate!=CoreMemoryStatus.Success) return gate; if(!request.Target.IsValid || !request.Resource.IsValid || request.Magnitude<=0) return CoreMemoryStatus.InvalidArgument; int index=_counts[slot]; if(index>=(_requestRows[slot]?.Length??0)) return CoreMemoryStatus.InsufficientMemory; _requestRows[slot][index]=request; _counts[slot]=index+1; return CoreMemoryStatus.Success; }
/// <summary>
/// Sealing is one-way: afterwards appends fail Closed because the kind no longer matches
/// BlastOpenKind, and the count and read calls, which require BlastSealedKind, start to succeed.
/// </summary>
internal CoreMemoryStatus TrySealDamageRequests(int slot, ulong loan, ulong source, in ProjectileCaptureView parent){ var gate=ValidateBlast(slot, loan, source, parent, BlastOpenKind); if(gate!=CoreMemoryStatus.Success) return gate; _kinds[slot]=BlastSealedKind; return CoreMemoryStatus.Success; }
/// <summary>
/// Reports the number of appended requests, which can be below the actor count.
/// </summary>
internal CoreMemoryStatus TryGetDamageRequestCount(int slot, ulong loan, ulong source, in ProjectileCaptureView parent, out int count){ count=0; var gate=ValidateBlast(slot, loan, source, parent, BlastSealedKind); if(gate==CoreMemoryStatus.Success) count=_counts[slot]; return gate; }
/// <summary>
/// Bounds are checked against the appended count, so unused trailing rows are never returned.
/// </summary>
internal CoreMemoryStatus TryReadDamageRequest(int slot, ulong loan, ulong source, in ProjectileCaptureView parent, int index, out DirectDamageRequest request){ request=default(DirectDamageRequest); var gate=ValidateBlast(slot, loan, source, parent, BlastSealedKind); if(gate!=CoreMemoryStatus.Success) return gate; if((uint)index>=(uint)_counts[slot]) return CoreMemoryStatus.InvalidArgument; request=_requestRows[slot][index]; return CoreMemoryStatus.Success; }
/// <summary>
/// Detonation contexts share the lease index space with captures, which is why both reservation
/// paths reject a slot where either state is nonzero. Head and Count describe a ring buffer over
/// Rows; WriterGeneration and ReaderGeneration are tokens drawn from OperationSequence while a
/// write or read is open, and 0 means none is open. ReaderRemaining limits a read to the rows
/// present when it began.
/// </summary>
readonly DetonationContext[] _detonationContexts; const int OutputReserving=1,OutputReady=2,OutputClosing=3,OutputRetiring=4; struct DetonationContext { internal TimedProjectileDetonationProjection[] Rows; internal FrozenContentRegistry Registry; internal TimedProjectileItemAuthority Producer; internal CoreMemoryAccount.Reservation Lease; internal ulong OperationSequence, WriterGeneration, ReaderGeneration; internal int Head, Count, ReaderRemaining, State; }
/// <summary>
/// 56 bytes per projection; capacity must be at least 1 because the ring arithmetic takes indices
/// modulo the row count.
/// </summary>
public static long QuoteDetonationRows(int capacity){ if(capacity<1) throw new ArgumentOutOfRangeException("capacity"); return CoreMemoryAccount.QuoteArray(56L*capacity); }
/// <summary>
/// The output handle is created while the context is still OutputReserving; if allocating the rows
/// throws, the context is retired and its lease released before rethrowing. A producer is bound
/// afterwards through BindDetonationProducer.
/// </summary>
public CoreMemoryStatus TryPrepareDetonationOutput(FrozenContentRegistry registry,int capacity,out ProjectileDetonationOutput output){ output=default(ProjectileDetonationOutput); if(!IsOwnerThread) return CoreMemoryStatus.WrongContext; if(registry==null||capacity<1) return CoreMemoryStatus.InvalidArgument; if(_busy) return CoreMemoryStatus.Busy; _busy=true; try{RetryRetiring();var status=_account.TryReserve(QuoteDetonationRows(capacity),out var lease); if(status!=CoreMemoryStatus.Success) return status; int slot=lease.Index; if(_states[slot]!=0||_detonationContexts[slot].State!=0){_account.TryRelease(lease);return CoreMemoryStatus.Busy;} _detonationContexts[slot]=new DetonationContext{Lease=lease,Registry=registry,State=OutputReserving}; output=new ProjectileDetonationOutput(this,slot,lease.Generation); try{_detonationContexts[slot].Rows=new TimedProjectileDetonationProjection[capacity];_detonationContexts[slot].State=OutputReady;return CoreMemoryStatus.Success;}catch{RetireDetonationOutput(slot);throw;}} finally{_busy=false;} }
/// <summary>
/// Accepts any nonzero state, including closing and retiring, so End and Publish calls can still
/// finish an output that is being closed; slot 0 is always rejected, and the lease must match by
/// generation and by owning account.
/// </summary>
CoreMemoryStatus ValidateDetonationOutput(int slot,ulong lease){if(!IsOwnerThread)return CoreMemoryStatus.WrongContext;if(slot<=0||slot>=_capacity||_detonationContexts[slot].State==0||_detonationContexts[slot].Lease.Generation!=lease||!ReferenceEquals(_detonationContexts[slot].Lease.Owner,_account))return CoreMemoryStatus.Closed;return CoreMemoryStatus.Success;}
/// <summary>
/// A producer can be bound only once per output and must recognise the output's registry; reads
/// require this binding.
/// </summary>
internal CoreMemoryStatus BindDetonationProducer(int slot,ulong lease,TimedProjectileItemAuthority producer){var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;if(_busy)return CoreMemoryStatus.Busy;ref var c=ref _detonationContexts[slot];if(c.State!=OutputReady||!_account.IsAdmissionOpen)return CoreMemoryStatus.Closed;if(c.Producer!=null)return CoreMemoryStatus.Busy;if(producer==null||!producer.HasDetonationRegistry(c.Registry))return CoreMemoryStatus.InvalidArgument;c.Producer=producer;return CoreMemoryStatus.Success;}
/// <summary>
/// closing is true for both OutputClosing and OutputRetiring.
/// </summary>
internal CoreMemoryStatus GetDetonationState(int slot,ulong lease,out int count,out bool closing){count=0;closing=false;var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;ref var c=ref _detonationContexts[slot];count=c.Count;closing=c.State>=OutputClosing;return CoreMemoryStatus.Success;}
/// <summary>
/// Opens a single write: the capture must come from this pool for the same producer and registry,
/// no writer or reader may be open, and a free row must exist so the later publish cannot overflow.
/// Tokens are pre-incremented, so the first is 1 and 0 never becomes a live token.
/// </summary>
internal CoreMemoryStatus BeginDetonationWrite(int slot,ulong lease,in ProjectileCaptureView capture,TimedProjectileItemAuthority producer,FrozenContentRegistry registry,out ProjectileDetonationWriter writer){writer=default(ProjectileDetonationWriter);var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;if(_busy)return CoreMemoryStatus.Busy;ref var c=ref _detonationContexts[slot];if(c.State!=OutputReady||!_account.IsAdmissionOpen)return CoreMemoryStatus.Closed;if(!ReferenceEquals(c.Producer,producer)||!ReferenceEquals(c.Registry,registry)||!capture.IsFromPool(this)||!capture.IsFor(producer,registry))return CoreMemoryStatus.Closed;if(c.WriterGeneration!=0||c.ReaderGeneration!=0)return CoreMemoryStatus.Busy;if(c.Count==c.Rows.Length)return CoreMemoryStatus.InsufficientMemory;if(c.OperationSequence>=ulong.MaxValue-1)return CoreMemoryStatus.LimitExceeded;c.WriterGeneration=++c.OperationSequence;writer=new ProjectileDetonationWriter(this,slot,lease,c.WriterGeneration);return CoreMemoryStatus.Success;}
/// <summary>
/// Appends at (Head+Count) modulo capacity; with capacity 4, Head 3 and Count 2 the row goes to
/// index 1. Publishing ends the write, so one token publishes at most one row, and if the output
/// was closed meanwhile the deferred retire runs now.
/// </summary>
internal CoreMemoryStatus PublishDetonation(int slot,ulong lease,ulong operation,in TimedProjectileDetonationProjection row){var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;ref var c=ref _detonationContexts[slot];if(operation==0||c.WriterGeneration!=operation)return CoreMemoryStatus.Closed;if(row.InstanceId==0||!row.Owner.IsValid||!row.Item.IsValid)return CoreMemoryStatus.InvalidArgument;int tail=(int)((c.Head+(long)c.Count)%c.Rows.Length);c.Rows[tail]=row;c.Count++;c.WriterGeneration=0;if(c.State==OutputClosing)return RetireDetonationOutput(slot);return CoreMemoryStatus.Success;}
/// <summary>
/// Ends a write without publishing; this also completes a close that was deferred while the writer
/// was open.
/// </summary>
internal CoreMemoryStatus EndDetonationWrite(int slot,ulong lease,ulong operation){var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;ref var c=ref _detonationContexts[slot];if(operation==0||c.WriterGeneration!=operation)return CoreMemoryStatus.Closed;c.WriterGeneration=0;if(c.State==OutputClosing)return RetireDetonationOutput(slot);return CoreMemoryStatus.Success;}
/// <summary>
/// Requires a bound producer and matching registry and excludes any writer, so ReaderRemaining,
/// copied from Count, fixes how many rows this read can take.
/// </summary>
internal CoreMemoryStatus BeginDetonationRead(int slot,ulong lease,FrozenContentRegistry registry,out ProjectileDetonationReader reader){reader=default(ProjectileDetonationReader);var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;if(_busy)return CoreMemoryStatus.Busy;ref var c=ref _detonationContexts[slot];if(c.State!=OutputReady)return CoreMemoryStatus.Closed;if(c.Producer==null||!ReferenceEquals(c.Registry,registry))return CoreMemoryStatus.Closed;if(c.WriterGeneration!=0||c.ReaderGeneration!=0)return CoreMemoryStatus.Busy;if(c.OperationSequence==ulong.MaxValue)return CoreMemoryStatus.LimitExceeded;c.ReaderGeneration=++c.OperationSequence;c.ReaderRemaining=c.Count;reader=new ProjectileDetonationReader(this,slot,lease,c.ReaderGeneration);return CoreMemoryStatus.Success;}
/// <summary>
/// Returns Success with present false when the read budget is spent or the output is closing, so
/// callers loop until present is false. Taken rows are cleared in the buffer and Head wraps at
/// capacity.
/// </summary>
internal CoreMemoryStatus TakeDetonation(int slot,ulong lease,ulong operation,out bool present,out TimedProjectileDetonationProjection row){present=false;row=default(TimedProjectileDetonationProjection);var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;ref var c=ref _detonationContexts[slot];if(operation==0||c.ReaderGeneration!=operation)return CoreMemoryStatus.Closed;if(c.State==OutputClosing||c.ReaderRemaining==0)return CoreMemoryStatus.Success;row=c.Rows[c.Head];c.Rows[c.Head]=default(TimedProjectileDetonationProjection);c.Head=(c.Head+1)%c.Rows.Length;c.Count--;c.ReaderRemaining--;present=true;return CoreMemoryStatus.Success;}
/// <summary>
/// Ending the read also completes a close that was deferred while the reader was open.
/// </summary>
internal CoreMemoryStatus EndDetonationRead(int slot,ulong lease,ulong operation){var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;ref var c=ref _detonationContexts[slot];if(operation==0||c.ReaderGeneration!=operation)return CoreMemoryStatus.Closed;c.ReaderGeneration=0;c.ReaderRemaining=0;if(c.State==OutputClosing)return RetireDetonationOutput(slot);return CoreMemoryStatus.Success;}
/// <summary>
/// Busy from RetireDetonationOutput means the close is deferred: the state is already OutputClosing
/// and the open writer or reader finishes it.
/// </summary>
internal CoreMemoryStatus CloseDetonationOutput(int slot,ulong lease){var status=ValidateDetonationOutput(slot,lease);if(status!=CoreMemoryStatus.Success)return status;if(_busy)return CoreMemoryStatus.Busy;return RetireDetonationOutput(slot);}
/// <summary>
/// Marks the output closing first, so new operations are refused even when an open writer or reader
/// forces a Busy return. If releasing the lease fails, the context stays OutputRetiring with its
/// data already cleared and RetryRetiring tries again; only a successful release resets it to
/// default and frees the slot.
/// </summary>
CoreMemoryStatus RetireDetonationOutput(int slot){ref var c=ref _detonationContexts[slot];if(c.State!=OutputRetiring)c.State=OutputClosing;if(c.WriterGeneration!=0||c.ReaderGeneration!=0)return CoreMemoryStatus.Busy;c.State=OutputRetiring;c.Rows=null;c.Registry=null;c.Producer=null;c.Head=c.Count=c.ReaderRemaining=0;var status=_account.TryRelease(c.Lease);if(status==CoreMemoryStatus.Success)c=default(DetonationContext);return status; }
/// <summary>
/// Adds the pool's fixed part to its per-slot arrays: five reference arrays (8 bytes per element),
/// five int arrays (4 bytes), the source generations (8), the leases (24) and the detonation
/// contexts (88), matching the arrays the constructor allocates.
/// </summary>
public static long QuoteControl(int slots) { CoreMemoryAccount.QuoteControl(slots); return 176L+5L*CoreMemoryAccount.QuoteArray(8L*slots)+5L*CoreMemoryAccount.QuoteArray(4L*slots)+CoreMemoryAccount.QuoteArray(8L*slots)+CoreMemoryAccount.QuoteArray(24L*slots)+CoreMemoryAccount.QuoteArray(88L*slots); }
/// <summary>
/// 96 bytes per projectile row; an empty source reserves nothing.
/// </summary>
public static long QuoteRows(int count){ if(count<0) throw new ArgumentOutOfRangeException("count"); return count==0?0L:CoreMemoryAccount.QuoteArray(96L*count); }
/// <summary>
/// Refuses to run unless pointers are 8 bytes, each row type has exactly the size the quote methods
/// charge, and the projection holds no references; then it charges the account's and the pool's
/// control storage for MaximumReservations slots before constructing.
/// </summary>
public static CoreMemoryStatus TryCreate(CoreMemoryAccount account,out ProjectileCapturePool pool){ pool=null; if(account==null) return CoreMemoryStatus.InvalidArgument; if(!account.IsOwnerThread) return CoreMemoryStatus.WrongContext; if(IntPtr.Size!=8||Unsafe.SizeOf<ProjectileCaptureRow>()!=96||Unsafe.SizeOf<AbilityActorResourceSnapshot>()!=48||Unsafe.SizeOf<DirectDamageRequest>()!=24||Unsafe.SizeOf<CoreMemoryAccount.Reservation>()!=24||Unsafe.SizeOf<DetonationContext>()!=88||Unsafe.SizeOf<TimedProjectileDetonationProjection>()!=56||RuntimeHelpers.IsReferenceOrContainsReferences<TimedProjectileDetonationProjection>()) return CoreMemoryStatus.UnsupportedPlatform; var status=account.TryClaimBootstrapStorage(CoreMemoryAccount.QuoteControl(account.MaximumReservations)+QuoteControl(account.MaximumReservations)); if(status!=CoreMemoryStatus.Success) return status; pool=new ProjectileCapturePool(account); return CoreMemoryStatus.Success; }
/// <summary>
/// Binds the pool to the creating thread; every array has one entry per reservation the account can
/// hand out, so lease indices index them directly.
/// </summary>
ProjectileCapturePool(CoreMemoryAccount account){ _account=account;_ownerThread=Environment.CurrentManagedThreadId;_capacity=account.MaximumReservations;_rows=new ProjectileCaptureRow[_capacity][];_actorRows=new AbilityActorResourceSnapshot[_capacity][];_requestRows=new DirectDamageRequest[_capacity][];_registries=new FrozenContentRegistry[_capacity];_producers=new TimedProjectileItemAuthority[_capacity];_sourceSlots=new int[_capacity];_sourceGenerations=new ulong[_capacity];_sourceCounts=new int[_capacity];_counts=new int[_capacity];_states=new int[_capacity];_kinds=new int[_capacity];_leases=new CoreMemoryAccount.Reservation[_capacity];_detonationContexts=new DetonationContext[_capacity]; }
public bool IsOwnerThread=>Environment.CurrentManagedThreadId==_ownerThread;
/// <summary>
/// Counts each registered capture producer, then adds each detonation producer that appears neither
/// among them nor in an earlier detonation slot, so a producer used by both paths is counted once.
/// </summary>
public CoreMemoryStatus TryGetActiveSourceCount(out int count){ count=0; if(!IsOwnerThread) return CoreMemoryStatus.WrongContext; for(int i=0;i<_capacity;i++) if(_producers[i]!=null) count++; for(int slot=1;slot<_capacity;slot++){ var producer=_detonationContexts[slot].Producer; if(producer==null) continue; bool first=false; for(int scan=0;scan<_capacity&&!first;scan++) first=ReferenceEquals(_producers[scan],producer); for(int scan=1;scan<slot&&!first;scan++) first=ReferenceEquals(_detonationContexts[scan].Producer,producer); if(!first) count++; } return CoreMemoryStatus.Success; }
/// <summary>
/// Finds the producer's source slot, or the first free one, before reserving; a new producer takes
/// the next source generation, and reaching ulong.MaxValue stops registrations rather than wrapping
/// to 0, the value of a cleared source. Rows are copied in dictionary order, then sorted by
/// InstanceId. The producer is recorded only after the reservation succeeds, and a throw during the
/// copy retires the slot, which unregisters a fresh producer again.
/// </summary>
internal CoreMemoryStatus TryCapture(TimedProjectileItemAuthority producer,FrozenContentRegistry registry,Dictionary<ulong,TimedProjectileSnapshot> source,out ProjectileCaptureView view){ view=default(ProjectileCaptureView); if(!IsOwnerThread) return CoreMemoryStatus.WrongContext; if(_busy) return CoreMemoryStatus.Busy; _busy=true; try { RetryRetiring(); int existing=-1,free=-1; for(int i=0;i<_capacity;i++) { if(ReferenceEquals(_producers[i],producer)) { existing=i; break; } if(_producers[i]==null&&free<0) free=i; } bool fresh=existing<0; if(fresh) { if(free<0) return CoreMemoryStatus.InsufficientMemory; if(_nextSourceGeneration==ulong.MaxValue) return CoreMemoryStatus.LimitExceeded; existing=free; } int count=source.Count; var status=_account.TryReserve(QuoteRows(count),out var reservation); if(status!=CoreMemoryStatus.Success) return status; int slot=reservation.Index; if(_states[slot]!=0||_detonationContexts[slot].State!=0) { _account.TryRelease(reservation); return CoreMemoryStatus.Busy; } _leases[slot]=reservation;_states[slot]=Reserving;_kinds[slot]=ProjectileKind;_sourceSlots[slot]=existing; if(fresh) { _producers[existing]=producer; _sourceGenerations[existing]=++_nextSourceGeneration; } _sourceCounts[existing]++; _registries[slot]=registry;_counts[slot]=count; try { if(count!=0) { _rows[slot]=new ProjectileCaptureRow[count]; int i=0; foreach(var item in source) _rows[slot][i++]=new ProjectileCaptureRow(item.Value); Sort(_rows[slot]); } _states[slot]=Ready; view=new ProjectileCaptureView(this,slot,reservation.Generation,_sourceGenerations[existing]); return CoreMemoryStatus.Success; } catch { BeginRetire(slot); throw; } } finally { _busy=false; } }
/// <summary>
/// Accepts only Ready slots whose kind shares a bit with kind and whose lease generation matches,
/// then requires the source to still hold a producer at the generation stored in the view; clearing
/// or reusing the source slot closes every older view.
/// </summary>
CoreMemoryStatus Validate(int slot,ulong loanGeneration,ulong sourceGeneration,int kind) { if(!IsOwnerThread) return CoreMemoryStatus.WrongContext; if(slot<=0||slot>=_capacity||_states[slot]!=Ready||(_kinds[slot]&kind)==0||_leases[slot].Generation!=loanGeneration) return CoreMemoryStatus.Closed; int owner=_sourceSlots[slot];if(owner<0||owner>=_capacity||_producers[owner]==null||_sourceGenerations[owner]!=sourceGeneration) return CoreMemoryStatus.Closed; return CoreMemoryStatus.Success; }
internal CoreMemoryStatus TryGetCount(int slot,ulong loan,ulong source,out int count){count=0;var status=Validate(slot,loan,source,ProjectileKind);if(status==CoreMemoryStatus.Success)count=_counts[slot];return status;}
internal CoreMemoryStatus TryRead(int slot,ulong loan,ulong source,int index,out ProjectileCaptureRow row){row=default(ProjectileCaptureRow);var status=Validate(slot,loan,source,ProjectileKind);if(status!=CoreMemoryStatus.Success)return status;if((uint)index>=(uint)_counts[slot])return CoreMemoryStatus.InvalidArgument;row=_rows[slot][index];return CoreMemoryStatus.Success;}
/// <summary>
/// Lets a detonation write confirm that a capture matches its producer and registry.
/// </summary>
internal bool IsFor(int slot,ulong loan,ulong source,TimedProjectileItemAuthority producer,FrozenContentRegistry registry)=>Validate(slot,loan,source,ProjectileKind)==CoreMemoryStatus.Success&&ReferenceEquals(_producers[_sourceSlots[slot]],producer)&&ReferenceEquals(_registries[slot],registry);
/// <summary>
/// Any nonzero state is accepted, so closing a slot left in Retiring retries its release.
/// </summary>
internal CoreMemoryStatus TryClose(int slot,ulong loan){if(!IsOwnerThread)return CoreMemoryStatus.WrongContext;if(_busy)return CoreMemoryStatus.Busy;if(slot<=0||slot>=_capacity||_states[slot]==0||_leases[slot].Generation!=loan)return CoreMemoryStatus.Closed;_busy=true;try{return BeginRetire(slot);}finally{_busy=false;}}
/// <summary>
/// Clears all sources first, so every outstanding view fails validation at once even if a release
/// later fails; with counts zeroed BeginRetire no longer decrements them. The first failure is
/// returned, but the remaining slots are still retired.
/// </summary>
public CoreMemoryStatus TryQuiesceAll(out bool invalidated) { invalidated=false; if(!IsOwnerThread) return CoreMemoryStatus.WrongContext; if(_busy) return CoreMemoryStatus.Busy; _busy=true; try { for(int i=0;i<_capacity;i++) { _sourceGenerations[i]=0; _producers[i]=null; _sourceCounts[i]=0; } invalidated=true; var result=CoreMemoryStatus.Success; for(int i=1;i<_capacity;i++) if(_states[i]!=0) { var status=BeginRetire(i);if(result==CoreMemoryStatus.Success&&status!=CoreMemoryStatus.Success) result=status; } for(int i=1;i<_capacity;i++) if(_detonationContexts[i].State!=0) { var status=RetireDetonationOutput(i);if(result==CoreMemoryStatus.Success&&status!=CoreMemoryStatus.Success)result=status; } return result; } finally { _busy=false; } }
public CoreMemoryStatus TryInvalidateProducer(TimedProjectileItemAuthority producer) { bool _; return TryInvalidateProducer(producer,out _); }
/// <summary>
/// invalidated is set even when the producer was never registered; only capture slots of its source
/// and detonation outputs bound to it are retired. The last failure seen is returned.
/// </summary>
public CoreMemoryStatus TryInvalidateProducer(TimedProjectileItemAuthority producer,out bool invalidated) { invalidated=false; if(producer==null) return CoreMemoryStatus.InvalidArgument; if(!IsOwnerThread) return CoreMemoryStatus.WrongContext; if(_busy) return CoreMemoryStatus.Busy; _busy=true; try { int owner=-1; for(int i=0;i<_capacity;i++) if(ReferenceEquals(_producers[i],producer)) { owner=i;break; } if(owner>=0) { _sourceGenerations[owner]=0;_producers[owner]=null;_sourceCounts[owner]=0; } invalidated=true; var result=CoreMemoryStatus.Success; if(owner>=0) for(int i=1;i<_capacity;i++) if(_states[i]!=0&&_sourceSlots[i]==owner) { var status=BeginRetire(i);if(status!=CoreMemoryStatus.Success)result=status; } for(int i=1;i<_capacity;i++) if(ReferenceEquals(_detonationContexts[i].Producer,producer)) { var status=RetireDetonationOutput(i);if(status!=CoreMemoryStatus.Success)result=status; } return result; } finally { _busy=false; } }
/// <summary>
/// Only a Ready or Reserving slot decrements its source, so repeated calls on a Retiring slot
/// cannot count it twice; the last capture of a source unregisters the producer. Data is dropped
/// before the release, and on failure the slot stays Retiring until RetryRetiring or TryClose
/// succeeds.
/// </summary>
CoreMemoryStatus BeginRetire(int slot) { if(_states[slot]==Ready||_states[slot]==Reserving) { _states[slot]=Retiring;int owner=_sourceSlots[slot];if(_sourceCounts[owner]>0&&--_sourceCounts[owner]==0){_producers[owner]=null;_sourceGenerations[owner]=0;} } _rows[slot]=null;_actorRows[slot]=null;_requestRows[slot]=null;_registries[slot]=null;_counts[slot]=0;_kinds[slot]=0; var status=_account.TryRelease(_leases[slot]); if(status==CoreMemoryStatus.Success) { _leases[slot]=default(CoreMemoryAccount.Reservation);_sourceSlots[slot]=-1;_states[slot]=0; } return status; }
/// <summary>
/// Runs at the start of each reservation path so slots whose release failed earlier are reclaimed
/// before a new lease is taken; the results are ignored.
/// </summary>
void RetryRetiring() { for(int i=1;i<_capacity;i++) { if(_states[i]==Retiring) BeginRetire(i); if(_detonationContexts[i].State==OutputRetiring) RetireDetonationOutput(i); } }
/// <summary>
/// Same heap sort as SortActors, ascending by InstanceId.
/// </summary>
static void Sort(ProjectileCaptureRow[] rows){for(int i=rows.Length/2-1;i>=0;i--)Sift(rows,i,rows.Length);for(int end=rows.Length-1;end>0;end--){var swap=rows[0];rows[0]=rows[end];rows[end]=swap;Sift(rows,0,end);}}
/// <summary>
/// The larger InstanceId wins each comparison, which keeps a max-heap so the largest row is swapped
/// to the end on each pass.
/// </summary>
static void Sift(ProjectileCaptureRow[] rows,int root,int length){while(root<length/2){int child=root*2+1;if(child+1<length&&rows[child].InstanceId<rows[child+1].InstanceId)child++;if(rows[root].InstanceId>=rows[child].InstanceId)return;var swap=rows[root];rows[root]=rows[child];rows[child]=swap;root=child;}}
} }
