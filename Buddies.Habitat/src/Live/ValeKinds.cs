namespace Buddies.Habitat.Live
{
    /// <summary>The carried kinds (Norvanor.KIND_INFO) the set-in act shapes its motion by: a
    /// stick goes in like a sheet shaken out, a leaf like a book lowered, a pebble like a dish
    /// set down.</summary>
    static class ItemKind
    {
        public const int Sheet = 13, Book = 14, Dish = 15;
    }

    /// <summary>The weather kinds (WeatherKind.KEYS) that fall as water.</summary>
    static class StormKind
    {
        public const int Rain = 3, Storm = 4;
    }
}
