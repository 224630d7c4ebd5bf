using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>Immutable swing request quoting the target, inventory and slot the actor acted on.</summary>
public sealed class MeleeItemRequest
{
    public MeleeItemRequest(EntityId target, uint expectedTargetRevision, uint expectedInventoryRevision, int selectedSlot, ulong sequence)
    {
        if (selectedSlot < 0) throw new ArgumentOutOfRangeException(nameof(selectedSlot));
        // Sequence 0 is refused, so the first accepted swing for each actor must be 1 or more.
        if (sequence == 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        Target = target; ExpectedTargetRevision = expectedTargetRevision;
        ExpectedInventoryRevision = expectedInventoryRevision; SelectedSlot = selectedSlot; Sequence = sequence;
    }

    public EntityId Target { get; }
    public uint ExpectedTargetRevision { get; }
    public uint ExpectedInventoryRevision { get; }
    public int SelectedSlot { get; }
    public ulong Sequence { get; }
}
