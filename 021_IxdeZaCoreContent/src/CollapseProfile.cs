/*
 * Holds collapse data as immutable definitions. Each event gives a tick offset, a kind, a target
 * node index and an optional second node index, plus its own warning length and impact damage. A
 * profile groups these events under a content key, or, once resolved, under a numeric content
 * handle. Only the key and the handle are checked, and the key-based profile also rejects zero
 * warning and escape durations.
 */
namespace IxdeZa.Core.Content;
public sealed class CollapseEventDefinition
{
    /// <summary>
    /// No argument is checked, so offsets, indices and damage are stored as given; a missing second
    /// node index is left at -1.
    /// </summary>
    public CollapseEventDefinition(uint triggerOffsetTicks, CollapseEventKind kind, int targetNodeIndex, int secondaryNodeIndex = -1, uint warningDurationTicks = 0, uint impactDamage = 0)
    { TriggerOffsetTicks = triggerOffsetTicks; Kind = kind; TargetNodeIndex = targetNodeIndex; SecondaryNodeIndex = secondaryNodeIndex; WarningDurationTicks = warningDurationTicks; ImpactDamage = impactDamage; }
    public uint TriggerOffsetTicks { get; }
    public CollapseEventKind Kind { get; }
    public int TargetNodeIndex { get; }
    public int SecondaryNodeIndex { get; }
    public uint WarningDurationTicks { get; }
    public uint ImpactDamage { get; }
}
public sealed class CollapseProfileDefinition
{
    public CollapseProfileDefinition(ContentKey key, uint warningDurationTicks, uint escapeCountdownTicks, IReadOnlyList<CollapseEventDefinition>? events = null)
    {
        if (!key.IsValid) throw new ArgumentException("Collapse profile key must be valid.", nameof(key)); if (warningDurationTicks == 0) throw new ArgumentOutOfRangeException(nameof(warningDurationTicks));
        if (escapeCountdownTicks == 0) throw new ArgumentOutOfRangeException(nameof(escapeCountdownTicks));
        // A null event list becomes an empty array, and a non-null list is kept as passed, without
        // copying.
        Key = key; WarningDurationTicks = warningDurationTicks; EscapeCountdownTicks = escapeCountdownTicks; Events = (IReadOnlyList<CollapseEventDefinition>?)events ?? Array.Empty<CollapseEventDefinition>();
    }
    public ContentKey Key { get; }
    public uint WarningDurationTicks { get; }
    public uint EscapeCountdownTicks { get; }
    public IReadOnlyList<CollapseEventDefinition> Events { get; }
}
public sealed class ResolvedCollapseProfileDefinition
{
    public ResolvedCollapseProfileDefinition(IxdeZa.Core.Kernel.ContentHandle handle, uint warningDurationTicks, uint escapeCountdownTicks, IReadOnlyList<CollapseEventDefinition>? events = null)
    {
        // Only the handle is checked here, so zero warning or escape durations are accepted,
        // unlike in the key-based profile.
        if (!handle.IsValid) throw new ArgumentException("Collapse profile handle must be valid.", nameof(handle));
        Handle = handle; WarningDurationTicks = warningDurationTicks; EscapeCountdownTicks = escapeCountdownTicks; Events = (IReadOnlyList<CollapseEventDefinition>?)events ?? Array.Empty<CollapseEventDefinition>();
    }
    public IxdeZa.Core.Kernel.ContentHandle Handle { get; }
    public uint WarningDurationTicks { get; }
    public uint EscapeCountdownTicks { get; }
    public IReadOnlyList<CollapseEventDefinition> Events { get; }
}
