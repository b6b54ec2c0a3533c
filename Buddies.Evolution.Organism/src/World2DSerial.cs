/*
 * Saves, restores and fingerprints the extra state of two-dimensional worlds and their
 * simulations. The writers emit fixed JSON keys, and the restorers read the same keys back,
 * bounding every number and keeping only well-formed seeds and words. The hash builders turn the
 * same state into deterministic text. Play state and the wilds, hearth, craft and link sections
 * are written and hashed only when not default. On read, a missing section comes back as its
 * default, so saving an absent section and a fresh one gives the same result. RestoreSim2D needs
 * the sim's GenomeSeed set beforehand, and RestoreWorld2D updates only objects and marks that
 * already exist on the world.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism;

/// <summary>
/// Holds an organism's play and social memory: pending asks, talk state, counters, once-only flags,
/// per-source move records and friends. Round-like fields use -1 for "unset".
/// </summary>
public sealed class PlayState
{
    public string? AskTo;
    public int AskKind;
    public int RestRun;
    public string? TalkWord;
    public string? TalkTo;
    public int Bouts;
    public int Shows;
    public int Seen;
    public int Discoveries;
    public int Talks;
    public int WordsLearned;
    public bool DidSpar;
    public bool DidSee;
    public bool DidFriend;
    public bool DidWord;
    /// <summary>
    /// A code from the CarryWhy constants; ReadPlay limits it to 0 through NAMES.Length - 1.
    /// </summary>
    public int CarryWhy;
    public string? CarryFor;
    /// <summary>
    /// These -1 initial values are the same fallbacks ReadPlay uses and the values IsDefault tests
    /// for, so a missing key reads back as default.
    /// </summary>
    public long AskRound = -1;
    public long Cool = -1;
    public long Intent = -1;
    public long Parted = -1;
    public long TalkRound = -1;
    /// <summary>
    /// ReadPlay limits TalkSlot to -1 through 255 and resets it to -1 whenever TalkWord is null.
    /// </summary>
    public int TalkSlot = -1;
    public long TalkCool = -1;
    /// <summary>
    /// ReadPlay keeps at most 1024 moves and 1024 friends, each with a distinct normalized seed
    /// that is never the organism's own.
    /// </summary>
    public List<MoveSource> Moves = new();
    public List<Friend> Friends = new();

    /// <summary>
    /// Returns true only when every one of the 26 fields equals its initializer and both lists are
    /// empty. WriteSimExtras and HashSim2D skip the play section in that case, so a fresh PlayState
    /// and an absent "play" key give the same output. CarryWhy 0 (BUILD) counts as default, so a
    /// build reason with nothing else set is not written.
    /// </summary>
    public bool IsDefault() => AskRound == -1 && AskTo is null && AskKind == 0 && Cool == -1 && Intent == -1 && Parted == -1 && RestRun == 0 && TalkRound == -1 && TalkSlot == -1 && TalkWord is null && TalkTo is null && TalkCool == -1 && Bouts == 0 && Shows == 0 && Seen == 0 && Discoveries == 0 && Talks == 0 && WordsLearned == 0 && !DidSpar && !DidSee && !DidFriend && !DidWord && Moves.Count == 0 && Friends.Count == 0 && CarryWhy == 0 && CarryFor is null;
}

/// <summary>
/// Integer codes for PlayState.CarryWhy; each value is also the index of its name in NAMES.
/// </summary>
public static class CarryWhy
{
    public const int BUILD = 0, HOME = 1, GIFT = 2, MEAL = 3, BURY = 4, KEEPSAKE = 5, HEARTH = 6, PRACTICE = 7, CRAFT = 8, NURTURE = 9;

    /// <summary>
    /// The order must match the constants above, and the array length sets the upper bound ReadPlay
    /// clamps carryWhy to (9 here).
    /// </summary>
    public static readonly string[] NAMES = { "build", "home", "gift", "meal", "bury", "keepsake", "hearth", "practice", "craft", "nurture" };
}

/// <summary>
/// Holds the counters, carry reason and move and friend lists of a PlayState, without its round,
/// cooldown and talk fields, plus a BestFriend seed.
/// </summary>
public sealed class PlayReport
{
    public int Bouts;
    public int Shows;
    public int Seen;
    public int Discoveries;
    public int Talks;
    public int WordsLearned;
    public string? BestFriend;
    public int CarryWhy;
    public string? CarryFor;
    public List<MoveSource> Moves = new();
    public List<Friend> Friends = new();
}

public static class World2DSerial
{
    /// <summary>
    /// True only when raw exists and its "dim" value compares equal to 2; a missing or different
    /// dim gives false.
    /// </summary>
    public static bool IsDim2(JObj? raw) => raw is not null && Json.Num(raw["dim"]) == 2;

    /// <summary>
    /// Writes "dim": 2 first, and IsDim2 tests for it on read. "lv" is written only when Lv is
    /// nonzero and always as 1, and RestoreWorld2D sets Lv back to 1 only for an exact 1, so any
    /// nonzero Lv comes back as 1.
    /// </summary>
    public static void WriteWorldExtras(Json.W w, World wd)
    {
        w.Key("dim").Int(2);
        w.Key("span").Dbl(wd.Span);
        w.Key("y").Dbl(wd.Y);
        w.Key("hx").Dbl(wd.Hx);
        w.Key("hy").Dbl(wd.Hy);
        w.Key("carried").Bool(wd.Carried);
        if (wd.Lv != 0)
        {
            w.Key("lv").Int(1);
        }
    }

    /// <summary>
    /// Meet, lift and offer times and the hand heights go through IntN/DblN because they are
    /// nullable, and RestoreSim2D turns JSON null back into null. "soc" is always written, while
    /// the five later sections appear only when present and not default, which matches how
    /// HashSim2D includes them.
    /// </summary>
    public static void WriteSimExtras(Json.W w, Sim sim)
    {
        w.Key("lastMeetT").IntN(sim.LastMeetT);
        w.Key("meets").Int(sim.Meets);
        w.Key("didMeet").Bool(sim.DidMeet);
        w.Key("lifts").Int(sim.Lifts);
        w.Key("lastLiftT").IntN(sim.LastLiftT);
        w.Key("didLift").Bool(sim.DidLift);
        w.Key("didSetDown").Bool(sim.DidSetDown);
        w.Key("offerIdx").Int(sim.OfferIdx);
        w.Key("offerT").IntN(sim.OfferT);
        w.Key("handY").DblN(sim.HandY);
        w.Key("handPrevY").DblN(sim.HandPrevY);
        WriteSoc(w, sim.Soc);
        if (sim.Play is not null && !sim.Play.IsDefault())
        {
            // The genome decides whether friends carry their optional greeting-profile fields.
            WritePlay(w, sim.Play, MindGenome.Is(sim.Genome));
        }
        if (sim.Wilds is not null && !sim.Wilds.IsDefault())
        {
            WildsJson.WriteLife(w, sim.Wilds);
        }
        if (sim.Hearth is not null && !sim.Hearth.IsDefault())
        {
            HearthJson.WriteLife(w, sim.Hearth);
        }
        if (sim.Craft is not null && !sim.Craft.IsDefault())
        {
            CraftJson.WriteLife(w, sim.Craft);
        }
        if (sim.Link is not null && !sim.Link.IsDefault())
        {
            LinkJson.WriteLife(w, sim.Link);
        }
    }

    /// <summary>
    /// Writes the key names ReadPlay expects, with moves and friends as arrays of objects, then
    /// closes the "play" object.
    /// </summary>
    private static void WritePlay(Json.W w, PlayState p, bool mind)
    {
        w.Key("play").Obj();
        w.Key("askRound").Int(p.AskRound).Key("askTo").Str(p.AskTo).Key("askKind").Int(p.AskKind).Key("cool").Int(p.Cool).Key("intent").Int(p.Intent).Key("parted").Int(p.Parted).Key("restRun").Int(p.RestRun);
        w.Key("talkRound").Int(p.TalkRound).Key("talkSlot").Int(p.TalkSlot).Key("talkWord").Str(p.TalkWord).Key("talkTo").Str(p.TalkTo).Key("talkCool").Int(p.TalkCool);
        w.Key("bouts").Int(p.Bouts).Key("shows").Int(p.Shows).Key("seen").Int(p.Seen).Key("discoveries").Int(p.Discoveries).Key("talks").Int(p.Talks).Key("wordsLearned").Int(p.WordsLearned);
        w.Key("didSpar").Bool(p.DidSpar).Key("didSee").Bool(p.DidSee).Key("didFriend").Bool(p.DidFriend).Key("didWord").Bool(p.DidWord);
        w.Key("moves").Arr();
        for (int i = 0; i < p.Moves.Count; i++)
        {
            MoveSource m = p.Moves[i];
            w.Obj().Key("seed").Str(m.Seed).Key("slots").Int(m.Slots).Key("n").Int(m.N).Key("first").Int(m.First).Key("last").Int(m.Last).End();
        }
        w.EndArr().Key("friends").Arr();
        for (int i = 0; i < p.Friends.Count; i++)
        {
            Friend f = p.Friends[i];
            w.Obj().Key("seed").Str(f.Seed).Key("bond").Dbl(f.Bond).Key("bouts").Int(f.Bouts).Key("talks").Int(f.Talks).Key("lessons").Int(f.Lessons).Key("last").Int(f.Last);
            // Only the mind layout writes a friend's greeting profile, and
            // only when the friend has one.
            if (mind && f.Usual is not null)
            {
                w.Key("usual").F32s(f.Usual).Key("seen").Int(f.Seen)
                    .Key("scent").Int(f.Scent).Key("kin").Dbl(f.Kin).Key("status").Int(f.Status);
            }
            w.End();
        }
        // Closes the friends array, writes the carry reason and target after both arrays, and ends
        // the play object opened at the top.
        w.EndArr().Key("carryWhy").Int(p.CarryWhy).Key("carryFor").Str(p.CarryFor).End();
    }

    private static void WriteSoc(Json.W w, SocState? so)
    {
        // A null social state is written as a fresh SocState, so every save has a "soc" object
        // with the default values ReadSoc would produce.
        so ??= new SocState();
        w.Key("soc").Obj();
        w.Key("evRound").Int(so.EvRound).Key("evAction").Int(so.EvAction).Key("evKind").Int(so.EvKind).Key("evVs").Dbl(so.EvVs);
        w.Key("pullKind").Int(so.PullKind).Key("pullTtl").Int(so.PullTtl).Key("pull").Dbl(so.Pull);
        w.Key("lessons").Int(so.Lessons).Key("fromCurator").Int(so.FromCurator).Key("didLesson").Bool(so.DidLesson);
        w.Key("lastTeacher").Int(so.LastTeacher).Key("lastKind").Int(so.LastKind).Key("lastAction").Int(so.LastAction).Key("lastVs").Dbl(so.LastVs).Key("lastBio").Int(so.LastBio);
        w.Key("teachers").Arr();
        for (int i = 0; i < so.Teachers.Count; i++)
        {
            Teacher t = so.Teachers[i];
            w.Obj().Key("seed").Str(t.Seed).Key("n").Int(t.N).Key("kinds").Int(t.Kinds).Key("first").Int(t.First).Key("last").Int(t.Last).End();
        }
        // CarryIdx is stored under "carry" and GentleCarries under "gentle"; ReadSoc reads these
        // short keys, so renaming one side breaks restore.
        w.EndArr().Key("carry").Int(so.CarryIdx).Key("built").Int(so.Built).Key("finished").Int(so.Finished).Key("liftFright").Bool(so.LiftFright).Key("gentle").Int(so.GentleCarries).Key("didGentle").Bool(so.DidGentle).End();
    }

    /// <summary>256-slot field payload, absence or damage reads as zero.</summary>
    private static float[] Field256(object? src, double hi)
    {
        // Accepts the array only when it has exactly 256 entries; any other length leaves every
        // slot at 0. Each value is clamped into [0, hi] and non-finite values become 0, so with hi
        // = 255 the values 300, -4 and NaN give 255, 0 and 0.
        float[] f = new float[256];
        var raw = Json.AsArr(src);
        if (raw is not null && raw.Count == 256)
        {
            for (int i = 0; i < 256; i++)
            {
                double v = Json.Num(raw[i]);
                f[i] = (float)(Js.IsFinite(v) ? (v < 0 ? 0 : (v > hi ? hi : v)) : 0);
            }
        }
        return f;
    }

    /// <summary>
    /// Rebuilds 2D world geometry from raw, forcing Dim to 2. Span is bounded to 8..1024 with 64 as
    /// fallback, and Y falls back to 0.5 when not finite. The heading is made a unit vector: (3, 4)
    /// has length 5 and becomes (0.6, 0.8), while a non-finite component resets it to (0, 1).
    /// </summary>
    public static void RestoreWorld2D(World b, JObj raw)
    {
        b.Dim = 2;
        b.Span = Json.ClampNum(raw["span"], 8, 1024, 64);
        double y = Json.Num(raw["y"]);
        b.Y = Js.IsFinite(y) ? Js.Clamp01(y) : 0.5;

        double hx = Json.Num(raw["hx"]);
        double hy = Json.Num(raw["hy"]);
        if (!Js.IsFinite(hx) || !Js.IsFinite(hy))
        {
            hx = 0;
            hy = 1;
        }
        double m = Math.Sqrt((hx * hx) + (hy * hy));
        // The negated test also catches NaN. Lengths within 1e-9 of 1 are left alone, so an
        // already unit heading keeps its exact stored values.
        if (!(m > 1e-9) || double.IsInfinity(m))
        {
            // An all-zero (or overflowed) heading falls back to the default one.
            hx = 0;
            hy = 1;
        }
        else if (Math.Abs(m - 1) > 1e-9)
        {
            hx /= m;
            hy /= m;
        }
        b.Hx = hx;
        b.Hy = hy;

        b.Carried = Json.Truthy(raw["carried"]);
        // Only an exact 1 restores as level 1; any other value, including 2, gives 0.
        b.Lv = Json.Num(raw["lv"]) == 1 ? 1 : 0;
        // Dwell values may reach 65535; the five cellular fields are capped at 255. A missing or
        // wrong-length field reads as all zeros.
        b.HomeDwell = Field256(raw["homeDwell"], 65535);
        b.HomeCa = Field256(raw["homeCa"], 255);
        b.SmellCa = Field256(raw["smellCa"], 255);
        b.ComfortCa = Field256(raw["comfortCa"], 255);
        b.CanvasCa = Field256(raw["canvasCa"], 255);
        b.CairnCa = Field256(raw["cairnCa"], 255);

        // Home stays -1 when the key is null, missing or non-finite. Otherwise it is converted
        // with Rng.ToInt32 and clamped to -1..255, so 300 gives 255 and -7 gives -1.
        b.Home = -1;
        if (!Json.IsNull(raw["home"]))
        {
            double hv = Json.Num(raw["home"]);
            if (Js.IsFinite(hv))
            {
                int home = Rng.ToInt32(hv);
                b.Home = home < 0 ? -1 : (home > 255 ? 255 : home);
            }
        }

        // Updates at most 40 objects and never more than the world already has; only Y and Vy
        // change. An entry that is not an object reads as empty, giving Y 0.5 and Vy 0. Vy is
        // clamped to ±0.05, so 0.2 becomes 0.05.
        var objs = Json.AsArr(raw["objects"]);
        if (objs is not null && objs.Count > 0)
        {
            int count = objs.Count < 40 ? objs.Count : 40;
            for (int i = 0; i < count && i < b.Objects.Count; i++)
            {
                var o = Json.AsObj(objs[i]) ?? new JObj();
                var ob = b.Objects[i];
                double oy = Json.Num(o["y"]);
                ob.Y = Js.IsFinite(oy) ? Js.Clamp01(oy) : 0.5;
                double vy = Json.Num(o["vy"]);
                ob.Vy = Js.IsFinite(vy) ? (vy > 0.05 ? 0.05 : (vy < -0.05 ? -0.05 : vy)) : 0;
            }
        }
        // Entries whose x is not finite are skipped without using a slot, and kept entries fill
        // Marks from index 0 in order. Only Y is restored; X and Kind come from the existing mark.
        // For [{x: NaN}, {x: 1, y: 0.3}], Marks[0].Y becomes 0.3 and the other marks are
        // unchanged.
        var marks = Json.AsArr(raw["marks"]);
        if (marks is not null)
        {
            int n = 0;
            for (int i = 0; i < marks.Count && n < b.Marks.Count; i++)
            {
                var r = Json.AsObj(marks[i]) ?? new JObj();
                if (!Js.IsFinite(Json.Num(r["x"])))
                {
                    continue;
                }
                double ry = Json.Num(r["y"]);
                var k = b.Marks[n];
                b.Marks[n] = new WorldMark { X = k.X, Y = Js.IsFinite(ry) ? Js.Clamp01(ry) : 0.5, Kind = k.Kind };
                n++;
            }
        }
    }

    /// <summary>
    /// Restores sim counters and sections from raw. b.GenomeSeed must already be set, because it is
    /// passed as the organism's own seed and that seed is dropped from every seed field. Counts are
    /// bounded to 0..1e9, and a null offerIdx becomes -1.
    /// </summary>
    public static void RestoreSim2D(Sim b, JObj raw)
    {
        b.LastMeetT = LongN(raw["lastMeetT"]);
        b.Meets = Rng.ToInt32(Json.ClampNum(raw["meets"], 0, 1e9, 0));
        b.DidMeet = Json.Truthy(raw["didMeet"]);
        b.Lifts = Rng.ToInt32(Json.ClampNum(raw["lifts"], 0, 1e9, 0));
        b.LastLiftT = LongN(raw["lastLiftT"]);
        b.DidLift = Json.Truthy(raw["didLift"]);
        b.DidSetDown = Json.Truthy(raw["didSetDown"]);
        b.OfferIdx = Json.IsNull(raw["offerIdx"]) ? -1 : Json.ClampInt(raw["offerIdx"], -1, 2047);
        b.OfferT = LongN(raw["offerT"]);
        // A JSON null hand height stays null; otherwise the height is clamped into 0..1.
        b.HandY = Json.IsNull(raw["handY"]) ? null : Json.ClampNumN(raw["handY"], 0, 1);
        b.HandPrevY = Json.IsNull(raw["handPrevY"]) ? null : Json.ClampNumN(raw["handPrevY"], 0, 1);

        b.Soc = ReadSoc(Json.AsObj(raw["soc"]));
        b.Play = ReadPlay(Json.AsObj(raw["play"]), b.GenomeSeed);
        b.Wilds = WildsJson.ReadLife(raw["wilds"]);
        // The cached values are cleared after their sections are replaced, so nothing computed
        // from the earlier state outlives the restore. EnsureGenome runs last, after every section
        // is in place.
        b.NatureCache = null;
        b.Hearth = HearthJson.ReadLife(raw["hearth"], b.GenomeSeed);
        b.Craft = CraftJson.ReadLife(raw["craft"], b.GenomeSeed);
        b.Link = LinkJson.ReadLife(raw["link"], b.GenomeSeed);
        b.TasteCache = null;
        World2DSoc.EnsureGenome(b);
    }

    /// <summary>
    /// Returns a fresh SocState when "soc" is missing, matching what WriteSoc writes for a null
    /// state. Kinds are bounded to -1..19, action indices to the length of Norvanor.ACTIONS, and
    /// the vs values to -1..1.
    /// </summary>
    private static SocState ReadSoc(JObj? o)
    {
        var so = new SocState();
        if (o is null)
        {
            return so;
        }
        so.EvRound = (long)Json.ClampNum(o["evRound"], -1, 1e15, -1);
        so.EvAction = Json.ClampInt(o["evAction"], 0, Norvanor.ACTIONS.Length - 1);
        so.EvKind = Json.ClampInt(o["evKind"], -1, 19);
        so.EvVs = Json.ClampNum(o["evVs"], -1, 1, 0);
        so.PullKind = Json.ClampInt(o["pullKind"], -1, 19);
        so.PullTtl = Json.ClampInt(o["pullTtl"], 0, 120);
        so.Pull = Json.ClampNum(o["pull"], 0, 1, 0);
        // A pull is either fully active or fully cleared: pullKind 3 with pullTtl 0 resets to kind
        // -1, ttl 0 and pull 0.
        if (so.PullKind < 0 || so.PullTtl == 0)
        {
            so.PullKind = -1;
            so.PullTtl = 0;
            so.Pull = 0;
        }
        so.Lessons = Json.ClampInt(o["lessons"], 0, 1000000000);
        so.FromCurator = Json.ClampInt(o["fromCurator"], 0, 1000000000);
        so.DidLesson = Json.Truthy(o["didLesson"]);
        // -2 is the SocState default for LastTeacher, so the lower bound keeps that default
        // readable.
        so.LastTeacher = Json.ClampInt(o["lastTeacher"], -2, 1048576);
        so.LastKind = Json.ClampInt(o["lastKind"], -1, 19);
        so.LastAction = Json.ClampInt(o["lastAction"], 0, Norvanor.ACTIONS.Length - 1);
        so.LastVs = Json.ClampNum(o["lastVs"], -1, 1, 0);
        so.LastBio = (long)Json.ClampNum(o["lastBio"], -1, 1e12, -1);

        // Keeps up to 1024 teachers. A seed must be the literal "curator" or a 64-character
        // string, which is then normalized with Rng.NormHex. Duplicates are checked after
        // normalization, and the first entry wins. Non-object entries are skipped.
        var teachers = Json.AsArr(o["teachers"]);
        if (teachers is not null)
        {
            for (int i = 0; i < teachers.Count && so.Teachers.Count < 1024; i++)
            {
                var t = Json.AsObj(teachers[i]);
                if (t is null)
                {
                    continue;
                }
                string? seed = t["seed"] as string;
                if (seed != "curator")
                {
                    if (seed is null || seed.Length != 64)
                    {
                        continue;
                    }
                    seed = Rng.NormHex(seed);
                }
                bool dup = false;
                for (int j = 0; j < so.Teachers.Count; j++)
                {
                    if (so.Teachers[j].Seed == seed)
                    {
                        dup = true;
                        break;
                    }
                }
                if (dup)
                {
                    continue;
                }
                long first = (long)Json.ClampNum(t["first"], 0, 1e12, 0);
                long last = (long)Json.ClampNum(t["last"], 0, 1e12, 0);
                // A last round before the first is raised to it: first 50 and last 20 give last
                // 50.
                if (last < first)
                {
                    last = first;
                }
                so.Teachers.Add(new Teacher
                {
                    Seed = seed!,
                    N = Json.ClampInt(t["n"], 1, 1000000000),
                    Kinds = Json.ClampInt(t["kinds"], 0, 1048575),
                    First = first,
                    Last = last,
                });
            }
        }

        so.CarryIdx = Json.ClampInt(o["carry"], -1, 2047);
        so.Built = Json.ClampInt(o["built"], 0, 1000000000);
        so.Finished = Json.ClampInt(o["finished"], 0, 1000000000);
        so.LiftFright = Json.Truthy(o["liftFright"]);
        so.GentleCarries = Json.ClampInt(o["gentle"], 0, 1000000000);
        so.DidGentle = Json.Truthy(o["didGentle"]);
        return so;
    }

    /// <summary>
    /// Reads an optional round. Null stays null; any other value is clamped to 0..1e12 and
    /// truncated toward zero, and the clamp's own null result is passed through.
    /// </summary>
    private static long? LongN(object? v)
    {
        if (Json.IsNull(v))
        {
            return null;
        }
        double? d = Json.ClampNumN(v, 0, 1e12);
        return d is null ? null : (long)d.Value;
    }

    /// <summary>
    /// Accepts only 64 hexadecimal characters of either case, normalizes them with Rng.NormHex, and
    /// then returns null if the result equals self. This keeps an organism from recording itself as
    /// a partner, friend or carry target.
    /// </summary>
    private static string? Seed64(object? v, string self)
    {
        if (v is not string s || s.Length != 64)
        {
            return null;
        }
        for (int i = 0; i < 64; i++)
        {
            char c = s[i];
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
            {
                return null;
            }
        }
        s = Rng.NormHex(s);
        return s == self ? null : s;
    }

    /// <summary>
    /// Non-strings, and strings that Words.Sanitize empties, both become null.
    /// </summary>
    private static string? Word(object? v)
    {
        if (v is not string s)
        {
            return null;
        }
        s = Words.Sanitize(s);
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Reads play state with self as the organism's own seed. Two links are enforced: Intent is
    /// cleared when there is no valid AskTo, and TalkRound and TalkSlot are cleared when there is
    /// no usable TalkWord. A missing "play" gives a default PlayState.
    /// </summary>
    private static PlayState ReadPlay(JObj? o, string self)
    {
        var p = new PlayState();
        if (o is null)
        {
            return p;
        }
        p.AskRound = (long)Json.ClampNum(o["askRound"], -1, 1e15, -1);
        p.AskTo = Seed64(o["askTo"], self);
        p.AskKind = Json.ClampInt(o["askKind"], 0, 2);
        p.Cool = (long)Json.ClampNum(o["cool"], -1, 1e15, -1);
        p.Intent = (long)Json.ClampNum(o["intent"], -1, 1e15, -1);
        p.Parted = (long)Json.ClampNum(o["parted"], -1, 1e15, -1);
        if (p.AskTo is null)
        {
            p.Intent = -1;
        }
        p.RestRun = Json.ClampInt(o["restRun"], 0, 1000000000);
        p.TalkRound = (long)Json.ClampNum(o["talkRound"], -1, 1e15, -1);
        p.TalkSlot = Json.ClampInt(o["talkSlot"], -1, 255);
        p.TalkWord = Word(o["talkWord"]);
        p.TalkTo = Seed64(o["talkTo"], self);
        p.TalkCool = (long)Json.ClampNum(o["talkCool"], -1, 1e15, -1);
        if (p.TalkWord is null)
        {
            p.TalkRound = -1;
            p.TalkSlot = -1;
        }
        p.Bouts = Json.ClampInt(o["bouts"], 0, 1000000000);
        p.Shows = Json.ClampInt(o["shows"], 0, 1000000000);
        p.Seen = Json.ClampInt(o["seen"], 0, 1000000000);
        p.Discoveries = Json.ClampInt(o["discoveries"], 0, 1000000000);
        p.Talks = Json.ClampInt(o["talks"], 0, 1000000000);
        p.WordsLearned = Json.ClampInt(o["wordsLearned"], 0, 1000000000);
        p.DidSpar = Json.Truthy(o["didSpar"]);
        p.DidSee = Json.Truthy(o["didSee"]);
        p.DidFriend = Json.Truthy(o["didFriend"]);
        p.DidWord = Json.Truthy(o["didWord"]);

        // Each move needs a valid seed that is not self and not already listed; the list is capped
        // at 1024, and later duplicates are dropped.
        var mv = Json.AsArr(o["moves"]);
        if (mv is not null)
        {
            for (int i = 0; i < mv.Count && p.Moves.Count < 1024; i++)
            {
                var m = Json.AsObj(mv[i]);
                if (m is null)
                {
                    continue;
                }
                string? seed = Seed64(m["seed"], self);
                if (seed is null)
                {
                    continue;
                }
                bool dup = false;
                for (int j = 0; j < p.Moves.Count; j++)
                {
                    if (p.Moves[j].Seed == seed)
                    {
                        dup = true;
                        break;
                    }
                }
                if (dup)
                {
                    continue;
                }
                // As with teachers, last is raised to first when the stored last round is earlier.
                long first = (long)Json.ClampNum(m["first"], 0, 1e12, 0);
                long last = (long)Json.ClampNum(m["last"], 0, 1e12, 0);
                if (last < first)
                {
                    last = first;
                }
                // Slots is bounded to 0..31 and N to 0..1e9.
                p.Moves.Add(new MoveSource { Seed = seed, Slots = Json.ClampInt(m["slots"], 0, 31), N = Json.ClampInt(m["n"], 0, 1000000000), First = first, Last = last });
            }
        }

        var fr = Json.AsArr(o["friends"]);
        if (fr is not null)
        {
            for (int i = 0; i < fr.Count && p.Friends.Count < 1024; i++)
            {
                var f = Json.AsObj(fr[i]);
                if (f is null)
                {
                    continue;
                }
                string? seed = Seed64(f["seed"], self);
                if (seed is null)
                {
                    continue;
                }
                bool dup = false;
                for (int j = 0; j < p.Friends.Count; j++)
                {
                    if (p.Friends[j].Seed == seed)
                    {
                        dup = true;
                        break;
                    }
                }
                if (dup)
                {
                    continue;
                }
                // Bond is clamped to 0..255 with 0 as fallback; the counts are bounded to 0..1e9.
                var fd = new Friend { Seed = seed, Bond = Json.ClampNum(f["bond"], 0, 255, 0), Bouts = Json.ClampInt(f["bouts"], 0, 1000000000), Talks = Json.ClampInt(f["talks"], 0, 1000000000), Lessons = Json.ClampInt(f["lessons"], 0, 1000000000), Last = (long)Json.ClampNum(f["last"], 0, 1e12, 0) };
                // The greeting-profile fields are optional; they are read only
                // when a "usual" array is present.
                var usualRaw = Json.AsArr(f["usual"]);
                if (usualRaw is not null)
                {
                    // The profile length is 7 only when the stored array has exactly 7 entries and
                    // 6 otherwise, so 8 entries give 6. Values are coerced into 0..1, and a
                    // missing kin falls back to -1.
                    fd.Usual = Serialize.CoerceFloatArray(usualRaw, usualRaw.Count == 7 ? 7 : 6, 0, 1);
                    fd.Seen = Json.ClampInt(f["seen"], 0, 2000000000);
                    fd.Scent = Json.ClampInt(f["scent"], 0, Int32.MaxValue);
                    fd.Kin = (float)Json.ClampNum(f["kin"], -1, 1, -1);
                    fd.Status = Json.ClampInt(f["status"], -1000000, 1000000);
                }
                p.Friends.Add(fd);
            }
        }
        // Bounded by the NAMES table, so any stored value outside 0..9 is clamped into that range.
        p.CarryWhy = Json.ClampInt(o["carryWhy"], 0, CarryWhy.NAMES.Length - 1);
        // Like AskTo and TalkTo, a carry target that is malformed or equal to self reads as null.
        p.CarryFor = Seed64(o["carryFor"], self);
        return p;
    }

    // ----- dim-2 persistence hashes -------------

    private static string Fx(double v) => JsNum.ToFixed(v, 6);

    /// <summary>
    /// A null round prints "none", which keeps it distinct from 0.
    /// </summary>
    private static string NoneOr(long? v) => v is null ? "none" : JsNum.IntStr(v.Value);

    /// <summary>
    /// Builds "|2d:span,y,hx,hy,carried", adds ",lv1" for a nonzero level, then object Y:Vy pairs
    /// after ';' separated by '/', then ';' and mark Ys separated by '/'. With no objects, the
    /// output goes straight from the carried flag to ";" and the marks, for example
    /// "...,0;0.500000".
    /// </summary>
    public static string HashWorld2D(World w)
    {
        var t = new System.Text.StringBuilder(512);
        t.Append("|2d:").Append(Fx(w.Span)).Append(',').Append(Fx(w.Y)).Append(',');
        t.Append(Fx(w.Hx)).Append(',').Append(Fx(w.Hy)).Append(',').Append(w.Carried ? '1' : '0');
        if (w.Lv != 0)
        {
            t.Append(",lv1");
        }
        for (int i = 0; i < w.Objects.Count; i++)
        {
            t.Append(i == 0 ? ';' : '/').Append(Fx(w.Objects[i].Y)).Append(':').Append(Fx(w.Objects[i].Vy));
        }
        t.Append(';');
        for (int i = 0; i < w.Marks.Count; i++)
        {
            if (i > 0)
            {
                t.Append('/');
            }
            t.Append(Fx(w.Marks[i].Y));
        }
        return t.ToString();
    }

    /// <summary>
    /// Sim fields come first, then "|soc:" and its teachers after ';'. "|play:" appears only when
    /// play is not default, the same test WriteSimExtras uses. Null seeds and words print "-", and
    /// the four Did flags run together without commas, so spar and friend alone give "1010".
    /// </summary>
    public static string HashSim2D(Sim s)
    {
        var t = new System.Text.StringBuilder(160);
        t.Append(NoneOr(s.LastMeetT)).Append(',').Append(JsNum.IntStr(s.Meets)).Append(',').Append(s.DidMeet ? '1' : '0');
        t.Append(',').Append(JsNum.IntStr(s.Lifts)).Append(',').Append(NoneOr(s.LastLiftT)).Append(',').Append(s.DidLift ? '1' : '0');
        t.Append(',').Append(s.DidSetDown ? '1' : '0').Append(',').Append(JsNum.IntStr(s.OfferIdx)).Append(',').Append(NoneOr(s.OfferT));
        t.Append(',').Append(s.HandY is null ? "none" : Fx(s.HandY.Value));
        t.Append(',').Append(s.HandPrevY is null ? "none" : Fx(s.HandPrevY.Value));

        var c = s.Soc ?? new SocState();
        t.Append("|soc:").Append(JsNum.IntStr(c.EvRound)).Append(',').Append(JsNum.IntStr(c.EvAction)).Append(',').Append(JsNum.IntStr(c.EvKind));
        t.Append(',').Append(Fx(c.EvVs)).Append(',').Append(JsNum.IntStr(c.PullKind)).Append(',').Append(JsNum.IntStr(c.PullTtl));
        t.Append(',').Append(Fx(c.Pull)).Append(',').Append(JsNum.IntStr(c.Lessons)).Append(',').Append(JsNum.IntStr(c.FromCurator));
        t.Append(',').Append(c.DidLesson ? '1' : '0').Append(',').Append(JsNum.IntStr(c.LastTeacher)).Append(',').Append(JsNum.IntStr(c.LastKind));
        t.Append(',').Append(JsNum.IntStr(c.LastAction)).Append(',').Append(Fx(c.LastVs)).Append(',').Append(JsNum.IntStr(c.LastBio));
        t.Append(',').Append(JsNum.IntStr(c.CarryIdx)).Append(',').Append(JsNum.IntStr(c.Built)).Append(',').Append(JsNum.IntStr(c.Finished));
        t.Append(',').Append(c.LiftFright ? '1' : '0').Append(',').Append(JsNum.IntStr(c.GentleCarries)).Append(',').Append(c.DidGentle ? '1' : '0');
        for (int i = 0; i < c.Teachers.Count; i++)
        {
            Teacher x = c.Teachers[i];
            t.Append(i == 0 ? ';' : '/').Append(x.Seed).Append('=').Append(JsNum.IntStr(x.N)).Append(':').Append(JsNum.IntStr(x.Kinds)).Append(':').Append(JsNum.IntStr(x.First)).Append(':').Append(JsNum.IntStr(x.Last));
        }

        var p = s.Play;
        if (p is not null && !p.IsDefault())
        {
            t.Append("|play:").Append(JsNum.IntStr(p.AskRound)).Append(',').Append(p.AskTo ?? "-").Append(',').Append(JsNum.IntStr(p.AskKind));
            t.Append(',').Append(JsNum.IntStr(p.Cool)).Append(',').Append(JsNum.IntStr(p.Intent)).Append(',').Append(JsNum.IntStr(p.Parted));
            t.Append(',').Append(JsNum.IntStr(p.RestRun));
            t.Append(',').Append(JsNum.IntStr(p.TalkRound)).Append(',').Append(JsNum.IntStr(p.TalkSlot)).Append(',').Append(p.TalkWord ?? "-").Append(',').Append(p.TalkTo ?? "-").Append(',').Append(JsNum.IntStr(p.TalkCool));
            t.Append(',').Append(JsNum.IntStr(p.Bouts)).Append(',').Append(JsNum.IntStr(p.Shows)).Append(',').Append(JsNum.IntStr(p.Seen));
            t.Append(',').Append(JsNum.IntStr(p.Discoveries)).Append(',').Append(JsNum.IntStr(p.Talks)).Append(',').Append(JsNum.IntStr(p.WordsLearned));
            t.Append(',').Append(p.DidSpar ? '1' : '0').Append(p.DidSee ? '1' : '0').Append(p.DidFriend ? '1' : '0').Append(p.DidWord ? '1' : '0');
            t.Append(',').Append(JsNum.IntStr(p.CarryWhy)).Append(',').Append(p.CarryFor ?? "-");
            for (int i = 0; i < p.Moves.Count; i++)
            {
                MoveSource m = p.Moves[i];
                t.Append(i == 0 ? ';' : '/').Append(m.Seed).Append('=').Append(JsNum.IntStr(m.Slots)).Append(':').Append(JsNum.IntStr(m.N)).Append(':').Append(JsNum.IntStr(m.First)).Append(':').Append(JsNum.IntStr(m.Last));
            }
            // '#' separates moves from friends, and friends are joined by '/' with no leading
            // separator.
            t.Append('#');
            // Friend profile text is added only for the mind layout, matching WritePlay, which
            // writes the profile only for that layout.
            bool mind = MindGenome.Is(s.Genome);
            for (int i = 0; i < p.Friends.Count; i++)
            {
                Friend f = p.Friends[i];
                t.Append(i == 0 ? "" : "/").Append(f.Seed).Append('=').Append(Fx(f.Bond)).Append(':').Append(JsNum.IntStr(f.Bouts)).Append(':').Append(JsNum.IntStr(f.Talks)).Append(':').Append(JsNum.IntStr(f.Lessons)).Append(':').Append(JsNum.IntStr(f.Last));
                // Mind layout only.
                if (mind)
                {
                    MindSelf.FriendText(t, f);
                }
            }
        }
        // Each later section is added under its own tag and only when not default, in the same
        // order WriteSimExtras writes them.
        if (s.Wilds is not null && !s.Wilds.IsDefault())
        {
            t.Append("|wilds:").Append(WildsJson.LifeText(s.Wilds));
        }
        if (s.Hearth is not null && !s.Hearth.IsDefault())
        {
            t.Append("|hearth:").Append(HearthJson.LifeText(s.Hearth));
        }
        if (s.Craft is not null && !s.Craft.IsDefault())
        {
            t.Append("|craft:").Append(CraftJson.LifeText(s.Craft));
        }
        if (s.Link is not null && !s.Link.IsDefault())
        {
            t.Append("|link:").Append(LinkJson.LifeText(s.Link));
        }
        return t.ToString();
    }
}

/// <summary>
/// A teaching-source record. After ReadSoc the seed is "curator" or a normalized 64-character seed,
/// and Last is at least First.
/// </summary>
public sealed class Teacher
{
    public string Seed = null!;
    public int N;
    public int Kinds;
    public long First;
    public long Last;
}

/// <summary>
/// Social learning and carrying state. The -1 and -2 initial values are the defaults ReadSoc falls
/// back to. Any new field must be added to WriteSoc, ReadSoc and HashSim2D together, or it will not
/// survive a save or show in the hash.
/// </summary>
public sealed class SocState
{
    public long EvRound = -1;
    public int EvAction;
    public int EvKind = -1;
    public double EvVs;
    public int PullKind = -1;
    public int PullTtl;
    public double Pull;
    public int Lessons;
    public int FromCurator;
    public bool DidLesson;
    public int LastTeacher = -2;
    public int LastKind = -1;
    public int LastAction;
    public double LastVs;
    public long LastBio = -1;
    public List<Teacher> Teachers = new();
    public int CarryIdx = -1;
    public int Built;
    public int Finished;
    public bool LiftFright;
    public int GentleCarries;
    public bool DidGentle;
}

/// <summary>
/// Round and Kind start at -1, the same unset markers SocState uses for EvRound and EvKind.
/// </summary>
public sealed class CuratorEvent
{
    public long Round = -1;
    public int Kind = -1;
    public int Action;
    public double Vs;
    public double X;
    public double Y;
}
