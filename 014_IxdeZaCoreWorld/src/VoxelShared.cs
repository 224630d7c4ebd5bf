/*
 * Defines the value types passed between voxel backends and durable publication, plus the one
 * mutable record of a single mutation's publication. A decision moves in a fixed order on its
 * creating thread: a witness may bind, then one candidate binds, and MarkStorageAttempted sets the
 * outcome to Unknown. One Observe call can then record PreviousCommitted or SubmittedCommitted,
 * and Freeze stops further changes. Evidence copies the state into an immutable value that can
 * leave that thread.
 */
using System;
using System.Threading;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
public readonly struct VoxelValue:IEquatable<VoxelValue>
{
    /// <summary>
    /// Empty is the default struct, whose handle is invalid. The constructor refuses such a handle,
    /// so a constructed value is never empty.
    /// </summary>
    public static readonly VoxelValue Empty=new VoxelValue();
    public VoxelValue(ContentHandle content)
    {
        if(!content.IsValid)throw new ArgumentException("A non-empty voxel requires a valid content handle.",nameof(content));
        Content=content;
    }
    public ContentHandle Content{get;}
    public bool IsEmpty=>!Content.IsValid;
    /// <summary>
    /// Equality and hashing use only the content handle, so any two empty values are equal.
    /// </summary>
    public bool Equals(VoxelValue other)=>Content.Equals(other.Content);
    public override bool Equals(object? obj)=>obj is VoxelValue other&&Equals(other);
    public override int GetHashCode()=>Content.GetHashCode();
    public static bool operator==(VoxelValue left,VoxelValue right)=>left.Equals(right);
    public static bool operator!=(VoxelValue left,VoxelValue right)=>!left.Equals(right);
}

public readonly struct VoxelWrite
{
    public VoxelWrite(VoxelAddress address,VoxelValue value){Address=address;Value=value;}
    public VoxelAddress Address{get;}
    public VoxelValue Value{get;}
}

public readonly struct VoxelBackendResult
{
    /// <summary>
    /// A null message is stored as an empty string.
    /// </summary>
    private VoxelBackendResult(VoxelBackendResultCode code,string message){Code=code;Message=message??string.Empty;}
    public VoxelBackendResultCode Code{get;}
    public string Message{get;}
    public bool IsSuccess=>Code==VoxelBackendResultCode.Success;
    public static VoxelBackendResult Success()=>new VoxelBackendResult(VoxelBackendResultCode.Success,string.Empty);
    public static VoxelBackendResult Reject(VoxelBackendResultCode code,string message)
    {
        // Refusing the Success code here means a rejection can never report IsSuccess.
        if(code==VoxelBackendResultCode.Success)throw new ArgumentException("Use Success for a successful result.",nameof(code));
        return new VoxelBackendResult(code,message);
    }
}


public readonly struct VoxelMutationReceiptKey:IEquatable<VoxelMutationReceiptKey>
{
    public VoxelMutationReceiptKey(EntityId id,EntityId actor,ulong sequence)
    {
        // Needs two valid, distinct ids and a nonzero sequence. IsValid repeats the test, so a
        // default key reads as invalid.
        if(!id.IsValid||!actor.IsValid||id==actor||sequence==0)throw new ArgumentException("A stable owning receipt is required.");
        Id=id;Actor=actor;Sequence=sequence;
    }
    public EntityId Id{get;}public EntityId Actor{get;}public ulong Sequence{get;}public bool IsValid=>Id.IsValid&&Actor.IsValid&&Id!=Actor&&Sequence!=0;
    public bool Equals(VoxelMutationReceiptKey other)=>Id==other.Id&&Actor==other.Actor&&Sequence==other.Sequence;
    public override bool Equals(object? obj)=>obj is VoxelMutationReceiptKey other&&Equals(other);
    public override int GetHashCode()=>Id.GetHashCode()^Actor.GetHashCode()^Sequence.GetHashCode();
}

