using System.Collections.Generic;
using Buddies.Data;

namespace Buddies.Net
{
    // The Nexus's answers as the screens read them. Each is read from the JSON object the server
    // sends, key for field (J.Fill), so a field the server leaves out keeps its default.

    /// <summary>A cloud life row: the gzipped life (base64), its sha and its heads.</summary>
    public sealed class CloudLife
    {
        public string Seed = "";
        public string Gz = "";
        public string Sha = "";
        public int JsonBytes;
        public long Bio;
        public bool Alive;
        public string Origin = "";
    }

    /// <summary>/birth/begin: the server's nonce for one birth and its hashes of the parents it holds.</summary>
    public sealed class BirthTicket
    {
        public bool Pending;
        public string Why = "";
        public string CarrierHash = "", SireHash = "";
        public ulong Nonce;
        public string Ticket = "";
    }

    /// <summary>/birth/commit: the child the server witnessed.</summary>
    public sealed class BirthAnswer
    {
        public bool Ok, Already, Pending;
        public string Child = "", Hash = "", Why = "";
        public int Gen;
    }

    /// <summary>A paid order as the wallet reports it.</summary>
    public sealed class Purchase
    {
        public string Id = "";
        public string Item = "";
        public long Seq;
        public int Qty = 1, Total, Slots, N, Salvage, Paid, Bits;
        public string Deed = "", Prov = "", Stim = "", Blueprint = "";
        public bool Already, Life;
        public readonly List<string> Seeds = new List<string>();
        public readonly List<string> Pieces = new List<string>();
        public readonly List<string> LifeSeeds = new List<string>();
        /// <summary>The lives that came with the order, by seed (not read from the order itself).</summary>
        public readonly List<CloudLife> Lives = new List<CloudLife>();
    }

    /// <summary>A SOLD notice: one of this account's listings was bought.</summary>
    public sealed class Notice
    {
        public long Id;
        public string Seed = "", Buyer = "";
        public int Price;
    }

    /// <summary>A buddy on the market.</summary>
    public sealed class Listing
    {
        public string Id = "", Seed = "", Seller = "";
        public int Price;
        public bool Life, Witnessed;
    }

    /// <summary>A seed's card as the server knows it (the day's offers).</summary>
    public sealed class SeedCard
    {
        public string Seed = "";
        public int Offer, Extract, Wins, Losses;
        public bool Life;
    }

    /// <summary>A curator offer of the day.</summary>
    public sealed class CuratorOffer
    {
        public string Seed = "";
        public int Price, Wins, Losses;
        public bool Life;
    }

    /// <summary>The account's circuit facts as the server counts them.</summary>
    public sealed class ServerFacts
    {
        public int Wins, Battles, Archive, Survival, Streak, Bits, Claimed, Packs, Caches, Donated, Trades, Pieces, Limited;
        public int[] Rarity = new int[0];
        public readonly List<string> Forms = new List<string>();
        public readonly Dictionary<string, int> Registry = new Dictionary<string, int>();
    }

    // ------------------------------------------------------------------ the arena

    public sealed class Engage2Answer
    {
        public bool Already;
        public string Status = "";
        public int Bits;
        public string RivalDoctrine = "";
        public readonly List<string> Rival = new List<string>();
    }

    public sealed class BattleStartAnswer
    {
        public string Key = "";
        public int Rules;
    }

    /// <summary>The referee's ruling of one fight; Result is the host's view, Result1 the guest's.</summary>
    public sealed class Verdict
    {
        public string Result = "", Result1 = "", Detail = "", By = "";
        public int Turns, PWins, RWins;
        public readonly List<KeyValuePair<string, string>> Cards = new List<KeyValuePair<string, string>>();
    }

    public sealed class RefereeAnswer
    {
        public bool Ok, Pending, Already;
        public string Result = "", Why = "", At = "";
        public int Payout, Bits;
        public Verdict Verdict;
        public readonly List<ServerCard> Records = new List<ServerCard>();
    }

    public sealed class SettleAnswer
    {
        public bool Already;
        public string Result = "";
        public int Payout, Bits;
    }

    public sealed class DuelTicket
    {
        public bool Ok;
        public string Why = "", Mode = "", Name = "", Doctrine = "";
        public long Ticket;
        public int Wins, Losses;
        public readonly List<string> Team = new List<string>();
    }

    public sealed class DefenseInfo
    {
        public string Doctrine = "";
        public int Wins, Losses, Bits;
        public readonly List<string> Seeds = new List<string>();
    }

    public sealed class LadderRow
    {
        public int Rank, Wins, Bouts, Bits;
        public string Name = "";
        public bool Me;
    }

    public sealed class LadderInfo
    {
        public string Week = "";
        public int ClaimAmount, ClaimRank;
        public int[] Pays = new int[0];
        public readonly List<LadderRow> Rows = new List<LadderRow>();
        public LadderRow Mine;
    }

    public sealed class LadderClaimAnswer
    {
        public int Paid, Bits, Rank;
        public bool Already;
        public string Week = "";
    }

    /// <summary>A multiplayer room: the two sides, the stakes, and once settled the script and verdict.</summary>
    public sealed class MpRoom
    {
        public long Room;
        public string Kind = "", Mode = "", Status = "", Role = "", Why = "", Battle = "", Soul = "", Script = "", TheirName = "";
        public string HostLead = "", GuestLead = "", HostDoctrine = "", GuestDoctrine = "";
        public int Side, Ante, Payout, Rules;
        public int ForfeitSide = -1;
        public bool HostReady, GuestReady, Started;
        public Verdict Verdict;
    }

    public sealed class MpAnswer
    {
        public string Status = "";
        public long Queue;
        public int Bits;
        public MpRoom Room;
    }

    public sealed class LiveMove
    {
        public int Seq, Side;
        public string Tok = "", Sum = "";
    }

    public sealed class LiveMovesAnswer
    {
        public readonly List<LiveMove> Moves = new List<LiveMove>();
        public MpRoom Room;
    }

    public sealed class LiveMoveAnswer
    {
        public bool Ok, Raced, Closed;
        public int Seq, Next;
        public string Why = "";
    }

    public sealed class LiveSettleAnswer
    {
        public bool Pending, Disputed, Over, Already;
        public int ToMove, Bits;
        public string Why = "";
        public MpRoom Room;
    }
}
