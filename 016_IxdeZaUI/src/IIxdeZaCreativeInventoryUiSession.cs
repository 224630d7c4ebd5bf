using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// The transient, development-run creative backpack: it grants items from content
    /// and offers a removal path, so moving stacks out of it does not exhaust the feature.
    /// </summary>
    public interface IIxdeZaCreativeInventoryUiSession : IIxdeZaPlayerUiSession
    {
        /// <summary>
        /// Check this before offering grant or remove controls. Quantities are ushort, so one call
        /// moves at most 65535.
        /// </summary>
        bool IsCreativeInventoryAvailable { get; }

        IxdeZaPlayerUiSubmissionStatus GrantCreativeItem(ContentKey itemKey, ushort quantity);

        IxdeZaPlayerUiSubmissionStatus RemoveCreativeItems(int slot, ushort quantity);

        IxdeZaPlayerUiSubmissionStatus ClearCreativeInventory();
    }
}
