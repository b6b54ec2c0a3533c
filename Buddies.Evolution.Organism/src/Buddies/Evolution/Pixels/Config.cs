/*
 * Immutable data holders for battle configuration. They are an insertion-ordered string table with
 * keyed lookup and index fallback, plus records for tasks, hue families, moves, passives and
 * two-string log templates. Every field is readonly and set only by a constructor.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Pixels
{
    // Read-only key/value table that keeps its insertion order.
    public sealed class OrderedTable
    {
        public readonly string[] Keys;
        public readonly string[] Values;
        private readonly Dictionary<string, string> _map;

        /// <summary>
        /// Keys and values pair by index, and both arrays are kept as passed rather than copied.
        /// With duplicate keys the later value wins for lookup, but both entries stay in Keys. A
        /// values array shorter than keys throws while the map is built.
        /// </summary>
        public OrderedTable(string[] keys, string[] values)
        {
            Keys = keys; Values = values;
            _map = new Dictionary<string, string>(keys.Length);
            for (int i = 0; i < keys.Length; i++) _map[keys[i]] = values[i];
        }

        public int Count => Keys.Length;

        /// <summary>
        /// Returns null both for a missing key and for a key whose stored value is null, so callers
        /// cannot tell the two apart.
        /// </summary>
        public string Get(string key)
        {
            string value;
            return _map.TryGetValue(key, out value) ? value : null;
        }

        public string GetOrFallback(string key, int fallbackIdx)
        {
            // A missing key falls back by wrapping the index. With 3 keys and fallbackIdx 7 it
            // returns Values[1]. An empty table divides by zero and throws, and a negative
            // fallbackIdx gives a negative index that also throws.
            return Get(key) ?? Values[fallbackIdx % Keys.Length];
        }
    }

    public sealed class TaskInfo
    {
        public readonly string Key;
        public readonly string Description;
        public TaskInfo(string key, string description) { Key = key; Description = description; }
    }

    // A single hue family — name, hue range and hex colour.
    public sealed class HueFamily
    {
        public readonly string Name;
        public readonly int Range0;
        public readonly int Range1;
        public readonly string Hex;
        public HueFamily(string name, int r0, int r1, string hex)
        {
            Name = name; Range0 = r0; Range1 = r1; Hex = hex;
        }
    }

    public sealed class MoveDef
    {
        public readonly string Name;
        public readonly int Power;
        public readonly int Accuracy;
        public readonly int Energy;
        public readonly string Description;
        public readonly string Element;
        public MoveDef(string name, int power, int accuracy, int energy, string description, string element)
        {
            Name = name; Power = power; Accuracy = accuracy; Energy = energy; Description = description; Element = element;
        }
    }

    public sealed class PassiveDef
    {
        public readonly string Name;
        public readonly string Description;
        public PassiveDef(string name, string description) { Name = name; Description = description; }
    }

    public sealed class LogTemplate
    {
        public readonly string L;
        public readonly string H;
        public LogTemplate(string l, string h) { L = l; H = h; }
    }
}