public readonly struct VoxelDurablePublicationCandidate:IEquatable<VoxelDurablePublicationCandidate>
{
    public VoxelDurablePublicationCandidate(Guid world,ulong lineage,ulong previousGeneration,Hash256 previousManifestHash,Hash256 submittedManifestHash)
    {
        // PreviousGeneration must lie in 1..ulong.MaxValue-1, so SubmittedGeneration's +1 cannot
        // overflow. The two hashes must both be nonzero and must differ.
        if(world==Guid.Empty||lineage==0||previousGeneration==0||previousGeneration==ulong.MaxValue||previousManifestHash.IsZero||submittedManifestHash.IsZero||previousManifestHash==submittedManifestHash)
            throw new ArgumentException("An exact advancing durable candidate and predecessor are required.");
        World=world;Lineage=lineage;PreviousGeneration=previousGeneration;PreviousManifestHash=previousManifestHash;SubmittedManifestHash=submittedManifestHash;
    }
    /// <summary>
    /// For a previous generation of 7, SubmittedGeneration is 8. The 0 branch is reached only by a
    /// default instance.
    /// </summary>
    public Guid World{get;} public ulong Lineage{get;} public ulong PreviousGeneration{get;} public ulong SubmittedGeneration=>PreviousGeneration!=0?PreviousGeneration+1:0;
    public Hash256 PreviousManifestHash{get;} public Hash256 SubmittedManifestHash{get;}
    public bool IsValid=>World!=Guid.Empty&&Lineage!=0&&PreviousGeneration!=0&&PreviousGeneration!=ulong.MaxValue&&!PreviousManifestHash.IsZero&&!SubmittedManifestHash.IsZero&&PreviousManifestHash!=SubmittedManifestHash;
    public bool Equals(VoxelDurablePublicationCandidate other)=>World==other.World&&Lineage==other.Lineage&&PreviousGeneration==other.PreviousGeneration&&PreviousManifestHash==other.PreviousManifestHash&&SubmittedManifestHash==other.SubmittedManifestHash;
    public override bool Equals(object? obj)=>obj is VoxelDurablePublicationCandidate other&&Equals(other);
    public override int GetHashCode()=>World.GetHashCode()^Lineage.GetHashCode()^PreviousGeneration.GetHashCode()^PreviousManifestHash.GetHashCode()^SubmittedManifestHash.GetHashCode();
}

public readonly struct VoxelMutationRecoveryEvidence:IEquatable<VoxelMutationRecoveryEvidence>
{
    public VoxelMutationRecoveryEvidence(VoxelMutationReceiptKey receipt,VoxelDurablePublicationCandidate candidate,VoxelDurablePublicationOutcome outcome,VoxelAuthorityRecoveryWitness authorityWitness=default){Receipt=receipt;Candidate=candidate;Outcome=outcome;AuthorityWitness=authorityWitness;}
    public VoxelAuthorityRecoveryWitness AuthorityWitness{get;}
    public VoxelMutationReceiptKey Receipt{get;}
    public VoxelDurablePublicationCandidate Candidate{get;}
    public VoxelDurablePublicationOutcome Outcome{get;}
    /// <summary>
    /// A fence counts as observed only with a valid candidate and a committed outcome. Unknown or a
    /// default outcome gives generation 0 and a default hash.
    /// </summary>
    public bool HasObservedFence=>Candidate.IsValid&&(Outcome==VoxelDurablePublicationOutcome.PreviousCommitted||Outcome==VoxelDurablePublicationOutcome.SubmittedCommitted);
    /// <summary>
    /// With previous generation 7, PreviousCommitted reports 7 and SubmittedCommitted reports 8.
    /// </summary>
    public ulong ObservedGeneration=>HasObservedFence?(Outcome==VoxelDurablePublicationOutcome.PreviousCommitted?Candidate.PreviousGeneration:Candidate.SubmittedGeneration):0;
    public Hash256 ObservedManifestHash=>HasObservedFence?(Outcome==VoxelDurablePublicationOutcome.PreviousCommitted?Candidate.PreviousManifestHash:Candidate.SubmittedManifestHash):default;
    public bool Equals(VoxelMutationRecoveryEvidence other)=>Receipt.Equals(other.Receipt)&&Candidate.Equals(other.Candidate)&&Outcome==other.Outcome&&AuthorityWitness.Equals(other.AuthorityWitness);
    public override bool Equals(object? o)=>o is VoxelMutationRecoveryEvidence e&&Equals(e);public override int GetHashCode()=>Receipt.GetHashCode()^Candidate.GetHashCode()^(int)Outcome^AuthorityWitness.GetHashCode();
}

