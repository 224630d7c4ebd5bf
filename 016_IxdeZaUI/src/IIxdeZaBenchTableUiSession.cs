using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// UI-owned command surface for the Bench Table, projected from the existing
    /// bounded Simulation facts. The UI receives only these safe command inputs
    /// (bag slot, recipe key, quantity, and one station-bound recipe action);
    /// the session delegates each one to the approved Simulation transaction.
    /// </summary>
    public interface IIxdeZaBenchTableUiSession : IIxdeZaPlayerUiSession
    {
        /// <summary>
        /// Check this before TryDescribeBenchTable to tell a bench station from other stations.
        /// </summary>
        bool IsBenchTableStation(ContentKey station);
        bool TryDescribeBenchTable(ContentKey station, out IxdeZaBenchTableUiSnapshot snapshot);

        /// <summary>Moves one stack from the player's bag slot straight onto the table workspace.</summary>
        void BenchPutAt(int bagSlot, Vector2 screen, int quantity);

        /// <summary>Takes a table slot straight out at a screen point, where the bag would accept it.</summary>
        void BenchTakeAt(Vector2 screen);

        /// <summary>Puts every matching stack from the bag onto the table's pattern cells.</summary>
        void BenchArrange(ContentKey recipe);
        void BenchPull(ContentKey item, int quantity);
        void BenchCraft(ContentKey recipe, int quantity, bool continuous);
        /// <summary>
        /// Lets the page test a screen point before a put or take. The same point is then passed to
        /// BenchPutAt or BenchTakeAt.
        /// </summary>
        bool BenchAccepts(Vector2 screen);
    }
}
