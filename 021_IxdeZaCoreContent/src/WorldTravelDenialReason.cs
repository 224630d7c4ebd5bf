namespace IxdeZa.Core.Content;

/// <summary>
/// None means allowed. The other values follow the order in which SelectArrival checks them.
/// </summary>
public enum WorldTravelDenialReason
{
    None = 0,
    WrongSourceDimension,
    MissingRequiredFlag,
    BlockedByFlag,
    OutsideTimeWindow,
    NoApplicableArrival,
}
