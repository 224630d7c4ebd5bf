namespace IxdeZa.UI
{
    /// <summary>Session that reports work under way at a station.</summary>
    public interface IIxdeZaStationWorkUiSession
    {
        bool IsStationWorkUnderWay { get; }

        float StationWorkProgress { get; }

        int StationWorkRemaining { get; }
    }
}
