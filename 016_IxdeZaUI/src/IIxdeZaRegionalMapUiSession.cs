namespace IxdeZa.UI
{
    /// <summary>Session that projects the regional map.</summary>
    public interface IIxdeZaRegionalMapUiSession
    {
        IxdeZaRegionalMapSnapshot CaptureRegionalMapSnapshot();
    }
}
