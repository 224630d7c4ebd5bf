namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Carried across the scene reload back to the menu: the world catalog root the menu reopens
        /// and the failure message it shows (null on a plain return to the menu).
        /// </summary>
        sealed class InteractiveWorldRecovery
        {
            public InteractiveWorldRecovery(string catalogRoot, string message)
            {
                CatalogRoot = catalogRoot;
                Message = message;
            }

            public string CatalogRoot { get; }
            public string Message { get; }
        }
    }
}
