using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// UI-owned command surface for a Container Station, projected from the
    /// existing bounded Simulation facts. The station UI never mutates storage
    /// itself: every move is a StoreItem/TakeItem or container-slot swap
    /// transaction validated by Simulation, which also checks reach from the
    /// player's own position.
    /// </summary>
    public interface IIxdeZaContainerUiSession : IIxdeZaPlayerUiSession
    {
        /// <summary>
        /// Check the Try result before reading the snapshot. Each move below goes through
        /// Simulation as the summary says, never through the page.
        /// </summary>
        bool TryDescribeContainer(out IxdeZaContainerUiSnapshot snapshot);

        /// <summary>Moves one stack slot to another slot of either side.</summary>
        void ContainerTransfer(bool fromContainer, int slot, bool toContainer, int targetSlot, bool wholeStack);

        void ContainerStoreAll();
        void ContainerTakeAll();
        void ContainerSort();
        void ContainerWear(int slot);
        void ContainerUndress();
    }
}
