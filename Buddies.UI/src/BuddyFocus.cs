/*
 * Stores per-slot buddy state in PlayerPrefs: the seed last watched in each slot, and free text
 * left for a given slot and seed. Keys are fixed prefixes plus the slot, with ".seed" added for
 * left words. An empty slot or seed makes writes do nothing and reads return null, and any
 * exception is swallowed.
 */
using System;
using UnityEngine;
namespace Buddies.UI
{
public static class BuddyFocus
{
    const string KWatched = "cf.watched.", KLeft = "cf.left.";
    public static void Watched(string slot, string seed)
    {
        if (string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(seed)) return;
        try
        {
            string key = KWatched + slot;
            // Writes only when the stored seed differs.
            if (PlayerPrefs.GetString(key, "") != seed) PlayerPrefs.SetString(key, seed);
        }
        catch (Exception) { }
    }
    public static string LastWatched(string slot)
    {
        if (string.IsNullOrEmpty(slot)) return null;
        // An empty stored value reads back as null.
        try { var v = PlayerPrefs.GetString(KWatched + slot, ""); return v.Length > 0 ? v : null; }
        catch (Exception) { return null; }
    }
    public static void Left(string slot, string seed, string words)
    {
        if (string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(seed)) return;
        try
        {
            string key = KLeft + slot + "." + seed;
            // Empty words delete the key, so LeftWords then returns null.
            if (string.IsNullOrEmpty(words)) PlayerPrefs.DeleteKey(key); else PlayerPrefs.SetString(key, words);
        }
        catch (Exception) { }
    }
    public static string LeftWords(string slot, string seed)
    {
        if (string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(seed)) return null;
        try { var v = PlayerPrefs.GetString(KLeft + slot + "." + seed, ""); return v.Length > 0 ? v : null; }
        catch (Exception) { return null; }
    }
}
}
