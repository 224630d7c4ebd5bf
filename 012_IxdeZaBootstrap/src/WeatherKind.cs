namespace IxdeZa.Bootstrap
{
    /// <summary>The four kinds of weather, in the order of the world's own rate table
    /// (Clear, Overcast, Rain, Mist); IxdeZaWeather.Pick walks them as values 0 to 3.</summary>
    public enum WeatherKind
    {
        Clear = 0,
        Overcast = 1,
        Rain = 2,
        Mist = 3,
    }
}
