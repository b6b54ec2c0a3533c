/*
 * Plain data holders for capsule tickets and field sorties. They carry no logic except that
 * CapsuleTicket derives its shareable string and CapsulePeek derives whether it is open.
 */
using System.Collections.Generic;

namespace Buddies.Net {
    /// <summary>A freshly sealed ticket.</summary>
    public sealed class CapsuleTicket
    {
        public string Cap = "";
        public string Key = "";
        public string Seed = "";
        public string From = "";
        public string State = "";
        public int Price;
        public bool Life;
        public bool Already;
        /// <summary>
        /// Null unless Cap is 16 hex characters and Key is 32; MakeTicket upper-cases both first,
        /// so lower-case hex still yields a ticket.
        /// </summary>
        public string Ticket { get { return CapsuleKit.MakeTicket(Cap, Key); } }
    }

    /// <summary>A ticket viewed by its holder.</summary>
    public sealed class CapsulePeek
    {
        public string Cap = "";
        public string Seed = "";
        public string From = "";
        public string State = "";
        public int Price;
        public int Fee;
        public bool Mine;
        public bool Life;
        public bool Held;
        public string Taker = "";
        /// <summary>
        /// Only the exact lower-case state "open" counts; any other text, including an empty State,
        /// reads as not open.
        /// </summary>
        public bool Open { get { return State == "open"; } }
    }

    public sealed class CapsuleRow
    {
        public string Cap = "";
        public string Key = "";
        public string Seed = "";
        public string State = "";
        public string Dir = "";
        public string Other = "";
        public string At = "";
        public int Price;
        public bool Life;
    }

    public sealed class CapsulesMine
    {
        /// <summary>
        /// The lists are readonly and pre-built, so they are filled in place rather than replaced.
        /// </summary>
        public readonly List<CapsuleRow> Open = new List<CapsuleRow>();
        public readonly List<CapsuleRow> Closed = new List<CapsuleRow>();
        public int Trades;
    }

    // ===================================================================== FIELD SORTIES

    /// <summary>A sealed sortie ticket.</summary>
    public sealed class SortieTicket
    {
        public string Id = "";
        public string Fam = "";
        public readonly List<string> Seeds = new List<string>();
        public int Hrs;
        public long T0;
        public long Ends;
        public bool Already;
    }
}
