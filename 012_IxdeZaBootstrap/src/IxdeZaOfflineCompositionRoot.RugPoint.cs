using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The rug piece at the traced cell (RugContinues).</summary>
        private struct RugPoint
        {
            public IsekaiRugContent.Piece piece;
        }
    }
}
