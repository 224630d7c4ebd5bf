namespace IxdeZa.UI
{
    /// <summary>What the primary action on the current target does.</summary>
    public enum IxdeZaTargetPrimaryActionKind
    {
        None,
        Creature,
        VoxelInteraction,
        Interact = VoxelInteraction,
        SetState = VoxelInteraction,
        Trigger = VoxelInteraction,
        Portal = VoxelInteraction
    }
}
