using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // The report types read back off a Creature.
    public sealed class ScentReport
    {
        /// <summary>
        /// Ca carries N readings, and Peak is the largest one the report saw.
        /// </summary>
        public int N; public double[] Ca; public double Peak, Scent;
        public int Grad, Pull;     // reaching for the scent
        public double Drive, Threshold;   // if this crosses Threshold, it will go
        public double ToyX, ToyDist;      // only when Scent is on
        public int Solace;         // personal feedback this animal HAS FELT
        public int Fear, Loneliness; public double FearGate, LonelyGate;  // genome values (read-only)
    }
    public sealed class CanvasReport
    {
        /// <summary>
        /// V and Hue hold one value per cell of a W by H canvas; a 4 by 3 canvas gives 12 cells.
        /// </summary>
        public int W, H; public double[] V, Hue;
        public double Near; public int Craft, Pull;
        public double CanvasX, CanvasDist; public int Coverage;
        public int Boredom, Curiosity;
    }
    public sealed class CairnReport
    {
        /// <summary>
        /// Comp holds up to Max entries, of which N are filled.
        /// </summary>
        public int N, Max; public double[] Comp;
        public double Near; public int Make;
        public double CairnX, CairnDist; public int Pull;
        public int Boredom, Curiosity;
    }

    // part of the nest (module 17): somewhere you belong, and a meaning for slowing
    // down and being still.
    public sealed class NestReport
    {
        /// <summary>
        /// N and Max work as in CairnReport, with N at most Max.
        /// </summary>
        public int N, Max; public double[] Comp;
        public double Near; public int Nestle;   // Nestle = resting here deliberately
        public double HomeX; public int Loneliness;
        public int Boredom, Curiosity;
    }

    // the social signal (module 18): attention. How much this one has the keeper's
    // hand this life.
    public sealed class HandReport
    {
        public bool Active; public double X;
        public int Near, Fast, Loom, Startles;       // threat this life
        public int Visits, Total;                     // went to; total stillness samples
        public int Fear;
        public int Presence;                          // your hand's presence
        public int Pull;                              // the social pull toward your hand
    }

    // the landmark record (module 19): places marked by how the animal felt about them.
    public sealed class MarkReport
    {
        /// <summary>
        /// Marks and Fam come back together, with N saying how many are in use; treat them as a
        /// matched set.
        /// </summary>
        public int N; public List<WorldMark> Marks; public double[] Fam;
        /// <summary>
        /// Target indexes into Marks, so it only points at a real mark when it is below N.
        /// </summary>
        public int Target;       // nearest still-good mark
        public int Pull;        // return pull toward that mark
        public int At;          // on a good mark right now
        public int Visits;      // good-mark visits
        public int Curiosity;   // present good marks still unvisited
    }
    // the thermal organ (module 25b): the animal's own continuous temperature.
    public sealed class ThermReport { public double BodyTemp, Stress, SetPoint, Ambient; }

    // decision trace: one row per drive's learned valence — what this animal learned
    // to want (+) or dread (−), from experience.
    public sealed class ValenceRow { public int Kind; public string Name; public double V; }

    // inspector snapshot: how the animal decided this frame.
    public sealed class BrainSnapshot
    {
        public int NeuronCount, DendCount, Action;
        public string ActionName;
        public List<LobeView> Lobes;
        public double DecisionPlasticSum; public int DecisionWinner;
        public Attend Attend;
    }

    // the structured per-frame activity snapshot: every number the brain
    // inspector shows, gathered once per frame.
    public sealed class BrainActivityReport
    {
        public List<LobeView> Lobes;
        public int NeuronCount, DendCount, PlasticDends;
        public double DecisionPlasticSum;
        public int Action; public string ActionName;
        public int DecisionWinner;
        public List<ActionValue> Actions;
        public Attend Attend;
        public double[] KindValence;     // per-kind learned valence
        public double Lp, Plasticity;
        public int Goal; public double BestOpp;
        public int Spoke, PrunedDends, SynapticDensity;
        public double Mastery;
        public double CritWindow;
        public double LifeFrac;
        public double Hearing;           // module 30: last frame's measured room level
        /// <summary>
        /// Each M-numbered field holds that module's own sub-report and can be null when the module
        /// didn't fill one in this frame.
        /// </summary>
        public M19Report M19;
        public M21Report M21;
        public M22Report M22;
        public MindReport M26;
        public DevReport M27;
        public RhythmReport M28;
        public SpaceReport M30;
        public HealthReport M31;         // module 31a: the animal's own body
        public RateReport M36;           // module 36: decision tempo
        /// <summary>The body card's names for M31 and M36 (008 BodyMap).</summary>
        public HealthReport Health => M31;
        public RateReport Rates => M36;
    }

    // inspector's little self-map: where the animal is and what it's doing.
    public sealed class Where2D
    {
        public double X, Y, Hx, Hy;
        public bool Carried; public double HomeX, HomeY;
        public int LastAction; public double Reach; public bool Asleep, Alive;
        public int Lv;      // module 27 dev stage
        public double FeetY;
    }
    public sealed class LessonReport
    {
        public int Lessons, FromCurator, Built, Finished, GentleCarries;
        public bool DidLesson;
        /// <summary>
        /// Teachers starts out empty rather than null, so a view can walk it without a null check
        /// even before any lesson.
        /// </summary>
        public List<Teacher> Teachers = new List<Teacher>();
        public int LastTeacher;
        // the curator's last lesson
        public int LastKind, LastAction;
        /// <summary>
        /// LastBio is a long, unlike the other counters here, so copying it into an int could cut
        /// it short.
        /// </summary>
        public double LastVs; public long LastBio;
        public int CarryKind;
        public double SocialWeight;
        public int GenomeVersion;
    }
    public sealed class CraftReport
    {
        /// <summary>
        /// Has guards the whole report in the same way; check it before reading the counts below.
        /// </summary>
        public bool Has;
        public int Known, Invented;     // this animal: helps it knew / recipes its helps made up
        public int Climb;
        public int Skill, Made, Trinkets, Given, Studied, Taught, Watered;
        public int Slides, Swings, Kites, Hunted, Helped, Visited;
        public int Firsts;              // this animal: firsts it has been part of
        /// <summary>
        /// Glimpse always holds 23 slots, one per kind of thing, and the array itself can't be
        /// replaced, so readers fill it in place rather than swapping it.
        /// </summary>
        public readonly int[] Glimpse = new int[23];
        public readonly List<CraftTeacher> Teachers = new List<CraftTeacher>();  // this animal's memory of who taught it
        // which things it made, most recent first
        public readonly List<ThingRec> Things = new List<ThingRec>();
        // the things this animal made for a buddy
        public readonly List<Keepsake> MadeForYou = new List<Keepsake>();
        // how far it has got on each goal, in fixed order
        public readonly int[] PlanSteps = new int[6];
        // the goal it is working on and its place in that work
        public int PlanGoal, PlanN, PlanStep; public bool PlanPaused;
        /// <summary>
        /// SpotWhy starts at -1, meaning no spot has been found yet; SpotX and SpotY only carry
        /// meaning once it is zero or more.
        /// </summary>
        public int SpotWhy = -1;
        public double SpotX, SpotY;     // the nicest spot it has found to just be
    }
    public sealed class CraftValeReport
    {
        // the named inventions, every animal's own set of things it was shown,
        // and the valley's counts
        public bool Has;              // the craft block has been reached for this brain
        public int Made, Inventions, Glimpses, Studies, Lessons;
        public int Trinkets, Gifts, Hunts, Waterings, Slides, Swings, Kites, Crossings;
        public int Weedings, Harvests, Visits, Things;
        /// <summary>
        /// Firsts keeps the order the inventions were made in, so its first entry is the earliest.
        /// </summary>
        public readonly System.Collections.Generic.List<FirstMade> Firsts = new System.Collections.Generic.List<FirstMade>();  // the named inventions, in the order they were made
        // every animal's own set of things, and each one's standing on each of them
        public readonly int[] Knowers = new int[23], Standing = new int[23];
        public int Bridges;           // crossings made
        /// <summary>
        /// BridgeForm starts at -1 until a form is recorded, so a reader must check for the
        /// negative value before using it as a form.
        /// </summary>
        public int BridgeForm = -1;
        // where the water has gone this life
        public int Pools, Channels, Giants;
    }
    // A thing a craftable makes: what it is, and where it ended up being used.
    public sealed class ThingRec { public int Recipe, Place, Neat, Variant, Helpers; public string Maker; public long Done; }
}
