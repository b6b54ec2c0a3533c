namespace Buddies.Evolution.Organism
{
    /// <summary>The weather kinds 0..7, by the words the ledgers speak.</summary>
    public static class WeatherKind
    {
        public static readonly string[] KEYS = { "clear", "wind", "clouds", "rain", "storm", "mist", "snow", "heat" };
    }
}
