using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// A read-only copy of the player's bag, captured before a move and answered
    /// after one. Nothing here lets the page write the inventory: a move is one
    /// bounded command, validated by Simulation, and the page redraws from the
    /// next confirmed snapshot.
    /// </summary>
    public interface IIxdeZaInventoryTransferUiSession
    {
        /// <summary>
        /// Capture again after every move. The page redraws from the next confirmed snapshot, never
        /// from what it expected.
        /// </summary>
        InventorySnapshot CaptureInventory();

        /// <summary>
        /// Asks Simulation to move <paramref name="quantity"/> units from one bag
        /// slot to another, as a single validated transaction. Returns false when
        /// the move was refused; the page always redraws from the next confirmed
        /// snapshot, so a refused move costs nothing but the attempt.
        /// </summary>
        bool MoveStack(uint revision, int source, int destination, ushort quantity);
    }
}
