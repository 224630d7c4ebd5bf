namespace IxdeZa.UI
{
    /// <summary>Session that can stop work under way at a station.</summary>
    public interface IIxdeZaStationWorkStopUiSession
    {
        void StopStationWork();
    }
}
