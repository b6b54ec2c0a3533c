/*
 * Result records filled from the home-side files: each carries Ok plus Why, and a caller checks Ok
 * before using any other field. Strings start as "" and every list or map is readonly but already
 * created, so the only field that can be null is Read. Because the collections are readonly, a
 * reader adds to them in place rather than assigning new ones, which is how J.Fill treats readonly
 * fields.
 */
using System.Collections.Generic;
using Buddies.Data;

namespace Buddies.Net
{
    // What HomeKit reads out of each home file. Ok is set only when the whole file read; Why
    // says what stopped it otherwise.

    public sealed class HomeMoveFile
    {
        /// <summary>
        /// False until the reader has taken in the whole file, so a fresh instance counts as not
        /// read.
        /// </summary>
        public bool Ok;
        public string Why = "";
        public string MoveId = "", Pair = "", Seed = "", From = "", Name = "", Nick = "", Capsule = "";
        public bool ToHome, HomeOnly;
        public int Moves;
        public long Ts, Weight;
        /// <summary>
        /// Stays null unless the reader sets it.
        /// </summary>
        public CapsuleRead Read;
        /// <summary>
        /// Readonly, so the reader must add rows to it and cannot replace the list.
        /// </summary>
        public readonly List<BackupGenomeRow> Genomes = new List<BackupGenomeRow>();
    }

    public sealed class HomeReceipt
    {
        public bool Ok;
        public string Why = "";
        public string MoveId = "", Pair = "", Seed = "", Result = "", Reason = "";
        public int Moves;
        public long Ts;
    }

    public sealed class HomeManifest
    {
        public bool Ok;
        public string Why = "";
        public string Role = "", Pair = "";
        public long Ts;
        public readonly List<CustodyLine> Lines = new List<CustodyLine>();
        /// <summary>
        /// Starts empty; a manifest that lists nothing leaves it empty rather than null.
        /// </summary>
        public readonly List<string> Taken = new List<string>();
    }

    public sealed class PostcardResident
    {
        public string Seed = "", Name = "";
        public bool Alive;
        public int Health;
        public long Bio;
    }

    public sealed class PostcardNote
    {
        public string Seed = "", Name = "", Note = "";
        public long At;
    }

    // HomePostcard is Buddies.Data's (013), over these two rows.

    public sealed class HomeParcelFile
    {
        public bool Ok;
        public string Why = "";
        public string ParcelId = "", Pair = "", From = "";
        public bool ToHome;
        public long Ts;
        public readonly List<ParcelLine> Lines = new List<ParcelLine>();
    }

    public sealed class HomeParcelReceipt
    {
        public bool Ok;
        public string Why = "";
        public string ParcelId = "", Pair = "", Result = "", Reason = "";
        public long Ts;
    }

    public sealed class HomeLooks
    {
        public bool Ok;
        public string Why = "";
        public string Pair = "";
        public long Ts;
        public readonly List<string> Owned = new List<string>();
        /// <summary>
        /// Maps a key to a value, both strings; empty until filled.
        /// </summary>
        public readonly Dictionary<string, string> Worn = new Dictionary<string, string>();
    }
}
