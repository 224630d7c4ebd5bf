/*
 * Byte rules for reapplying a status, values 0 to 3. RefreshDuration is 0 and the default, and
 * each rule has one alias.
 */
namespace IxdeZa.Core.Content;

public enum StatusStackingPolicy : byte
{
    RefreshDuration = 0,
    AddStack = 1,
    Replace = 2,
    Reject = 3,
    Refresh = RefreshDuration,
    Accumulate = AddStack,
    ReplacePayload = Replace,
    Never = Reject,
}