public sealed class VoxelDurablePublicationDecision
{
    private readonly Guid _world;
    private readonly VoxelMutationReceiptKey _receipt;
    private VoxelDurablePublicationCandidate _candidate;
    private VoxelDurablePublicationOutcome _outcome;
    /// <summary>
    /// _thread holds the creating thread. Every member checks against it, but some throw and others
    /// silently skip.
    /// </summary>
    private bool _frozen;private VoxelAuthorityRecoveryWitness _authorityWitness;private readonly int _thread=Thread.CurrentThread.ManagedThreadId;
    internal VoxelDurablePublicationDecision(VoxelMutationReceiptKey receipt,Guid world)
    {
        if(!receipt.IsValid||world==Guid.Empty)throw new ArgumentException("A receipt and owning world are required.");
        _receipt=receipt;_world=world;
    }
    public bool IsFrozen{get{RequireOwnerThread();return _frozen;}}
    public VoxelMutationRecoveryEvidence Evidence
    {
        get{RequireOwnerThread();return new VoxelMutationRecoveryEvidence(_receipt,_candidate,_outcome,_authorityWitness);}
    }
    /// <summary>
    /// The witness binds once, before any candidate, and its Before.Actor must equal the receipt's
    /// actor.
    /// </summary>
    internal void BindAuthorityWitness(VoxelAuthorityRecoveryWitness witness){RequireOwnerThread();if(_frozen||_candidate.IsValid||_authorityWitness.IsValid||!witness.IsValid||witness.Before.Actor!=_receipt.Actor)throw new InvalidOperationException("Authority witness binds once to the owning receipt before publication.");_authorityWitness=witness;}

    private void RequireOwnerThread(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Mutable durable decision belongs to its original authority thread; export immutable evidence first.");}

    public void BindCandidate(VoxelDurablePublicationCandidate candidate)
    {
        // Binds once, only before storage is attempted, and only for a candidate of this
        // decision's own world.
        if(Thread.CurrentThread.ManagedThreadId!=_thread||_frozen||_candidate.IsValid||_outcome!=default(VoxelDurablePublicationOutcome)||!candidate.IsValid||candidate.World!=_world)
            throw new InvalidOperationException("Durable candidate binds once to its current owning world before storage.");
        _candidate=candidate;
    }
    internal void MarkStorageAttempted()
    {
        if(Thread.CurrentThread.ManagedThreadId!=_thread||_frozen||!_candidate.IsValid||_outcome!=default(VoxelDurablePublicationOutcome))
            throw new InvalidOperationException("Storage requires its bound unattempted candidate.");
        // Setting Unknown is what lets a later Observe call record a committed side.
        _outcome=VoxelDurablePublicationOutcome.Unknown;
    }
    internal void ObservePreviousCommitted(){Observe(VoxelDurablePublicationOutcome.PreviousCommitted);}
    internal void ObserveSubmittedCommitted(){Observe(VoxelDurablePublicationOutcome.SubmittedCommitted);}
    private void Observe(VoxelDurablePublicationOutcome outcome)
    {
        // Unlike the bind methods, Observe never throws. A call from another thread, after Freeze,
        // without a candidate or after a side is already recorded is ignored, so the first
        // recorded side stays.
        if(Thread.CurrentThread.ManagedThreadId==_thread&&!_frozen&&_candidate.IsValid&&_outcome==VoxelDurablePublicationOutcome.Unknown)
            _outcome=outcome;
    }
    /// <summary>
    /// Called from another thread this does nothing. Once frozen, binds are refused and
    /// observations ignored, while Evidence still reads on the owner thread.
    /// </summary>
    internal void Freeze(){if(Thread.CurrentThread.ManagedThreadId==_thread)_frozen=true;}
}



public sealed class VoxelDurablePublicationOwner
{
    /// <summary>
    /// The decision is built here, so its owner thread is the one constructing this owner.
    /// </summary>
    public VoxelDurablePublicationOwner(VoxelMutationReceiptKey receipt,Guid world){Decision=new VoxelDurablePublicationDecision(receipt,world);}
    public VoxelDurablePublicationDecision Decision{get;}
    public void Freeze()=>Decision.Freeze();
    /// <summary>
    /// Only Freeze and witness binding are forwarded. Storage marking and outcome recording stay
    /// internal to the assembly.
    /// </summary>
    public void BindAuthorityWitness(VoxelAuthorityRecoveryWitness witness)=>Decision.BindAuthorityWitness(witness);
}
}
