/*
 * Moves one body through the 2D world and runs its actions, upkeep and senses each tick.
 * ApplyAction2D takes the chosen action number and first offers it to the shared systems (play,
 * links, contests, wilds, hearth, craft). Otherwise it runs the local behaviour such as
 * approaching, eating, playing or retreating, which ends in Move2D, where a blocked step falls
 * back to axis slides, detours and overlap shedding. StepWorld2D runs the per-tick upkeep in a
 * fixed order: the home, scent, hand, mark and social readings that the pull methods and
 * SenseInto2D then read. The held and offered object, the Fresh countdowns and the shared resident
 * snapshot are the state these methods consult in common.
 */
namespace Buddies.Evolution.Organism;

using System;
using System.Collections.Generic;

public static class World2DStep
{
    /// <summary>
    /// Chem[16] level from which Approach2D first tries to eat a meal already in reach, and in a
    /// vivarium walks to a reachable meal.
    /// </summary>
    public const double APPROACH_EATS = 125d;
    /// <summary>
    /// Reason codes stored in sim.ApproachWhy, one for each branch of Approach2D that can end the
    /// tick; WHY_NAMES is indexed by these values.
    /// </summary>
    public const byte WHY_NONE = 0;
    public const byte WHY_FORAGE = 1;
    public const byte WHY_BUILD_PICK = 2;
    public const byte WHY_CARRY = 3;
    public const byte WHY_PLAY = 4;
    public const byte WHY_WILDS = 5;
    public const byte WHY_HEARTH = 6;
    public const byte WHY_CRAFT = 7;
    public const byte WHY_SMELL = 8;
    public const byte WHY_DELIVER = 9;
    public const byte WHY_HOME = 10;
    public const byte WHY_HAND = 11;
    public const byte WHY_SOCIAL = 12;
    public const byte WHY_COMFORT = 13;
    public const byte WHY_MARK = 14;
    public const byte WHY_PAINT = 15;
    public const byte WHY_FETCH = 16;
    public const byte WHY_BUILD = 17;
    public const byte WHY_TARGET = 18;
    public const byte WHY_MEAL = 19;
    /// <summary>
    /// Length of the cost-sorted candidate list that ReachableMeal keeps before it looks for a
    /// standing spot.
    /// </summary>
    public const int MEAL_CANDIDATES = 8;
    /// <summary>
    /// Chem[16] level at which the comfort, paint and build pulls return false; in a vivarium the
    /// home and social pulls also give way at this level.
    /// </summary>
    public const double PULLS_YIELD = 170d;

    /// <summary>
    /// Entry i is the label of code i, so the array's order must follow the WHY_ constants, 0
    /// through 19.
    /// </summary>
    public static readonly string[] WHY_NAMES = new string[] { "none", "forage", "buildpick", "carry", "play", "wilds", "hearth", "craft", "smell", "deliver", "home", "hand", "social", "comfort", "mark", "paint", "fetch", "build", "target", "meal" };
    /// <summary>
    /// Radii in world units, tried smallest first; each is divided by Span to give a world fraction
    /// before sixteen points are placed round the food.
    /// </summary>
    private static readonly double[] STAND_RINGS = new double[] { 0.9, 1.7, 2.4 };

    /// <summary>
    /// Per-thread buffers that NearIdxBuf and NearDistBuf hand out, so sensing allocates only when
    /// a larger K is first asked for; sims stepped on different threads never share one.
    /// </summary>
    [ThreadStatic]
    private static int[] _nearIdx;
    [ThreadStatic]
    private static double[] _nearDist;

    public static void Move2D(Sim sim, World w, double dx, double dy, double sp)
    {
        Move2D(sim, w, dx, dy, sp, 0);
    }

    /// <summary>
    /// Normalises the wanted direction, scales speed by the ground slope, and tries the full step
    /// first. When that is shut it tries sliding along x, then along y, then turning (Detour2D),
    /// and last shedding overlap (Separate2D). The body's heading is updated even when every
    /// attempt fails.
    /// </summary>
    public static void Move2D(Sim sim, World w, double dx, double dy, double sp, int deckMove)
    {
        double ux, uy;
        // A zero vector keeps the current heading, so standing still and pressing on keeps the
        // body facing the same way.
        if (!World2D.Unit(dx, dy, out ux, out uy)) { ux = w.Hx; uy = w.Hy; }
        double oldX = w.Hx, oldY = w.Hy;
        var v = w.Shared;
        // Ground scaling is applied before any step attempt, so every fallback uses the same
        // adjusted speed.
        if (v != null && v.Ground != null) sp = Ground.StepScale(sim, w, ux, uy, sp);
        var grid = World2D.GridOf(w);
        // Index of this body in the resident list, used to skip itself in the snapshot; -1 without
        // a shared world, which matches no snapshot slot.
        int me = w.Shared != null ? w.Shared.Residents.IndexOf(sim) : -1;
        // The heading is set before stepping, so a blocked body still turns to face where it
        // wanted to go; Detour2D may overwrite it.
        w.Hx = ux; w.Hy = uy;
        if (!TryStep2D(w, grid, me, ux * sp, uy * sp, deckMove))
        {
            // A slide is tried only along an axis whose share of the heading is at least 0.5 in
            // size. Heading (0.8, 0.6) allows both slides (0.64 and 0.36 are at least 0.25);
            // heading (0.95, 0.31) allows only the x slide, since 0.31² is about 0.096.
            if (ux * ux >= 0.25 && TryStep2D(w, grid, me, ux * sp, 0, deckMove)) { }
            else if (uy * uy >= 0.25 && TryStep2D(w, grid, me, 0, uy * sp, deckMove)) { }
            else if (!Detour2D(w, grid, me, ux, uy, oldX, oldY, sp)) Separate2D(w, grid, me, sp);
        }
        // Facing comes from Hx after any detour, so it follows the direction actually taken, not
        // the one asked for.
        w.Facing = w.Hx >= 0 ? 1 : -1;
        // The stimulus follows the step taken: a step of 0.02 gives 1.4, and a slower stage or a
        // shorter step gives less in proportion.
        BiochemStep.FireStim(sim, 7, 1.4 * (sp / 0.02), 0);
    }

    /// <summary>
    /// Overload with no deck rights; Detour2D and Separate2D use it, so their turns never climb on
    /// to a deck or leave one by its end.
    /// </summary>
    private static bool TryStep2D(World w, byte[] grid, int me, double ex, double ey) => TryStep2D(w, grid, me, ex, ey, 0);

    // deckMove: a positive value names a deck (1-based) the step may climb on to;
    // a negative one names the deck the step may leave by its end.
    private static bool TryStep2D(World w, byte[] grid, int me, double ex, double ey, int deckMove)
    {
        // The target is clamped to the walls first, so every check below judges the clamped spot.
        double nx = World2D.ClampWall(w.X + ex), ny = World2D.ClampWall(w.Y + ey);
        var v = w.Shared;
        // Lv != 0 means the body is on a deck; the deck rules decide the step unless no deck is
        // found under it.
        if (w.Lv != 0)
        {
            // With no deck under the body, it drops to ground level and the ground rules below
            // decide the step.
            int dI = v != null ? Ground.DeckUnder(v, w.X, w.Y) : -1;
            if (dI < 0) { w.Lv = 0; }
            else
            {
                // fe >= 0 means the body stands at one of this deck's ends, the only places it may
                // get off.
                int fe = Ground.DeckEndOf(v, dI, w.X, w.Y);
                // The step stays on the deck while the target is still on it, unless the caller
                // asked to leave this deck and the body is at an end. For deck index 2 the leave
                // request is deckMove -3.
                if (!(deckMove == -(dI + 1) && fe >= 0) && Ground.OnDeck(v, dI, nx, ny))
                {
                    if (!PersonalOk(w, me, nx, ny)) return false;
                    w.X = nx; w.Y = ny; return true;
                }
                // Off the deck but not at an end: the side edges are not exits, so the step is
                // refused.
                if (fe < 0) return false;
                // The level is set to ground before PersonalOk, so the overlap check compares
                // against ground bodies; it is put back to 1 if the step fails.
                w.Lv = 0;
                if (World2D.IsOpen(grid, nx, ny) && World2DFoot.StepOk(v, w.X, w.Y, nx, ny) && PersonalOk(w, me, nx, ny))
                { w.X = nx; w.Y = ny; return true; }
                w.Lv = 1; return false;
            }
        }
        // on the ground walking into a deck's end: climb on to it
        if (deckMove > 0 && v != null)
        {
            // deckMove is 1-based, so deck 0 is asked for as +1. The climb needs the body at that
            // deck's end, the target on the deck, and the move going inward.
            int deck = deckMove - 1;
            if (Ground.DeckEndOf(v, deck, w.X, w.Y) >= 0 && Ground.OnDeck(v, deck, nx, ny) && Ground.DeckInward(v, deck, w.X, w.Y, nx, ny))
            {
                // Lv is set to 1 before PersonalOk so the overlap test runs against bodies already
                // on decks; it is reset to 0 if someone blocks the spot.
                w.Lv = 1;
                if (PersonalOk(w, me, nx, ny)) { w.X = nx; w.Y = ny; return true; }
                w.Lv = 0;
            }
        }
        // Ground rules: the grid cell must be open, the foot check must pass when there is a
        // shared world, and no body may be closed in on.
        if (!World2D.IsOpen(grid, nx, ny)) return false;
        if (w.Shared != null && !World2DFoot.StepOk(w.Shared, w.X, w.Y, nx, ny)) return false;
        if (!PersonalOk(w, me, nx, ny)) return false;
        w.X = nx; w.Y = ny; return true;
    }

    // No-overlap, on the same level only: a step may not close in on another body
    // that is already within two units.
    public static bool PersonalOk(World w, int me, double nx, double ny)
    {
        // A step that keeps or widens the gap is allowed even inside two units, so bodies that
        // already overlap can still move apart. With a neighbour at 1.5 units, a step to 1.7
        // passes and a step to 1.2 fails. With no shared world or no snapshot, every step passes.
        var v = w.Shared;
        if (v == null || v.Snap == null) return true;
        for (int i = 0; i < v.Snap.Length; i++)
        {
            if (i == me) continue;
            var s = v.Snap[i];
            if (s == null) continue;
            if (!(s.Alive || s.Body)) continue;
            if (s.Carried || s.Lv != w.Lv) continue;       // on its shoulders, or another level
            double d = World2D.DistU(w.Span, nx, ny, s.X, s.Y);
            if (d < 2.0 && d < World2D.DistU(w.Span, w.X, w.Y, s.X, s.Y)) return false;
        }
        return true;
    }

    // The direct step is shut: try ±45°, ±90° and ±135° turns, first to the side
    // the body came from, then to the other.
    private static bool Detour2D(World w, byte[] grid, int me, double ux, double uy, double px, double py, double sp)
    {
        // The sign of the cross product of the new heading (ux, uy) and the old heading (px, py)
        // chooses which side is turned to first. Equal or opposite headings give 0 and count as
        // fromWest.
        bool fromWest = ux * py - uy * px >= 0;
        for (int pass = 0; pass < 2; pass++)
        {
            // On pass 0, left is true when fromWest is true; pass 1 tries the other side.
            bool left = (pass == 0) == fromWest;
            for (int ringI = 1; ringI <= 3; ringI++)
            {
                double ax, ay;
                // Ring 1 turns the heading by 45°, ring 2 by 90° and ring 3 by 135°. For heading
                // (1, 0) the left turns are (0.707, 0.707), (0, 1) and (-0.707, 0.707).
                if (ringI == 1) { ax = (left ? ux - uy : ux + uy) * 0.7071067811865476; ay = (left ? uy + ux : uy - ux) * 0.7071067811865476; }
                else if (ringI == 2) { ax = left ? -uy : uy; ay = left ? ux : -ux; }
                else { ax = (left ? -ux - uy : uy - ux) * 0.7071067811865476; ay = (left ? ux - uy : -uy - ux) * 0.7071067811865476; }
                double rx, ry;
                if (!World2D.Unit(ax, ay, out rx, out ry)) continue;
                // A turn that succeeds becomes the new heading, so the next tick starts from the
                // detour direction.
                if (TryStep2D(w, grid, me, rx * sp, ry * sp)) { w.Hx = rx; w.Hy = ry; return true; }
            }
        }
        return false;
    }

    // Shed overlap: steer away from every current overlap, trying the push
    // direction and four turns off it.
    private static bool Separate2D(World w, byte[] grid, int me, double sp)
    {
        // Without a shared snapshot there is nothing to overlap with, so no step is taken and
        // false is returned.
        var v = w.Shared;
        if (v == null || v.Snap == null) return false;
        // Adds up unit vectors pointing away from each same-level body within two units, each
        // weighted by push. Push is 1.25 at distance 0, 0.75 at 1 and 0.3 at 1.9, so closer bodies
        // push harder.
        double sx = 0, sy = 0;
        int over = 0;
        for (int i = 0; i < v.Snap.Length; i++)
        {
            if (i == me) continue;
            var s = v.Snap[i];
            if (s == null || !(s.Alive || s.Body)) continue;                // a husk has no volume
            if (s.Carried || s.Lv != w.Lv) continue;          // on its shoulders, or another level
            double d = World2D.DistU(w.Span, w.X, w.Y, s.X, s.Y);
            if (d >= 2.0) continue;
            double ax, ay;
            if (!World2D.Unit(w.X - s.X, w.Y - s.Y, out ax, out ay))
            { ax = (i < me) ? 1 : -1; ay = 0; }                   // stacked: shed along x, lower slot first
            double push = (2.0 - d) / 2 + 0.25;
            sx += ax * push; sy += ay * push; over++;
        }
        if (over == 0) return false;
        double ux, uy;
        // When the pushes cancel exactly, the parity of the body's own index picks +x or -x, so
        // paired bodies split apart.
        if (!World2D.Unit(sx, sy, out ux, out uy)) { ux = ((me & 1) == 0) ? 1 : -1; uy = 0; }
        // Directions tried in order: straight along the push, then +45°, -45°, +90° and -90° off
        // it; the first step that succeeds ends the search.
        for (int t = 0; t < 5; t++)
        {
            double ex, ey;
            switch (t)
            {
                case 0: ex = ux; ey = uy; break;
                case 1: ex = (ux - uy) * 0.7071067811865476; ey = (uy + ux) * 0.7071067811865476; break;
                case 2: ex = (ux + uy) * 0.7071067811865476; ey = (uy - ux) * 0.7071067811865476; break;
                case 3: ex = -uy; ey = ux; break;
                default: ex = uy; ey = -ux; break;
            }
            if (TryStep2D(w, grid, me, ex * sp, ey * sp)) return true;
        }
        return false;
    }

    /// <summary>
    /// Asks the navigator for a route direction and a deck hint to the target. If none is found, it
    /// moves along the caller's fallback direction with no deck rights.
    /// </summary>
    private static void SteerMove2D(Sim sim, World w, double tx, double ty, double fx, double fy, double sp)
    {
        if (World2DNav.Steer2D(w, tx, ty, out double rx, out double ry, out int hint))
            Move2D(sim, w, rx, ry, sp, hint);
        else Move2D(sim, w, fx, fy, sp);
    }

    /// <summary>
    /// The fallback is the straight line to the target, or the current heading when the body is
    /// already on it.
    /// </summary>
    public static void SteerToward(Sim sim, World w, double tx, double ty, double sp)
    {
        double ux, uy;
        if (!World2D.Unit(tx - w.X, ty - w.Y, out ux, out uy)) { ux = w.Hx; uy = w.Hy; }
        SteerMove2D(sim, w, tx, ty, ux, uy, sp);
    }

    /// <summary>
    /// Aims at a point one sixteenth of the gradient ahead of the body; a gradient of (0.8, 0)
    /// gives a target 0.05 further along x. The raw gradient is the fallback direction.
    /// </summary>
    private static void SteerGrad2D(Sim sim, World w, double gx, double gy, double sp)
    {
        SteerMove2D(sim, w, w.X + gx / 16.0, w.Y + gy / 16.0, gx, gy, sp);
    }

    // Walk towards a spot: the foot plan may move the goal; once the body is at
    // the planned goal it faces the target and counts as arrived.
    private static void SteerTo(Sim sim, World w, double tx, double ty, double fx, double fy, double sp)
    {
        // Without a shared world, or when World2DFoot.Goal returns false, the body steers straight
        // at the raw target with the caller's fallback direction.
        var v = w.Shared;
        double gx = tx, gy = ty;
        if (v != null && World2DFoot.Goal(v, ref gx, ref gy, w.X, w.Y))
        {
            // Within 0.22 units of the planned goal the body takes no step this tick. It only
            // turns to face the true target and flags arrival.
            if (World2D.DistU(w.Span, w.X, w.Y, gx, gy) <= 0.22)
            {
                double ux0, uy0;
                if (World2D.Unit(tx - w.X, ty - w.Y, out ux0, out uy0))
                {
                    w.Hx = ux0; w.Hy = uy0; w.Facing = ux0 >= 0 ? 1 : -1;
                }
                World2DFoot.SetArrived(sim, true);
                return;
            }
            double ux, uy;
            // The fallback direction is replaced by the line to the adjusted goal, so a failed
            // route still heads for the spot the foot plan chose.
            if (World2D.Unit(gx - w.X, gy - w.Y, out ux, out uy)) { fx = ux; fy = uy; }
        }
        SteerMove2D(sim, w, gx, gy, fx, fy, sp);
    }

    /// <summary>
    /// Runs one chosen action for one body. Shared systems get first claim; the local switch runs
    /// only where the body is free; then carry, build and nest upkeep run for bodies that nothing
    /// else claimed this tick.
    /// </summary>
    public static void ApplyAction2D(Sim sim, int action)
    {
        var w = sim.World;
        if (w == null) return;
        // Any action breaks off grooming.
        if (sim.GroomWith >= 0) { sim.GroomWith = -1; sim.GroomSeed = null; }
        if (sim.Body != null) sim.EatWhy = 0;
        // A life-stage index outside STAGE_SPEED gives speed factor 1.
        double stageSpeed = sim.LifeStageIdx >= 0 && sim.LifeStageIdx < Norvanor.STAGE_SPEED.Length ? Norvanor.STAGE_SPEED[sim.LifeStageIdx] : 1.0;
        // The base walk is 0.44 units per tick, turned into a world fraction by Span. With Span
        // 44, sp is 0.01; a stage speed of 0.5 halves that to 0.005.
        double sp = 0.44 / w.Span * stageSpeed;
        if (sim.Body != null) sp *= Body.SpeedFactor(sim);
        // The object the body attends to wins over the nearest object of any kind.
        Target att = AttendedObject2D(sim);
        Target near = Nearest2D(w, -1);
        Target tgt = att ?? near;

        bool carried = w.Carried;                       // someone's back: nothing of its own to steer or lift
        // The arrival flag is cleared every tick; SteerTo sets it again only when the body reaches
        // a planned goal.
        if (w.Shared != null) World2DFoot.SetArrived(sim, false);
        // Play, links and contests are asked in that order, and the || stops at the first that
        // claims the action.
        bool engaged = w.Shared != null && !carried
            && (World2DPlay.Act(sim, action, sp)
                || (w.Shared.Links != null && Link.Act(sim, action, sp))
                || (w.Shared.Contests != null && sim.Form != null && Contest.Act(sim, action, sp)));
        // wilded means wilds exist and were offered the action; wild means they took it. The same
        // pattern holds for hearth and craft, and each later system is offered the action only
        // when no earlier one took it.
        bool wilded = w.Shared != null && w.Shared.Wilds != null && !carried && !engaged;
        bool wild = wilded && Wilds.Act(sim, action, sp);
        bool hearthed = w.Shared != null && w.Shared.Hearth != null && !carried && !engaged && !wild;
        bool hearth = hearthed && Hearth.Act(sim, action, sp);
        bool crafted = w.Shared != null && w.Shared.Craft != null && !carried && !engaged && !wild && !hearth;
        // Craft taking the action is recorded in hearth, so the rest of the method treats it the
        // same as a hearth claim.
        if (crafted && Craft.Act(sim, action, sp)) hearth = true;
        bool free = !carried && !engaged && !wild && !hearth;
        switch (action)
        {
            // Rest is offered to hearth, then wilds, then craft (RestWhy 1, 2, 3). If none takes
            // it, the plain rest stimulus fires and RestWhy is 5 when another system claimed the
            // tick, else 4.
            case 0:
                bool rested = hearthed && !hearth && Hearth.Rest(sim, sp);
                if (rested) sim.RestWhy = 1;
                if (!rested && wilded && !wild && !hearth) { rested = Wilds.Rest(sim, sp); if (rested) sim.RestWhy = 2; }
                if (!rested && crafted && !hearth) { rested = Craft.Rest(sim, sp); if (rested) sim.RestWhy = 3; }
                if (!rested) { BiochemStep.FireStim(sim, 6, 9.0, 0); sim.RestWhy = engaged || wild || hearth ? (byte)5 : (byte)4; }
                break;
            case 1:
                if (free) Approach2D(sim, w, tgt, sp);
                break;
            case 2:
                if (free) if (sim.Form == null || !Contest.RetreatFrom(sim, sp)) Retreat2D(sim, w, tgt, sp);
                break;
            case 3:
                // A positive walk speed lets Eat2D walk to food and is given only when wilds
                // exist; -1 limits it to food already in reach.
                if (free) Eat2D(sim, w, att, wilded ? sp : -1.0);
                break;
            case 4:
                if (free) Play2D(sim, w, att, sp);
                break;
            case 5:
                // Action 5 raises SocialContact by 12, capped at 255, even when the body is
                // carried or engaged. Calling needs neither; talking needs only that it is not
                // carried.
                BiochemStep.FireStim(sim, 8, 6.0, 0);
                sim.SocialContact = Math.Min(255.0, sim.SocialContact + 12.0);
                if (w.Shared != null && !carried && !engaged) World2DPlay.Call(sim);
                if (w.Shared != null && !carried) World2DKin.Talk(sim);
                break;
            case 6:
                if (w.Shared != null && free) Link.Court(sim, sp);
                break;
            case 7:
                if (w.Shared != null && free) Link.Tend(sim, sp);
                break;
            case 8:
                if (w.Shared != null && free) Body.Drink(sim, sp);
                break;
            case 9:
                if (w.Shared != null && free) MindBehave.Groom(sim, sp);
                break;
            case 10:
                if (w.Shared != null && free && sim.Form != null) Contest.Display(sim, sp);
                break;
            default:
                // Action numbers above 10 go to B22Hooks when the body is free; negative numbers
                // fall through and do nothing.
                if (action > 10 && w.Shared != null && free)
                    B22Hooks.Act(sim, action, sp);
                break;
        }
        if (carried) return;                                   // a carried body wills, it does not walk
        if (engaged) return;
        if (wild) return;
        if (hearth) return;
        // From here on only a free body continues: delivering a carried item, then building or
        // cairn absorption, then nest gathering.
        World2DCarry.Arrive(sim);
        if (World2DBuild.Structured(sim)) World2DBuild.StepBuild(sim);
        else
        {
            double absd = AbsorbCairn2D(sim);
            if (absd > 0)
            {
                // The stimulus grows with the development value: absd 0.5 gives 12 + 12 = 24.
                BiochemStep.FireStim(sim, 1, 12 + 24 * absd, 0);
                BiochemStep.FireStim(sim, 17, 90.0, 0);
                World2DSoc.Credit(sim, 16, absd, 1);
                WorldStep.Milestone(sim, ref sim.DidBuild, "first time building something");
            }
        }
        if (GatherNest2D(sim, out int nkind, out double ndev))
        {
            BiochemStep.FireStim(sim, 1, 8 + 24 * ndev, 0);
            BiochemStep.FireStim(sim, 18, 90.0, 0);
            World2DSoc.Credit(sim, nkind, ndev, 1);
            WorldStep.Milestone(sim, ref sim.DidNest, "first time arranging its nest");
        }
    }

    // The nearest ingestible objects by walking cost, then a spot beside one of
    // them the body can stand on and reach.
    internal static Target ReachableMeal(Sim sim, World world, out double sx, out double sy)
    {
        // sx and sy are 0 when null is returned; otherwise they hold the standing spot, which may
        // differ from the returned target's object position.
        sx = sy = 0;
        var v = world.Shared;
        if (v == null) return null;
        var objs = world.Objects;
        int held = world.HeldIdx();
        int offered = OfferedIdx(sim);
        // Walking-distance field from the navigator; when it is null, straight distance in units
        // is used instead.
        ushort[] field = World2DNav.FieldFrom(world);
        // Size of one cell of the 64-wide field in world units, turning a cell count into a cost
        // comparable with straight distance.
        double cellU = world.Span / 64.0;
        int[] cand = new int[MEAL_CANDIDATES];
        double[] cost = new double[MEAL_CANDIDATES];
        int count = 0;
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (o == null || !o.Present || o.Carried) continue;
            // The held object is skipped unless it is the one being offered to this body.
            if (i == held && i != offered) continue;
            var info = Info(o.Kind);
            if (info == null || !info.Ingestible || !WorldStep.Reachable(sim, o.Kind)) continue;
            double c;
            if (field != null)
            {
                int cells = World2DNav.WayCells(field, o.X, o.Y);
                // Unreachable objects (MaxValue on the field) are dropped and never become
                // candidates.
                if (cells == ushort.MaxValue) continue;
                c = cells * cellU;
            }
            else c = World2D.DistU(world.Span, world.X, world.Y, o.X, o.Y);
            // Strong food gets an 8-unit discount, so it beats plain food that is up to 8 units
            // nearer.
            if (Norvanor.KindStim(o.Kind, 0) >= 50) c -= 8.0;
            // Insertion sort keeping the cheapest MEAL_CANDIDATES in ascending cost. Costs [3, 5,
            // 9] with a new 4 become [3, 4, 5, 9]. When the list is full, a cost no better than
            // the last is dropped; otherwise it overwrites the last slot and bubbles down.
            if (count == MEAL_CANDIDATES && c >= cost[count - 1]) continue;
            int p = count < MEAL_CANDIDATES ? count++ : count - 1;
            for (; p > 0 && cost[p - 1] > c; p--) { cost[p] = cost[p - 1]; cand[p] = cand[p - 1]; }
            cost[p] = c; cand[p] = i;
        }
        // The hearth enclosure the body is inside, or -1; standing spots inside any other
        // enclosure are refused.
        int inside = v.Hearth != null ? Hearth.InsideIndex(v, world.X, world.Y) : -1;
        for (int r = 0; r < count; r++)
        {
            var o = objs[cand[r]];
            // The food's own position is used as the standing spot when it is standable and
            // reachable.
            if (StandOk(v, inside, o.X, o.Y) && (field == null || World2DNav.WayCells(field, o.X, o.Y) != ushort.MaxValue))
            {
                sx = o.X; sy = o.Y;
                return TargetTo(world, cand[r], o);
            }
            // Otherwise, for each ring from smallest out, the reachable standable point of sixteen
            // that is nearest the body wins. The first ring with any hit ends the search for that
            // food, and cheaper foods are tried first.
            for (int ring = 0; ring < STAND_RINGS.Length; ring++)
            {
                double best = double.MaxValue, bx = 0, by = 0;
                double rad = STAND_RINGS[ring] / world.Span;
                for (int k = 0; k < 16; k++)
                {
                    double x = o.X + Hearth.DX16[k] * rad;
                    double y = o.Y + Hearth.DY16[k] * rad;
                    if (!StandOk(v, inside, x, y)) continue;
                    if (field != null && World2DNav.WayCells(field, x, y) == ushort.MaxValue) continue;
                    double d = World2D.DistU(world.Span, world.X, world.Y, x, y);
                    if (d < best) { best = d; bx = x; by = y; }
                }
                if (best < double.MaxValue)
                {
                    sx = bx; sy = by;
                    return TargetTo(world, cand[r], o);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Refuses points within 0.02 of the edge and points the foot map does not open. A point inside
    /// a hearth enclosure is refused unless it is enclosure hm; with hm -1, any enclosure refuses.
    /// </summary>
    private static bool StandOk(ValeShared v, int hm, double x, double y)
    {
        if (x < 0.02 || x > 0.98 || y < 0.02 || y > 0.98) return false;
        if (!World2DFoot.OpenFor(v, x, y)) return false;
        if (v.Hearth != null)
        {
            int inside = Hearth.InsideIndex(v, x, y);
            if (inside >= 0 && inside != hm) return false;
        }
        return true;
    }

    private static Target EdibleTarget2D(Sim sim, World world, Target att, int held, int offered)
    {
        // The attended object is kept only when it is ingestible and is not the held object,
        // unless that object is on offer.
        Target t = att != null && (att.Idx != held || att.Idx == offered)
            && att.Kind >= 0 && att.Kind < Norvanor.KIND_INFO.Length && Norvanor.KIND_INFO[att.Kind].Ingestible ? att : null;
        if (t == null)
        {
            // Otherwise the nearest ingestible object is taken, with the offered held object
            // allowed, but only if this sim can reach its kind.
            var n = NearestIngestible2D(world, offered);
            if (n != null && WorldStep.Reachable(sim, n.Kind)) t = n;
        }
        return t;
    }

    private static Target MealInReach2D(Sim sim, World world, Target att)
    {
        int held = world.HeldIdx();
        int offered = OfferedIdx(sim);
        Target t = EdibleTarget2D(sim, world, att, held, offered);
        // In reach means within 0.07 of brain distance (about 4.45 units on level ground) and with
        // Fresh at 0. PlaceAt2D gives new objects Fresh 12, and StepObjects2D counts it down.
        if (t == null || !(t.Dist < 0.07) || world.Objects[t.Idx].Fresh > 0) return null;
        return t;
    }

    /// <summary>
    /// A priority cascade where each branch records its reason in ApproachWhy and ends the tick.
    /// The order is eat in reach, build pickup, carry, play, wilds, hearth, craft, vivarium meal,
    /// smell, deliver, home, hand, social, comfort, mark, paint, fetch and build, then plain
    /// approach to the target.
    /// </summary>
    private static void Approach2D(Sim sim, World world, Target tgt, double sp)
    {
        sim.ApproachWhy = WHY_NONE;
        if (world.Shared != null && sim.Chem[16] >= APPROACH_EATS)
        {
            var meal = MealInReach2D(sim, world, tgt);
            if (meal != null)
            {
                sim.ApproachWhy = WHY_FORAGE;
                Eat2D(sim, world, meal, -1.0);
                return;
            }
        }
        // A build pickup is skipped while the hearth is building the body's own place or craft is
        // making something now.
        if (World2DBuild.Structured(sim)
            && (world.Shared == null || world.Shared.Hearth == null || !Hearth.BuildsOwn(sim))
            && (world.Shared == null || world.Shared.Craft == null || !Craft.MakesNow(sim)))
        {
            int pick = World2DBuild.PickableNear(sim);
            if (pick >= 0 && World2DBuild.PickUp(sim, pick))
            {
                sim.ApproachWhy = WHY_BUILD_PICK;
                return;
            }
        }
        if (world.Shared != null && World2DCarry.TryPick(sim, tgt)) { sim.ApproachWhy = WHY_CARRY; return; }
        if (world.Shared != null && World2DPlay.Approach(sim, sp)) { sim.ApproachWhy = WHY_PLAY; return; }
        if (world.Shared != null && world.Shared.Wilds != null && Wilds.Approach(sim, tgt, sp)) { sim.ApproachWhy = WHY_WILDS; return; }
        if (world.Shared != null && world.Shared.Hearth != null && Hearth.Approach(sim, tgt, sp)) { sim.ApproachWhy = WHY_HEARTH; return; }
        if (world.Shared != null && world.Shared.Craft != null && Craft.Approach(sim, tgt, sp)) { sim.ApproachWhy = WHY_CRAFT; return; }

        bool vivarium = world.Shared != null && world.Shared.Vivarium;
        // The vivarium meal search runs only when the body carries nothing and Chem[16] has
        // reached APPROACH_EATS.
        if (vivarium && sim.Soc.CarryIdx < 0 && sim.Chem[16] >= APPROACH_EATS)
        {
            Target meal = ReachableMeal(sim, world, out double standX, out double standY);
            if (meal != null)
            {
                // A meal already in reach is eaten at once; otherwise the body walks to the
                // standing spot, with the heading as fallback when it is already there.
                if (meal.Dist < 0.07 && world.Objects[meal.Idx].Fresh <= 0)
                {
                    sim.ApproachWhy = WHY_FORAGE;
                    Eat2D(sim, world, meal, -1.0);
                    return;
                }
                double mx, my;
                if (!World2D.Unit(standX - world.X, standY - world.Y, out mx, out my)) { mx = world.Hx; my = world.Hy; }
                sim.ApproachWhy = WHY_MEAL;
                SteerTo(sim, world, standX, standY, mx, my, sp);
                return;
            }
        }

        // When hungry, home and social pulls are turned off; the smell pull is not, so a hungry
        // body can still follow food scent.
        bool hungry = vivarium && sim.Chem[16] >= PULLS_YIELD;
        bool smell = SmellPull2D(sim, out double smx, out double smy);
        bool home = HomePull2D(sim, out double hx, out double hy) && !hungry;
        bool hand = HandPull2D(sim, out double hdx, out double hdy);
        // Most pulls apply only when the target is beyond 0.07 of brain distance, or there is
        // none. Delivering a carried item ignores this.
        bool far = tgt == null || tgt.Dist >= 0.07;
        double gx, gy;
        if (smell && far)
        {
            sim.ApproachWhy = WHY_SMELL;
            SteerGrad2D(sim, world, smx, smy, sp);
            return;
        }
        if (sim.Soc.CarryIdx >= 0 && World2DCarry.DeliverPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_DELIVER;
            World2D.Unit(gx - world.X, gy - world.Y, out double ux, out double uy);
            SteerTo(sim, world, gx, gy, ux, uy, sp);
            return;
        }
        if (home && far)
        {
            sim.ApproachWhy = WHY_HOME;
            // The home pull walks to the home cell's centre; HomeSteps counts each tick spent on
            // this pull.
            SteerTo(sim, world, World2D.CellX(world.Home), World2D.CellY(world.Home), hx, hy, sp);
            sim.HomeSteps++;
            return;
        }
        if (hand && far)
        {
            sim.ApproachWhy = WHY_HAND;
            SteerTo(sim, world, sim.HandX.Value, sim.HandY.Value, hdx, hdy, sp);
            return;
        }
        if (far && !hungry && SocialPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_SOCIAL;
            // SocialTarget repeats SocialPull2D's choice, friend first and then nearest neighbour,
            // so the index matches the pull that just returned true.
            int other = SocialTarget(sim);
            var s = world.Shared.Snap[other];
            SteerMove2D(sim, world, s.X, s.Y, gx, gy, sp);
            return;
        }
        if (far && ComfortPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_COMFORT;
            SteerGrad2D(sim, world, gx, gy, sp);
            return;
        }
        if (far && MarkPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_MARK;
            var hit = MarkTarget2D(sim);
            var mark = world.Marks[hit.Idx];
            SteerTo(sim, world, mark.X, mark.Y, gx, gy, sp);
            return;
        }
        if (far && PaintPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_PAINT;
            SteerGrad2D(sim, world, gx, gy, sp);
            return;
        }
        if (far && World2DBuild.FetchPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_FETCH;
            World2D.Unit(gx - world.X, gy - world.Y, out double fx, out double fy);
            SteerTo(sim, world, gx, gy, fx, fy, sp);
            return;
        }
        if (far && BuildPull2D(sim, out gx, out gy))
        {
            sim.ApproachWhy = WHY_BUILD;
            SteerGrad2D(sim, world, gx, gy, sp);
            return;
        }
        // With no pull active, the body walks to the target and pushes it once it is in reach and
        // no longer fresh. Pushing a material or treasure also gives a stimulus and social credit.
        if (tgt != null)
        {
            sim.ApproachWhy = WHY_TARGET;
            var o = world.Objects[tgt.Idx];
            SteerTo(sim, world, o.X, o.Y, tgt.Dx, tgt.Dy, sp);
            if (tgt.Dist < 0.07 && world.Objects[tgt.Idx].Fresh <= 0)
            {
                PushObject2D(sim, tgt.Idx);
                if (WorldStep.IsMaterial(tgt.Kind) || WorldStep.IsTreasure(tgt.Kind))
                {
                    BiochemStep.FireStim(sim, 1, 8.0, 0);
                    World2DSoc.Credit(sim, tgt.Kind, 0, 1);
                }
            }
        }
    }

    /// <summary>
    /// Needs Chem[20] at least 60 and Chem[19] below 110. A friend pulls at any range; otherwise
    /// the nearest same-level neighbour pulls only between 3.4 and 20 units, so one at 10 units
    /// pulls and one at 3 does not.
    /// </summary>
    public static bool SocialPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        var w = sim.World;
        if (w == null || w.Shared == null) return false;
        var ch = sim.Chem;
        if (ch[20] < 60) return false;
        if (ch[19] >= 110) return false;
        int friend = World2DKin.FriendTarget(sim);
        if (friend >= 0)
        {
            var f = w.Shared.Snap[friend];
            return World2D.Unit(f.X - w.X, f.Y - w.Y, out dx, out dy);
        }
        int n = NearestNeighbour(sim, out double d);
        if (n < 0 || !(d < 20.0) || d <= 3.4) return false;
        var s = w.Shared.Snap[n];
        return World2D.Unit(s.X - w.X, s.Y - w.Y, out dx, out dy);
    }

    /// <summary>
    /// Call only after SocialPull2D has returned true; alone it may return -1 when no neighbour
    /// exists.
    /// </summary>
    private static int SocialTarget(Sim sim)
    {
        int friend = World2DKin.FriendTarget(sim);
        if (friend >= 0) return friend;
        return NearestNeighbour(sim, out double d);
    }

    /// <summary>
    /// Drops a carried item first when Chem[19] is 90 or more. It then flees the target, or else an
    /// active hand when Chem[19] is 90 or more. With no target and no hand it flees a neighbour
    /// within 3.4 units only at Chem[19] 110 or more. Move2D normalises the raw offsets.
    /// </summary>
    private static void Retreat2D(Sim sim, World world, Target tgt, double sp)
    {
        var ch = sim.Chem;
        if (sim.Soc.CarryIdx >= 0 && ch[19] >= 90) World2DBuild.Drop(sim);
        if (tgt != null)
        {
            Move2D(sim, world, -tgt.Dx, -tgt.Dy, sp);
            return;
        }
        if (HandActive2D(sim) && ch[19] >= 90)
        {
            Move2D(sim, world, world.X - sim.HandX.Value, world.Y - sim.HandY.Value, sp);
            return;
        }
        if (ch[19] >= 110)
        {
            int n = NearestNeighbour(sim, out double d);
            if (n >= 0 && d < 3.4)
            {
                var s = world.Shared.Snap[n];
                Move2D(sim, world, world.X - s.X, world.Y - s.Y, sp);
            }
        }
    }

    /// <summary>
    /// EatWhy records the outcome: 1 nothing done, 2 walking to food, 3 buried instead, 4 eaten, 5
    /// refused by the gut.
    /// </summary>
    private static void Eat2D(Sim sim, World world, Target att, double walkSp)
    {
        int held = world.HeldIdx();
        int offered = OfferedIdx(sim);
        Target t = EdibleTarget2D(sim, world, att, held, offered);
        sim.EatWhy = 1;
        double sx = 0, sy = 0;
        Target meal = null;
        // In a vivarium with walking allowed, a reachable meal is searched for whenever the
        // current target cannot be eaten now.
        if (walkSp > 0 && world.Shared != null && world.Shared.Vivarium
            && (t == null || !(t.Dist < 0.07) || world.Objects[t.Idx].Fresh > 0))
        {
            meal = ReachableMeal(sim, world, out sx, out sy);
            // A searched meal already in reach replaces the target and clears meal, so the code
            // below eats it instead of walking.
            if (meal != null && meal.Dist < 0.07 && world.Objects[meal.Idx].Fresh <= 0)
            {
                t = meal;
                meal = null;
            }
        }
        if (t == null || !(t.Dist < 0.07) || world.Objects[t.Idx].Fresh > 0)
        {
            if (meal != null)
            {
                sim.EatWhy = 2;
                SteerToward(sim, world, sx, sy, walkSp);
                return;
            }
            // With no searched meal, the body walks straight at a distant target, but only if
            // walking is allowed; a fresh target in reach is simply waited on.
            if (walkSp > 0 && t != null && !(t.Dist < 0.07))
            {
                sim.EatWhy = 2;
                var far = world.Objects[t.Idx];
                SteerToward(sim, world, far.X, far.Y, walkSp);
            }
            return;
        }
        // Wilds may bury the food instead of the body eating it; burying uses up the tick.
        if (world.Shared != null && world.Shared.Wilds != null && Wilds.TryBury(sim, t.Idx))
        {
            sim.EatWhy = 3;
            return;
        }
        sim.EatWhy = 4;
        var o = world.Objects[t.Idx];
        var info = Info(o.Kind);
        if (info == null) return;
        if (Body.GutRefuses(sim, info))
        {
            sim.EatWhy = 5;
            return;
        }
        // Each entry is a stimulus number and amount. Stimulus 5 carries the object's agent, and
        // stimulus 2 also fires stimulus 3 at 70% and adds half the amount to Injury, capped at
        // 255. Amount 40 gives 28 and +20 injury; the wound uses only the actual rise after the
        // cap.
        int[][] stims = info.Stims;
        for (int i = 0; i < stims.Length; i++)
        {
            int st = stims[i][0];
            double amt = stims[i][1];
            int agent = st == 5 ? WorldStep.AgOfObject(sim, t.Idx, o) : 0;
            BiochemStep.FireStim(sim, st, amt, agent);
            if (st == 2)
            {
                BiochemStep.FireStim(sim, 3, amt * 0.7, 0);
                double before = sim.Injury;
                sim.Injury = Math.Min(255.0, sim.Injury + amt * 0.5);
                if (sim.Form != null) FormScars.Wound(sim, sim.Injury - before, -1);
            }
            if (st == 0) WorldStep.Milestone(sim, ref sim.DidEat, "first meal");
            else if (st == 4) WorldStep.Milestone(sim, ref sim.DidHeal, "first time something healed it");
            else if (st == 5) WorldStep.Milestone(sim, ref sim.DidCatch, "first time something made it ill");
            else if (st == 2) WorldStep.Milestone(sim, ref sim.DidHurt, "first time something hurt");
        }
        // Credit, measurement and seed passing use the object before Consume2D hides it or winds
        // it up.
        World2DSoc.Credit(sim, o.Kind, 0, 3);
        if (Measure.On) Measure.Ate(sim, o.Kind);
        if (world.Shared != null && world.Shared.Vivarium) Wilds.PassSeed(world.Shared, sim, o);
        Consume2D(world, t.Idx);
        if (sim.Body != null && world.Shared != null) sim.Body.Immune.AteTick = world.Shared.Tick;
        // Eating the held object releases it and clears any offer, so it is not treated as held
        // afterwards.
        if (held >= 0 && t.Idx == held)
        {
            SetHeld(world, -1);
            ClearOffer(sim);
        }
    }

    private static void Play2D(Sim sim, World world, Target att, double sp)
    {
        int held = world.HeldIdx();
        int offered = OfferedIdx(sim);
        // The attended object is used if playable and not held (or on offer); otherwise the
        // nearest object of kind 1.
        Target t = att != null && (att.Idx != held || att.Idx == offered)
            && att.Kind >= 0 && att.Kind < Norvanor.KIND_INFO.Length && Norvanor.KIND_INFO[att.Kind].Playable ? att : Nearest2D(world, 1);
        // An offered held object in reach is taken: it is set at the body's spot with no velocity,
        // released, the offer cleared, and the target rebuilt from its new position.
        if (t != null && held >= 0 && t.Idx == held && t.Idx == offered && t.Dist < 0.07 && world.Objects[t.Idx].Fresh <= 0)
        {
            var given = world.Objects[t.Idx];
            given.X = world.X; given.Y = world.Y;
            given.Vx = 0; given.Vy = 0;
            SetHeld(world, -1);
            ClearOffer(sim);
            held = -1;
            t = TargetTo(world, t.Idx, given);
        }
        // With nothing usable in reach, wilds may give the body a ride; otherwise nothing happens.
        if (t == null || t.Idx == held || !(t.Dist < 0.07) || world.Objects[t.Idx].Fresh > 0)
        {
            if (world.Shared != null && world.Shared.Wilds != null) Wilds.PlayRide(sim, sp);
            return;
        }
        PushObject2D(sim, t.Idx);
        var o = world.Objects[t.Idx];
        var info = Info(o.Kind);
        int[][] stims = info != null ? info.Stims : new int[0][];
        // Every play stimulus is scaled by the object's wind scale, so an object that was just
        // used fires less.
        double wind = WorldStep.WindScale(o);
        for (int k = 0; k < stims.Length; k++)
            BiochemStep.FireStim(sim, stims[k][0], stims[k][1] * wind, 0);
        bool dispensed = false;
        // A dispenser gives food only when its Wind is below 128, and in a vivarium only when the
        // vivarium is operated. The food is placed as kind 0, fresh, on the body's side of the
        // dispenser.
        if (o.Persist && info != null && info.Name == "dispenser" && o.Wind < 128
            && (world.Shared == null || !world.Shared.Vivarium || world.Shared.Operated))
        {
            double ox, oy;
            if (!World2D.Unit(world.X - o.X, world.Y - o.Y, out ox, out oy)) { ox = 1; oy = 0; }
            double off = 5.727272727272727 / world.Span;
            if (PlaceAt2D(sim, 0, o.X + ox * off, o.Y + oy * off, false, true))
            {
                sim.Dispensed++;
                dispensed = true;
                WorldStep.Milestone(sim, ref sim.DidDispense, "it made the machine give up a meal");
            }
        }
        double stroke = 0;
        if (o.Kind == 12)
        {
            stroke = WorldStep.PaintStroke(sim, o);
            BiochemStep.FireStim(sim, 1, 24.0 * stroke * wind, 0);
            WorldStep.Milestone(sim, ref sim.DidMake, "first time making something");
        }
        double valence = WorldStep.CreditValence(sim, o.Kind, stroke);
        // A successful dispense is witnessed as at least 0.6, whatever the valence was.
        World2DSoc.Witness(sim, 4, o.Kind, dispensed ? Math.Max(valence, 0.6) : valence);
        Consume2D(world, t.Idx);
        WorldStep.Milestone(sim, ref sim.DidPlay, "first time playing");
    }

    /// <summary>
    /// A persistent object stays and gains 90 Wind, capped at 255; StepObjects2D decays Wind by
    /// 0.9985 per tick. From Wind 0 one use gives 90, still below the dispenser's 128 limit, but a
    /// second use soon after gives 180 and blocks it.
    /// </summary>
    public static void Consume2D(World world, int idx)
    {
        var o = world.Objects[idx];
        if (o.Persist)
        {
            double wind = o.Wind + 90;
            o.Wind = wind > 255 ? 255 : wind;
            return;
        }
        // Other objects vanish. Founders, pantry items, materials and treasures get Ttl 150 and
        // come back at a random spot after 150 object steps. Ttl -1 means the object never returns
        // on its own.
        o.Present = false;
        o.Ttl = idx < World2D.FoundersOf(world) || o.Pantry || WorldStep.IsMaterial(o.Kind) || WorldStep.IsTreasure(o.Kind) ? 150 : -1;
        // Wild objects and, in a vivarium, ingestible objects are never respawned by the
        // countdown.
        if (o.Ttl >= 0 && world.Shared != null && world.Shared.Wilds != null && Wilds.IsWild(world.Shared, idx)) o.Ttl = -1;
        if (o.Ttl >= 0 && world.Shared != null && world.Shared.Vivarium && o.Kind >= 0 && o.Kind < Norvanor.KIND_INFO.Length && Norvanor.KIND_INFO[o.Kind].Ingestible) o.Ttl = -1;
    }

    /// <summary>
    /// Refuses the held object, absent or locked objects, and any push within 24 bio ticks of the
    /// last. The push goes from the body through the object, unless a material or treasure further
    /// than 2.6 units from where it belongs is redirected toward a wanting structure, the nearest
    /// kind-16 object, or home.
    /// </summary>
    public static bool PushObject2D(Sim sim, int idx)
    {
        var w = sim.World;
        if (w == null) return false;
        if (idx < 0 || idx >= w.Objects.Count) return false;
        if (idx == HeldRaw(w)) return false;
        var o = w.Objects[idx];
        if (o == null || !o.Present) return false;
        if (o.Locked) return false;
        if (sim.Clocks.Bio - (sim.LastPushT.HasValue ? sim.LastPushT.Value : -1e9) < 24) return false;
        double dx, dy;
        if (!World2D.Unit(o.X - w.X, o.Y - w.Y, out dx, out dy)) { dx = w.Hx; dy = w.Hy; }
        double ax, ay;
        if (WorldStep.IsMaterial(o.Kind))
        {
            if (World2DBuild.Structured(sim))
            {
                int si = World2DBuild.NearestWanting(w.Shared, o.X, o.Y, o.Kind, out double sd);
                if (si >= 0 && sd > 2.6)
                {
                    var st = w.Shared.Structures[si];
                    if (World2D.Unit(st.X - o.X, st.Y - o.Y, out ax, out ay)) { dx = ax; dy = ay; }
                }
            }
            else
            {
                var cairn = Nearest2D(w, 16);
                if (cairn != null)
                {
                    var c = w.Objects[cairn.Idx];
                    if (World2D.DistU(w.Span, o.X, o.Y, c.X, c.Y) > 2.6 && World2D.Unit(c.X - o.X, c.Y - o.Y, out ax, out ay)) { dx = ax; dy = ay; }
                }
            }
        }
        else if (WorldStep.IsTreasure(o.Kind) && w.Home >= 0)
        {
            double hx = World2D.CellX(w.Home), hy = World2D.CellY(w.Home);
            if (World2D.DistU(w.Span, o.X, o.Y, hx, hy) > 2.6 && World2D.Unit(hx - o.X, hy - o.Y, out ax, out ay)) { dx = ax; dy = ay; }
        }
        var info = Info(o.Kind);
        double mass = info != null && info.Mass > 0 ? info.Mass : 1;
        // The kick is 0.26 units per push divided by mass, and speed is capped at 1.5 kicks per
        // mass. With Span 44 and mass 1 the kick is about 0.0059 and the cap about 0.0089, so a
        // second push in the same direction before the object slows (0.0118) is scaled back to
        // 0.0089.
        double kick = 0.26 / w.Span;
        double cap = 1.5 * kick / mass;
        double vx = o.Vx + dx * (kick / mass);
        double vy = o.Vy + dy * (kick / mass);
        double speed = Math.Sqrt(vx * vx + vy * vy);
        if (speed > cap)
        {
            double s = cap / speed;
            vx *= s; vy *= s;
            speed = Math.Sqrt(vx * vx + vy * vy);
        }
        // An absolute cap of 0.05 world fractions per tick holds whatever the mass or Span.
        if (speed > 0.05)
        {
            double s = 0.05 / speed;
            vx *= s; vy *= s;
        }
        o.Vx = vx; o.Vy = vy;
        sim.LastPushT = sim.Clocks.Bio;
        sim.Pushes++;
        if (!sim.DidPush)
        {
            sim.DidPush = true;
            WorldStep.LogLife(sim, "milestone", "the first time it moved something");
        }
        return true;
    }

    /// <summary>
    /// Ids come from the shared counter when there is a shared world, else from this world's own;
    /// pre-increment makes each id one past the last issued.
    /// </summary>
    private static int NextObjectId(World w)
    {
        if (w.Shared != null) return ++w.Shared.NextId;
        return ++w.NextId;
    }

    /// <summary>
    /// Only kinds 0 to 19 are placed. A non-finite coordinate becomes 0.5 and the spot is clamped
    /// to 0.05 to 0.95, then moved to an open cell and a spot the foot map fits.
    /// </summary>
    public static bool PlaceAt2D(Sim sim, int kind, double x, double y, bool persist, bool fresh)
    {
        if (sim == null || !sim.Alive || sim.World == null) return false;
        if (kind < 0 || kind >= 20) return false;
        var w = sim.World;
        if (!Js.IsFinite(x)) x = 0.5;
        if (!Js.IsFinite(y)) y = 0.5;
        if (x < 0.05) x = 0.05; else if (x > 0.95) x = 0.95;
        if (y < 0.05) y = 0.05; else if (y > 0.95) y = 0.95;
        World2D.SnapOpen(World2D.GridOf(w), ref x, ref y);
        if (w.Shared != null) World2DFoot.ThingAt(w.Shared, kind, -1, ref x, ref y);
        var info = Norvanor.KIND_INFO[kind];
        bool persistent = persist || info.Persist;
        int freshT = fresh ? 12 : 0;
        var objs = w.Objects;
        // A free slot is reused when it lies past the founders, is not present, has no respawn
        // pending (Ttl below 0) and is not carried; founder slots are never reused.
        for (int i = World2D.FoundersOf(w); i < objs.Count; i++)
        {
            var o = objs[i];
            if (o.Present || o.Ttl >= 0 || o.Carried) continue;
            o.Kind = kind;
            o.X = x; o.Y = y;
            o.Present = true;
            o.Ttl = 0;
            o.Vx = 0; o.Vy = 0;
            o.Wind = 0;
            o.Persist = persistent;
            o.Fresh = freshT;
            o.Locked = false;
            o.Pantry = false;
            o.Id = NextObjectId(w);
            Placed(sim);
            return true;
        }
        // With no free slot, a new object is appended only below the world's object limit; at the
        // limit, placement fails and returns false.
        if (objs.Count >= World2DBuild.MaxObjects(w)) return false;
        objs.Add(new WorldObject
        {
            Kind = kind, X = x, Y = y, Present = true, Ttl = 0, Vx = 0, Vy = 0, Wind = 0,
            Persist = persistent, Fresh = freshT, Locked = false, Id = NextObjectId(w)
        });
        Placed(sim);
        return true;
    }

    // Where a body set down at (x, y) actually lands: the spot itself if it is
    // standable and clear, else the nearest such cell.
    public static void Landing2D(Sim sim, ref double x, ref double y)
    {
        // The spot is kept if it is standable and no other ground-level resident is within two
        // units.
        var w = sim.World;
        byte[] grid = World2D.GridOf(w);
        var v = w.Shared;
        if ((v != null ? World2DFoot.FootOk(v, x, y) : World2D.IsOpen(grid, x, y)) && Clear2D(sim, x, y)) return;
        if (v != null)
        {
            // Searches the 7-by-7 block of cells of the 64-wide grid around the spot, skipping the
            // outer ring of cells, and takes the free cell whose centre is nearest by squared
            // distance.
            const int n = 64;
            const int r = 3;
            int cx = World2D.Idx(x, n), cy = World2D.Idx(y, n);
            int best = -1;
            double bestD = double.MaxValue;
            for (int row = Math.Max(1, cy - r); row <= Math.Min(n - 2, cy + r); row++)
                for (int col = Math.Max(1, cx - r); col <= Math.Min(n - 2, cx + r); col++)
                {
                    // The grid test applies only when the grid has exactly 64×64 cells; otherwise
                    // only the foot map and clearance decide.
                    if (grid != null && grid.Length == n * n && grid[row * n + col] != 0) continue;
                    double px = (col + 0.5) / n, py = (row + 0.5) / n;
                    if (!World2DFoot.FootOk(v, px, py) || !Clear2D(sim, px, py)) continue;
                    double ddx = px - x, ddy = py - y;
                    double d2 = ddx * ddx + ddy * ddy;
                    if (d2 < bestD) { bestD = d2; best = row * n + col; }
                }
            if (best >= 0)
            {
                x = (best % n + 0.5) / n;
                y = (best / n + 0.5) / n;
                return;
            }
            // If the local block has nothing, the whole grid is scanned, but only when a 64×64
            // grid exists and the foot map has any entries.
            if (grid != null && grid.Length == n * n && World2DFoot.Count(v) > 0)
            {
                for (int row = 1; row < n - 1; row++)
                    for (int col = 1; col < n - 1; col++)
                    {
                        if (grid[row * n + col] != 0) continue;
                        double px = (col + 0.5) / n, py = (row + 0.5) / n;
                        double ddx = px - x, ddy = py - y;
                        double d2 = ddx * ddx + ddy * ddy;
                        if (d2 < bestD && World2DFoot.FootOk(v, px, py) && Clear2D(sim, px, py)) { bestD = d2; best = row * n + col; }
                    }
                if (best >= 0)
                {
                    x = (best % n + 0.5) / n;
                    y = (best / n + 0.5) / n;
                    return;
                }
            }
            // Last the foot map's own snap is tried, and without a shared world only the open-cell
            // snap runs.
            if (World2DFoot.SnapFoot(v, ref x, ref y)) return;
        }
        World2D.SnapOpen(grid, ref x, ref y);
    }

    /// <summary>
    /// Clearance means no other resident on the ground and not carried within two units; residents
    /// on decks do not block a ground spot.
    /// </summary>
    private static bool Clear2D(Sim sim, double x, double y)
    {
        var w = sim.World;
        var v = w.Shared;
        if (v == null) return true;
        for (int i = 0; i < v.Residents.Count; i++)
        {
            var other = v.Residents[i];
            if (other != null && !ReferenceEquals(other, sim) && other.World != null && !other.World.Carried && other.World.Lv == 0
                && World2D.DistU(w.Span, x, y, other.World.X, other.World.Y) < 2.0) return false;
        }
        return true;
    }

    /// <summary>
    /// Logs only the first placement of this sim's life.
    /// </summary>
    private static void Placed(Sim sim)
    {
        if (sim.DidPlace) return;
        sim.DidPlace = true;
        if (sim.LifeLog != null)
            sim.LifeLog.Add(new LifeLogEntry { T = sim.Clocks.Bio, Kind = null, Note = "something new appeared" });
    }

    /// <summary>
    /// The life log stops growing at 512 entries; later milestones are dropped.
    /// </summary>
    private static void LogMilestone(Sim sim, long t, string note)
    {
        if (sim.LifeLog != null && sim.LifeLog.Count < 512)
            sim.LifeLog.Add(new LifeLogEntry { T = t, Kind = "milestone", Note = note });
    }

    /// <summary>
    /// Needs the cairn counts, fewer than 80 absorbed, and the body within 3.4 units of the nearest
    /// kind-16 object. The material nearest that object within 2.6 units, other than the held one,
    /// is taken. The return is the development value, or 0 when nothing is taken.
    /// </summary>
    public static double AbsorbCairn2D(Sim sim)
    {
        var w = sim.World;
        if (w == null || w.CairnComp == null) return 0;
        if (w.CairnN >= 80) return 0;
        var cairn = Nearest2D(w, 16);
        if (cairn == null) return 0;
        var c = w.Objects[cairn.Idx];
        if (World2D.DistU(w.Span, w.X, w.Y, c.X, c.Y) > 3.4) return 0;
        int pick = -1;
        int held = HeldRaw(w);
        double bestD = 2.6;
        for (int i = 0; i < w.Objects.Count; i++)
        {
            var o = w.Objects[i];
            if (!o.Present || i == held || !WorldStep.IsMaterial(o.Kind)) continue;
            double d = World2D.DistU(w.Span, o.X, o.Y, c.X, c.Y);
            if (d < bestD) { bestD = d; pick = i; }
        }
        if (pick < 0) return 0;
        // The material's slot is its kind minus 13, so kind 14 is slot 1. Only slots 0 to 2 are
        // counted in CairnComp, but CairnN rises either way.
        int slot = w.Objects[pick].Kind - 13;
        // Development is read before the counts rise, so it reflects the cairn before this piece.
        double dev = WorldStep.CairnDevelop(w, slot);
        w.CairnN++;
        if (slot >= 0 && slot < 3) w.CairnComp[slot] = (float)(w.CairnComp[slot] + 1.0);
        Consume2D(w, pick);
        return dev;
    }

    /// <summary>
    /// Works like AbsorbCairn2D but for the nest. It needs fewer than 24 pieces and a home, and the
    /// centre is the hearth nest when there is one. It takes the nearest non-persistent treasure
    /// within 2.6 units of the centre, with slot = kind minus 17.
    /// </summary>
    public static bool GatherNest2D(Sim sim, out int kind, out double dev)
    {
        kind = -1;
        dev = 0;
        var w = sim.World;
        if (w == null || w.NestComp == null) return false;
        if (w.NestN >= 24) return false;
        if (w.Home < 0) return false;
        double cx = World2D.CellX(w.Home);
        double cy = World2D.CellY(w.Home);
        if (w.Shared != null && w.Shared.Hearth != null && Hearth.NestCentre(sim, out double hx, out double hy))
        {
            cx = hx; cy = hy;
        }
        if (World2D.DistU(w.Span, w.X, w.Y, cx, cy) > 3.4) return false;
        int pick = -1;
        int held = HeldRaw(w);
        double bestD = 2.6;
        for (int i = 0; i < w.Objects.Count; i++)
        {
            var o = w.Objects[i];
            if (!o.Present || i == held || !WorldStep.IsTreasure(o.Kind) || o.Persist) continue;
            double d = World2D.DistU(w.Span, o.X, o.Y, cx, cy);
            if (d < bestD) { bestD = d; pick = i; }
        }
        if (pick < 0) return false;
        kind = w.Objects[pick].Kind;
        int slot = kind - 17;
        dev = WorldStep.NestDevelop(w, slot);
        w.NestN++;
        if (slot >= 0 && slot < 3) w.NestComp[slot] = (float)(w.NestComp[slot] + 1.0);
        if (w.Shared != null && w.Shared.Hearth != null)
            Hearth.Gathered(sim, kind, w.Objects[pick].Id, Hearth.VarOf(w.Shared, pick));
        Consume2D(w, pick);
        return true;
    }

    /// <summary>
    /// Returns 0 when no direction was found, else the side of the body the direction falls on.
    /// </summary>
    private static int SideOrZero(World w, bool ok, double dx, double dy)
    {
        if (!ok) return 0;
        return World2D.SideOf(w, dx, dy);
    }

    /// <summary>
    /// Side of the scent gradient at the body's cell; 0 when either reference is null or there is
    /// no gradient.
    /// </summary>
    public static int GradSide2D(Sim sim, float[] ca)
    {
        var w = sim != null ? sim.World : null;
        if (w == null || ca == null) return 0;
        bool ok = World2D.Grad2D(ca, World2D.Cell(w.X, w.Y), out double gx, out double gy);
        return SideOrZero(w, ok, gx, gy);
    }

    /// <summary>
    /// Home scent at the body's position, or 0 when there is no home.
    /// </summary>
    public static double HomeScent2D(Sim sim)
    {
        var w = sim != null ? sim.World : null;
        if (w == null || w.HomeCa == null || w.Home < 0) return 0;
        return World2D.FieldAt(w.HomeCa, w.X, w.Y);
    }

    /// <summary>
    /// Scent 144 is the same limit StepHome2D uses to decide the body has come home.
    /// </summary>
    public static bool AtHome2D(Sim sim)
    {
        return HomeScent2D(sim) >= 144;
    }

    /// <summary>
    /// Side of the home scent's gradient; 0 when there is no home.
    /// </summary>
    public static int HomeGradSide2D(Sim sim)
    {
        var w = sim != null ? sim.World : null;
        if (w == null || w.HomeCa == null || w.Home < 0) return 0;
        return GradSide2D(sim, w.HomeCa);
    }

    /// <summary>
    /// Needs a home, Chem[26] at 100 or more, and the body not already at home.
    /// </summary>
    public static bool HomePull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (sim == null || sim.World == null || sim.World.Home < 0) return false;
        if (sim.Chem[26] < 100) return false;
        if (AtHome2D(sim)) return false;
        var w = sim.World;
        return World2D.Unit(World2D.CellX(w.Home) - w.X, World2D.CellY(w.Home) - w.Y, out dx, out dy);
    }

    /// <summary>
    /// Side of the home pull; 0 when HomePull2D returns false.
    /// </summary>
    public static int HomePullSide2D(Sim sim)
    {
        bool ok = HomePull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    // Dwell time settles where home is; the home cell then gives off a scent.
    public static void StepHome2D(Sim sim)
    {
        // EnsureHome allocates the dwell and scent arrays read below.
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        float[] dwell = w.HomeDwell;
        float[] ca = w.HomeCa;
        const int cells = 256;
        var ch = sim.Chem;
        // Drive is the mean of six chemicals and calm is 255 minus it, clamped. With all six at
        // 51, calm is 204, so a tick adds 0.8, or 2.4 when the last action was rest (0).
        double drive = ((double)ch[16] + (double)ch[17] + ch[21] + ch[20] + ch[18] + ch[19]) / 6.0;
        double calm = 255.0 - drive;
        if (calm < 0) calm = 0;
        else if (calm > 255) calm = 255;
        // Every cell's dwell decays by 0.9995 per tick, so an old favourite fades unless
        // revisited.
        for (int i = 0; i < cells; i++) dwell[i] = (float)(dwell[i] * 0.9995);
        int here = World2D.Cell(w.X, w.Y);
        // Dwell is capped at 65535 to keep the float values bounded.
        double dw = dwell[here] + 1.0 * (calm / 255.0) * (sim.LastAction == 0 ? 3.0 : 1.0);
        dwell[here] = (float)(dw > 65535 ? 65535 : dw);
        int top = 0;
        for (int i = 1; i < cells; i++)
            if (dwell[i] > dwell[top]) top = i;
        long now = sim.Clocks.Bio;
        // No home is set until some cell reaches a dwell of 20.
        if (dwell[top] >= 20)
        {
            // The first home is the cell with the most dwell; ties go to the lowest cell index.
            if (w.Home < 0)
            {
                w.Home = top;
                w.HomeT = now;
                LogMilestone(sim, now, "somewhere to come back to");
            }
            else if (top != w.Home && dwell[top] > dwell[w.Home] * 1.5 && now - w.HomeT >= 3000)
            {
                // Home moves only when another cell has more than 1.5 times the home's dwell and
                // at least 3000 bio ticks have passed since the last change; the old scent is
                // wiped so the new home is not confused with it.
                w.Home = top;
                w.HomeT = now;
                for (int i = 0; i < cells; i++) ca[i] = 0f;
            }
        }
        if (w.Home >= 0)
        {
            // The home cell gains 0.3 scent per tick, capped at 255, before the field spreads and
            // fades.
            double s = ca[w.Home] + 0.3;
            ca[w.Home] = (float)(s > 255 ? 255 : s);
        }
        World2D.Propagate2D(ca, 0.9985, 0.85);
        sim.HomeSet = w.Home >= 0;
        double scent = World2D.FieldAt(ca, w.X, w.Y);
        sim.HomeScent = sim.HomeSet ? scent : 0;
        // Arrival fires only on the tick the scent at the body rises past 144 from below; staying
        // inside does not fire again.
        bool inside = w.Home >= 0 && scent >= 144;
        if (inside && !sim.HomeIn)
        {
            BiochemStep.FireStim(sim, 11, 255.0, 0);
            sim.HomeArrivals++;
            if (!sim.DidHome)
            {
                sim.DidHome = true;
                LogMilestone(sim, now, "came home for the first time");
            }
        }
        sim.HomeIn = inside;
    }

    /// <summary>
    /// Adds emit at each present object chosen either as ingestible or as exactly the given kind.
    /// </summary>
    private static void EmitKind(World w, float[] ca, double emit, bool ingestible, int kind)
    {
        for (int i = 0; i < w.Objects.Count; i++)
        {
            var o = w.Objects[i];
            if (!o.Present) continue;
            if (ingestible)
            {
                var info = Info(o.Kind);
                if (info == null || !info.Ingestible) continue;
            }
            else if (o.Kind != kind) continue;
            World2D.EmitAt2D(ca, o.X, o.Y, emit);
        }
    }

    /// <summary>
    /// Every present ingestible object gives off smell, which then spreads and fades.
    /// </summary>
    public static void StepSmell2D(Sim sim)
    {
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        EmitKind(w, w.SmellCa, 0.3, true, -1);
        World2D.Propagate2D(w.SmellCa, 0.9985, 0.86);
    }

    /// <summary>
    /// Kind-11 objects give off the comfort field; ComfortNear holds its value at the body.
    /// </summary>
    public static void StepComfort2D(Sim sim)
    {
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        EmitKind(w, w.ComfortCa, 0.3, false, 11);
        World2D.Propagate2D(w.ComfortCa, 0.9985, 0.86);
        sim.ComfortNear = World2D.FieldAt(w.ComfortCa, w.X, w.Y);
    }

    /// <summary>
    /// Kind-12 objects give off the canvas field; CanvasNear holds its value at the body.
    /// </summary>
    public static void StepCanvas2D(Sim sim)
    {
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        EmitKind(w, w.CanvasCa, 0.3, false, 12);
        World2D.Propagate2D(w.CanvasCa, 0.9985, 0.86);
        sim.CanvasNear = World2D.FieldAt(w.CanvasCa, w.X, w.Y);
    }

    /// <summary>
    /// In structured worlds each structure still wanting material gives off the field; otherwise
    /// kind-16 objects do.
    /// </summary>
    public static void StepCairn2D(Sim sim)
    {
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        if (World2DBuild.Structured(sim))
        {
            List<Structure> structures = w.Shared.Structures;
            for (int i = 0; i < structures.Count; i++)
                if (World2DBuild.Wants(structures[i], -1)) World2D.EmitAt2D(w.CairnCa, structures[i].X, structures[i].Y, 0.3);
        }
        else EmitKind(w, w.CairnCa, 0.3, false, 16);
        World2D.Propagate2D(w.CairnCa, 0.9985, 0.86);
        sim.CairnNear = World2D.FieldAt(w.CairnCa, w.X, w.Y);
    }

    /// <summary>
    /// NestNear is the home scent scaled by how full the nest is, full at 12 pieces. With 6 pieces
    /// and scent 200 it is 100.
    /// </summary>
    public static void StepNest2D(Sim sim)
    {
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        double fill = w.NestN / 12.0;
        if (fill > 1) fill = 1;
        sim.NestNear = C255(HomeScent2D(sim) * fill);
    }

    /// <summary>
    /// No pull when an object of the chosen kind (any kind for -1) is within 0.55 of brain
    /// distance, the sensing reach SenseInto2D uses. Otherwise the pull is the field's gradient at
    /// the body's cell.
    /// </summary>
    private static bool ScentPull(Sim sim, float[] ca, int nearKind, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        var near = Nearest2D(sim.World, nearKind);
        if (near != null && near.Dist < 0.55) return false;
        return World2D.Grad2D(ca, World2D.Cell(sim.World.X, sim.World.Y), out dx, out dy);
    }

    /// <summary>
    /// Needs Chem[16] at 110 or more. Because the kind is -1, any present object within reach
    /// cancels the smell pull.
    /// </summary>
    public static bool SmellPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (sim == null || sim.World == null || sim.World.SmellCa == null) return false;
        if (sim.Chem[16] < 110) return false;
        return ScentPull(sim, sim.World.SmellCa, -1, out dx, out dy);
    }

    /// <summary>
    /// Needs Chem[19] at 90 or more, or Chem[20] at 30 or more. It is off while Chem[16] is at
    /// PULLS_YIELD or more, or Chem[17] is 120 or more.
    /// </summary>
    public static bool ComfortPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (sim == null || sim.World == null || sim.World.ComfortCa == null) return false;
        var ch = sim.Chem;
        if (ch[19] < 90 && ch[20] < 30) return false;
        if (ch[16] >= PULLS_YIELD || ch[17] >= 120) return false;
        return ScentPull(sim, sim.World.ComfortCa, 11, out dx, out dy);
    }

    /// <summary>
    /// Needs Chem[21] at 100 or more, or Chem[22] at 130 or more; it gives way to the same Chem[16]
    /// and Chem[17] limits as comfort.
    /// </summary>
    public static bool PaintPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (sim == null || sim.World == null || sim.World.CanvasCa == null) return false;
        var ch = sim.Chem;
        if (ch[21] < 100 && ch[22] < 130) return false;
        if (ch[16] >= PULLS_YIELD || ch[17] >= 120) return false;
        return ScentPull(sim, sim.World.CanvasCa, 12, out dx, out dy);
    }

    /// <summary>
    /// Off when nothing wants material: in structured worlds no structure wants any, otherwise the
    /// cairn already holds 80.
    /// </summary>
    public static bool BuildPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (sim == null || sim.World == null || sim.World.CairnCa == null) return false;
        bool structured = World2DBuild.Structured(sim);
        if (structured ? !World2DBuild.AnyWants(sim.World.Shared) : sim.World.CairnN >= 80) return false;
        var ch = sim.Chem;
        if (ch[21] < 100 && ch[22] < 130) return false;
        if (ch[16] >= PULLS_YIELD || ch[17] >= 120) return false;
        if (structured)
        {
            var w = sim.World;
            // The unit distance is scaled by the same factor as BrainDist, so a wanting structure
            // within 0.55 of brain distance (35 units) stops the pull.
            if (World2DBuild.NearestWanting(w.Shared, w.X, w.Y, -1, out double d) >= 0 && d * 0.015714285714285715 < 0.55) return false;
            return World2D.Grad2D(w.CairnCa, World2D.Cell(w.X, w.Y), out dx, out dy);
        }
        return ScentPull(sim, sim.World.CairnCa, 16, out dx, out dy);
    }

    /// <summary>
    /// Side of the smell pull; 0 when there is none. The three side helpers below follow the same
    /// pattern for their pulls.
    /// </summary>
    public static int SmellPullSide2D(Sim sim)
    {
        bool ok = SmellPull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    public static int ComfortPullSide2D(Sim sim)
    {
        bool ok = ComfortPull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    public static int PaintPullSide2D(Sim sim)
    {
        bool ok = PaintPull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    public static int BuildPullSide2D(Sim sim)
    {
        bool ok = BuildPull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    /// <summary>
    /// The hand counts as active only when its position and time are all set and it was last seen
    /// within 8 bio ticks.
    /// </summary>
    public static bool HandActive2D(Sim sim)
    {
        if (sim == null || !sim.HandX.HasValue || !sim.HandY.HasValue || !sim.HandT.HasValue) return false;
        return sim.Clocks.Bio - sim.HandT.Value <= 8;
    }

    /// <summary>
    /// Needs Chem[19] below 90 and Chem[20] at 30 or more. The pull stops once the body is within
    /// the hand's arrival radius, 2.6 units unless the foot map gives another.
    /// </summary>
    public static bool HandPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (!HandActive2D(sim) || sim.World == null) return false;
        var ch = sim.Chem;
        if (ch[19] >= 90) return false;
        if (ch[20] < 30) return false;
        var w = sim.World;
        double ox = sim.HandX.Value - w.X;
        double oy = sim.HandY.Value - w.Y;
        if (Math.Sqrt(ox * ox + oy * oy) * w.Span < World2DFoot.AtRadius(w.Shared, sim.HandX.Value, sim.HandY.Value, 2.6)) return false;
        return World2D.Unit(ox, oy, out dx, out dy);
    }

    /// <summary>
    /// Side of the hand pull; 0 when there is none.
    /// </summary>
    public static int HandPullSide2D(Sim sim)
    {
        bool ok = HandPull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    // The keeper's hand: how near and how fast it is, a startle when it looms in
    // fast, and a greeting when the body reaches it.
    public static void StepHand2D(Sim sim)
    {
        // Runs every tick, even with no hand, so the smoothed speed decays and the previous
        // position resets.
        var w = sim.World;
        if (w == null) return;
        long now = sim.Clocks.Bio;
        bool active = HandActive2D(sim);
        double near = 0, speed = 0, dist = 1e9;
        if (active)
        {
            dist = World2D.DistU(w.Span, w.X, w.Y, sim.HandX.Value, sim.HandY.Value);
            // Near is 255 at the hand and falls to 0 at 20 units; at 5 units it is 191.25.
            near = C255(255.0 * (1.0 - Math.Min(1.0, dist / 20.0)));
            // Speed is the hand's movement since the last tick times a fixed factor, capped at
            // 255; it stays 0 on the first active tick because the previous position was cleared.
            if (sim.HandPrev.HasValue && sim.HandPrevY.HasValue)
                speed = Math.Min(255.0, World2D.DistU(w.Span, sim.HandPrev.Value, sim.HandPrevY.Value, sim.HandX.Value, sim.HandY.Value) * 12.571428571428573);
        }
        // HandV moves halfway toward the new speed each tick: from 0 a speed of 200 gives 100,
        // then 150.
        sim.HandV += (speed - sim.HandV) * 0.5;
        // The previous position is kept only while the hand is active, so a hand that comes back
        // after a gap starts with no speed reading.
        sim.HandPrev = active ? sim.HandX : null;
        sim.HandPrevY = active ? sim.HandY : null;
        sim.HandNear = near;
        sim.HandFast = C255(sim.HandV);
        sim.HandLoom = C255(near * sim.HandFast / 255.0);
        // A startle needs near at least 90 and the raw speed, not the smoothed one, at least 120,
        // with 30 bio ticks since the last.
        if (active && near >= 90 && speed >= 120
            && now - (sim.LastStartleT.HasValue ? sim.LastStartleT.Value : -1e9) >= 30)
        {
            BiochemStep.FireStim(sim, 12, near, 0);
            sim.LastStartleT = now;
            sim.Startles++;
            if (!sim.DidStartle)
            {
                sim.DidStartle = true;
                LogMilestone(sim, now, "first time the hand made it jump");
            }
        }
        // Greeting needs the body inside the arrival radius with Chem[19] below 90. It fires on
        // entering, with 120 bio ticks since the last greeting.
        bool atHand = active && dist < World2DFoot.AtRadius(w.Shared, sim.HandX.Value, sim.HandY.Value, 2.6) && sim.Chem[19] < 90;
        if (atHand && !sim.HandIn
            && now - (sim.LastGreetT.HasValue ? sim.LastGreetT.Value : -1e9) >= 120)
        {
            BiochemStep.FireStim(sim, 13, 255.0, 0);
            sim.LastGreetT = now;
            sim.HandVisits++;
            sim.SocialContact = Math.Min(255.0, sim.SocialContact + 20.0);
            if (!sim.DidGreet)
            {
                sim.DidGreet = true;
                LogMilestone(sim, now, "came to the curator for company");
            }
        }
        sim.HandIn = atHand;
    }

    // The most interesting (least familiar) mark, nearest first among equals.
    public static WorldStep.MarkHit MarkTarget2D(Sim sim)
    {
        // Returns null when there are no marks or every mark's interest is below 0.25.
        var w = sim.World;
        if (w == null || w.Marks == null || w.Marks.Count == 0) return null;
        WorldStep.EnsureMarks(w);
        int best = -1;
        double bestI = 0, bestD = 0;
        for (int i = 0; i < w.Marks.Count; i++)
        {
            // Interest is 1 minus familiarity, so a mark at familiarity 0.8 (interest 0.2) is
            // ignored.
            double interest = 1f - w.MarkFam[i];
            double d = World2D.DistU(w.Span, w.X, w.Y, w.Marks[i].X, w.Marks[i].Y);
            if (interest < 0.25) continue;
            // A higher interest wins; interests within 1e-6 count as equal and the nearer mark
            // wins. Dist is stored in brain scale, like BrainDist.
            if (best < 0 || interest > bestI + 1e-6 || (interest > bestI - 1e-6 && d < bestD))
            {
                best = i; bestI = interest; bestD = d;
            }
        }
        if (best < 0) return null;
        return new WorldStep.MarkHit { Idx = best, X = w.Marks[best].X, Dist = bestD * 0.015714285714285715, Interest = bestI };
    }

    /// <summary>
    /// Needs Chem[22] at 60 or more, Chem[17] below 120 and Chem[19] below 90. The pull stops once
    /// the body is within the mark's arrival radius.
    /// </summary>
    public static bool MarkPull2D(Sim sim, out double dx, out double dy)
    {
        dx = 0; dy = 0;
        if (sim == null || sim.World == null) return false;
        var ch = sim.Chem;
        if (ch[22] < 60) return false;
        if (ch[17] >= 120) return false;
        if (ch[19] >= 90) return false;
        var hit = MarkTarget2D(sim);
        if (hit == null) return false;
        var w = sim.World;
        var mark = w.Marks[hit.Idx];
        if (World2D.DistU(w.Span, w.X, w.Y, mark.X, mark.Y) < World2DFoot.AtRadius(w.Shared, mark.X, mark.Y, 2.6)) return false;
        return World2D.Unit(mark.X - w.X, mark.Y - w.Y, out dx, out dy);
    }

    public static int MarkPullSide2D(Sim sim)
    {
        bool ok = MarkPull2D(sim, out double dx, out double dy);
        return SideOrZero(sim.World, ok, dx, dy);
    }

    /// <summary>
    /// Familiarity decays by 0.99995 per tick. The visited mark is the lowest-indexed one whose
    /// arrival radius holds the body.
    /// </summary>
    public static void StepMarks2D(Sim sim)
    {
        var w = sim.World;
        if (w == null || w.Marks == null || w.Marks.Count == 0) return;
        WorldStep.EnsureMarks(w);
        int at = -1;
        long now = sim.Clocks.Bio;
        for (int i = 0; i < w.Marks.Count; i++)
        {
            w.MarkFam[i] = (float)(w.MarkFam[i] * 0.99995);
            if (at < 0 && World2D.DistU(w.Span, w.X, w.Y, w.Marks[i].X, w.Marks[i].Y) < World2DFoot.AtRadius(w.Shared, w.Marks[i].X, w.Marks[i].Y, 2.6))
                at = i;
        }
        // A visit counts only on moving to a different mark than last tick, and at least 60 bio
        // ticks after the last visit. Familiarity 0.2 gives interest 0.8, stimulus 204, and
        // familiarity 0.56 afterwards.
        if (at >= 0 && at != sim.MarkIn
            && now - (sim.LastVisitT.HasValue ? sim.LastVisitT.Value : -1e9) >= 60)
        {
            double interest = 1f - w.MarkFam[at];
            BiochemStep.FireStim(sim, 14, C255(255.0 * interest), 0);
            w.MarkFam[at] = (float)(w.MarkFam[at] + 0.45 * interest);
            sim.LastVisitT = now;
            sim.MarkVisits++;
            if (!sim.DidVisit)
            {
                sim.DidVisit = true;
                LogMilestone(sim, now, "went exploring on purpose");
            }
        }
        // MarkIn is -1 away from every mark, so leaving and coming back to the same mark can count
        // again once the cooldown has passed.
        sim.MarkIn = at;
    }

    /// <summary>
    /// Overload for a world with no shared state; the plain grid decides where objects fit.
    /// </summary>
    public static void StepObjects2D(List<WorldObject> objs, ref uint spawn, byte[] grid, int held)
    {
        StepObjects2D(null, objs, ref spawn, grid, held);
    }

    // Moving objects slide, bounce off walls and obstacles and slow down;
    // consumed ones count down and come back at a free random spot.
    public static void StepObjects2D(ValeShared v, List<WorldObject> objs, ref uint spawn, byte[] grid, int held)
    {
        // The foot map is rebuilt before any move, so Free2D judges against this tick's layout.
        if (objs == null) return;
        if (v != null) World2DFoot.Rebuild(v);
        const double lo = 0.02, hi = 0.98;
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (o.Wind != 0)
            {
                o.Wind *= 0.9985;
                if (o.Wind < 0.5) o.Wind = 0;
            }
            if (o.Vx == 0 && o.Vy == 0) continue;
            // Absent objects and the held one have their velocity zeroed, so they do not drift
            // when released or respawned.
            if (!o.Present || i == held)
            {
                o.Vx = 0; o.Vy = 0;
                continue;
            }
            double nx = o.X + o.Vx, ny = o.Y + o.Vy;
            bool hitX = false, hitY = false;
            if (nx <= lo) { nx = lo; hitX = true; }
            else if (nx >= hi) { nx = hi; hitX = true; }
            if (ny <= lo) { ny = lo; hitY = true; }
            else if (ny >= hi) { ny = hi; hitY = true; }
            // When the full move is blocked, the object keeps its y and moves only in x, else
            // keeps its x and moves only in y, else stays put. Each kept axis counts as a hit.
            if (!Free2D(v, grid, nx, ny, i, o.Kind))
            {
                if (Free2D(v, grid, nx, o.Y, i, o.Kind)) { ny = o.Y; hitY = true; }
                else if (Free2D(v, grid, o.X, ny, i, o.Kind)) { nx = o.X; hitX = true; }
                else { nx = o.X; ny = o.Y; hitX = true; hitY = true; }
            }
            o.X = nx; o.Y = ny;
            // A hit axis reverses at 35% speed; a free one keeps 90%. Vx 0.01 into a wall becomes
            // -0.0035.
            if (hitX) o.Vx = -o.Vx * 0.35; else o.Vx *= 0.9;
            if (hitY) o.Vy = -o.Vy * 0.35; else o.Vy *= 0.9;
            // Speeds below 0.0002 snap to zero so resting objects skip the motion loop.
            if (o.Vx < 0.0002 && o.Vx > -0.0002) o.Vx = 0;
            if (o.Vy < 0.0002 && o.Vy > -0.0002) o.Vy = 0;
        }
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (o.Present)
            {
                if (o.Fresh > 0) o.Fresh--;
            }
            else if (o.Ttl >= 0)
            {
                // Countdown to respawn. At 0, up to 8 random spots in 0.1 to 0.9 are tried; if
                // none fits, the object reappears where it was.
                o.Ttl--;
                if (o.Ttl <= 0)
                {
                    for (int tries = 0; tries < 8; tries++)
                    {
                        double x = 0.1 + Rng.StreamNext(ref spawn) * 0.8;
                        double y = 0.1 + Rng.StreamNext(ref spawn) * 0.8;
                        if (Free2D(v, grid, x, y, i, o.Kind))
                        {
                            o.X = x; o.Y = y;
                            break;
                        }
                    }
                    o.Present = true;
                }
            }
        }
    }

    /// <summary>
    /// Without shared state only the grid is checked; with it, the foot map decides, given the
    /// object's kind and its own index.
    /// </summary>
    private static bool Free2D(ValeShared v, byte[] grid, double x, double y, int self, int kind)
    {
        if (v == null) return World2D.IsOpen(grid, x, y);
        return World2DFoot.ThingFits(v, kind, self, x, y);
    }

    /// <summary>
    /// Meeting means a living resident within 3.4 units, on any level; hearing means one that is
    /// calling within 20 units.
    /// </summary>
    public static void StepSocial2D(Sim sim)
    {
        var w = sim.World;
        var v = w != null ? w.Shared : null;
        if (v == null || v.Snap == null) return;
        int me = v.Residents.IndexOf(sim);
        if (me < 0) return;
        bool met = false, heard = false;
        int nearest = -1;
        double nearD = 0;
        for (int i = 0; i < v.Snap.Length; i++)
        {
            if (i == me) continue;
            var s = v.Snap[i];
            if (s == null || !s.Alive) continue;
            double d = World2D.DistU(w.Span, w.X, w.Y, s.X, s.Y);
            if (d < 3.4)
            {
                met = true;
                if (nearest < 0 || d < nearD) { nearest = i; nearD = d; }
            }
            if (s.Calling && d < 20.0) heard = true;
        }
        long now = sim.Clocks.Bio;
        if (met)
        {
            sim.SocialContact = Math.Min(255.0, sim.SocialContact + 4.0);
            // LastMeetT is updated on every tick spent near someone, so the meeting stimulus fires
            // once per stretch of company. It fires again only after 120 bio ticks apart from
            // everyone.
            if (!sim.LastMeetT.HasValue || now - sim.LastMeetT.Value >= 120)
            {
                BiochemStep.FireStim(sim, 13, 160.0, 0);
                sim.Meets++;
                if (nearest >= 0 && nearest < v.Residents.Count && v.Residents[nearest] != null)
                    World2DKin.Bump(sim, v.Residents[nearest].GenomeSeed, 4.0);
                WorldStep.Milestone(sim, ref sim.DidMeet, "met another buddy");
            }
            sim.LastMeetT = now;
        }
        // Hearing a call adds 6 contact per tick, and can add to the 4 from meeting in the same
        // tick.
        if (heard) sim.SocialContact = Math.Min(255.0, sim.SocialContact + 6.0);
    }

    /// <summary>
    /// Objects are stepped here only when there is no shared world. StepHome2D must come before
    /// StepNest2D, which reads the home scent it has just updated.
    /// </summary>
    public static void StepWorld2D(Sim sim)
    {
        var w = sim.World;
        if (w == null) return;
        w.EnsureHome();
        if (w.Shared == null) StepObjects2D(w.Objects, ref w.Spawn, null, w.Held);
        StepHome2D(sim);
        StepSmell2D(sim);
        StepComfort2D(sim);
        StepCanvas2D(sim);
        StepCairn2D(sim);
        StepNest2D(sim);
        StepHand2D(sim);
        StepMarks2D(sim);
        StepSocial2D(sim);
        World2DCarry.StepCarry(sim);
        World2DKin.Fade(sim);
    }

    /// <summary>
    /// Clamps to the 0 to 255 range neuron values use.
    /// </summary>
    private static double C255(double v)
    {
        return Js.Clamp255(v);
    }

    /// <summary>
    /// Returns null for a kind outside KIND_INFO, so callers must check before reading it.
    /// </summary>
    private static Norvanor.KindInfo Info(int kind)
    {
        if (kind < 0 || kind >= Norvanor.KIND_INFO.Length) return null;
        return Norvanor.KIND_INFO[kind];
    }

    /// <summary>
    /// Reads the held index from shared state when it exists, else from this world.
    /// </summary>
    public static int HeldRaw(World w)
    {
        return w.Shared == null ? w.Held : w.Shared.Held;
    }

    /// <summary>
    /// Writes to the same place HeldRaw reads.
    /// </summary>
    internal static void SetHeld(World w, int h)
    {
        if (w.Shared != null) { w.Shared.Held = h; return; }
        w.Held = h;
    }

    /// <summary>
    /// An offer is valid for 8 bio ticks after it was made and only while the object is still the
    /// held one; a negative age also voids it.
    /// </summary>
    public static int OfferedIdx(Sim sim)
    {
        var w = sim != null ? sim.World : null;
        if (w == null || sim.OfferIdx < 0 || !sim.OfferT.HasValue) return -1;
        long age = sim.Clocks.Bio - sim.OfferT.Value;
        if (age < 0 || age >= 8) return -1;
        if (sim.OfferIdx != w.HeldIdx()) return -1;
        return sim.OfferIdx;
    }

    /// <summary>
    /// Clears both fields, so OfferedIdx returns -1 from here on.
    /// </summary>
    internal static void ClearOffer(Sim sim)
    {
        sim.OfferIdx = -1;
        sim.OfferT = null;
    }

    /// <summary>
    /// Distance in brain scale: units times a fixed factor, so 0.07 is about 4.45 units and 0.55 is
    /// 35. On a deck the height difference to the ground under the point is added as a second side.
    /// </summary>
    public static double BrainDist(World w, double x, double y)
    {
        double dx = x - w.X, dy = y - w.Y;
        if (w.Lv != 0 && w.Shared != null && w.Shared.Ground != null)
        {
            double flat = Math.Sqrt(dx * dx + dy * dy) * w.Span;
            double rise = Ground.FeetY(w) - Ground.Y(w.Shared, x, y);
            return Math.Sqrt(flat * flat + rise * rise) * 0.015714285714285715;
        }
        return Math.Sqrt(dx * dx + dy * dy) * w.Span * 0.015714285714285715;
    }

    /// <summary>
    /// Side of the body the point lies on.
    /// </summary>
    public static int SideTo(World w, double x, double y)
    {
        return World2D.SideOf(w, x - w.X, y - w.Y);
    }

    /// <summary>
    /// Builds a target with brain distance, unit direction and side.
    /// </summary>
    internal static Target TargetTo(World w, int i, WorldObject o)
    {
        var t = new Target { Idx = i, Kind = o.Kind, Dist = BrainDist(w, o.X, o.Y) };
        World2D.Unit(o.X - w.X, o.Y - w.Y, out t.Dx, out t.Dy);
        t.Dir = World2D.SideOf(w, t.Dx, t.Dy);
        return t;
    }

    // A persistent, non-food fixture in the home cell is out of view while the
    // body itself is at home.
    public static bool Suppressed2D(World world, int i, WorldObject o)
    {
        // Painting (12) and kind-16 objects always stay visible, and so does the held object.
        if (!o.Persist) return false;
        if (o.Kind == 12) return false;
        if (o.Kind == 16) return false;
        if (world.Home < 0) return false;
        var info = Info(o.Kind);
        if (info == null || info.Ingestible) return false;
        if (i == HeldRaw(world)) return false;
        if (World2D.Cell(world.X, world.Y) != world.Home) return false;
        return World2D.Cell(o.X, o.Y) == world.Home;
    }

    /// <summary>
    /// Kind -1 matches any kind; hidden home fixtures are skipped, and among equal distances the
    /// lower index wins.
    /// </summary>
    public static Target Nearest2D(World world, int kind)
    {
        var objs = world.Objects;
        int idx = -1;
        double bestd = 0;
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (!o.Present) continue;
            if (kind >= 0 && o.Kind != kind) continue;
            if (Suppressed2D(world, i, o)) continue;
            double d = BrainDist(world, o.X, o.Y);
            if (idx < 0 || d < bestd) { idx = i; bestd = d; }
        }
        return idx >= 0 ? TargetTo(world, idx, objs[idx]) : null;
    }

    // Nearest object of each kind below K in idx[kind], and the nearest of all in idx[K].
    internal static void NearestAll2D(World world, int K, int[] idx, double[] dist)
    {
        // idx and dist need K + 1 entries. Kinds at K or above count only toward the overall
        // nearest; -1 marks a kind with no object.
        for (int k = 0; k <= K; k++) { idx[k] = -1; dist[k] = 0; }
        var objs = world.Objects;
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (!o.Present || Suppressed2D(world, i, o)) continue;
            double d = BrainDist(world, o.X, o.Y);
            if (idx[K] < 0 || d < dist[K]) { idx[K] = i; dist[K] = d; }
            int kind = o.Kind;
            if (kind >= 0 && kind < K && (idx[kind] < 0 || d < dist[kind])) { idx[kind] = i; dist[kind] = d; }
        }
    }

    /// <summary>
    /// The buffer returned is at least K + 1 long and may be longer; its contents are stale until
    /// NearestAll2D resets them.
    /// </summary>
    internal static int[] NearIdxBuf(int K)
    {
        var buf = _nearIdx;
        if (buf == null || buf.Length < K + 1) buf = _nearIdx = new int[K + 1];
        return buf;
    }

    internal static double[] NearDistBuf(int K)
    {
        var buf = _nearDist;
        if (buf == null || buf.Length < K + 1) buf = _nearDist = new double[K + 1];
        return buf;
    }

    /// <summary>
    /// The attention holds only while its slot still has a present object of the same kind; a slot
    /// reused for another kind drops it.
    /// </summary>
    public static Target AttendedObject2D(Sim sim)
    {
        var att = sim.Attend;
        var w = sim.World;
        if (att == null || w == null) return null;
        if (att.Idx < 0 || att.Idx >= w.Objects.Count) return null;
        var o = w.Objects[att.Idx];
        if (o == null || !o.Present || o.Kind != att.Kind) return null;
        return TargetTo(w, att.Idx, o);
    }

    // Nearest ingestible object; with wilds present a strong food within a small
    // margin of the nearest is preferred.
    public static Target NearestIngestible2D(World world, int allowHeld)
    {
        // allowHeld lets an offered held object count as food.
        var objs = world.Objects;
        int held = world.HeldIdx();
        int idx = -1, strong = -1;
        double bestd = 0, strongD = 0;
        bool wilds = world.Shared != null && world.Shared.Wilds != null;
        for (int i = 0; i < objs.Count; i++)
        {
            var o = objs[i];
            if (!o.Present) continue;
            if (i == held && i != allowHeld) continue;
            var info = Info(o.Kind);
            if (info == null || !info.Ingestible) continue;
            double d = BrainDist(world, o.X, o.Y);
            if (idx < 0 || d < bestd) { idx = i; bestd = d; }
            if (wilds && Norvanor.KindStim(o.Kind, 0) >= 50 && (strong < 0 || d < strongD)) { strong = i; strongD = d; }
        }
        // The margin is 8 units in brain scale, the same discount ReachableMeal gives strong food.
        if (strong >= 0 && strong != idx && strongD <= bestd + 0.12571428571428572) idx = strong;
        return idx >= 0 ? TargetTo(world, idx, objs[idx]) : null;
    }

    /// <summary>
    /// When Chem[22] leads both Chem[16] and Chem[21] and Chem[17] is below 120, the farthest
    /// present object beyond 0.07 is chosen; this scan does not hide home fixtures. Otherwise kind
    /// 0 wins when Chem[16] is at least Chem[21], kind 1 when Chem[21] is higher, then whichever
    /// exists, then the nearest of any kind.
    /// </summary>
    public static Target PickTarget2D(Sim sim)
    {
        var w = sim.World;
        var ch = sim.Chem;
        var food = Nearest2D(w, 0);
        var toy = Nearest2D(w, 1);
        if (ch[22] > ch[16] && ch[22] > ch[21] && ch[17] < 120f)
        {
            int fi = -1; double fd = -1;
            var objs = w.Objects;
            for (int i = 0; i < objs.Count; i++)
            {
                if (!objs[i].Present) continue;
                double d = BrainDist(w, objs[i].X, objs[i].Y);
                if (d > fd) { fd = d; fi = i; }
            }
            if (fi >= 0 && fd > 0.07) return TargetTo(w, fi, objs[fi]);
        }
        if (ch[16] >= ch[21] && food != null) return food;
        if (ch[21] > ch[16] && toy != null) return toy;
        return food ?? toy ?? Nearest2D(w, -1);
    }

    /// <summary>
    /// Dir is zeroed because the held object is treated as on neither side.
    /// </summary>
    public static Target HeldObject2D(Sim sim)
    {
        var w = sim != null ? sim.World : null;
        int held = w != null ? w.HeldIdx() : -1;
        if (held < 0) return null;
        var t = TargetTo(w, held, w.Objects[held]);
        t.Dir = 0;
        return t;
    }

    /// <summary>
    /// Index in the shared resident list; -1 without a shared world or if absent.
    /// </summary>
    public static int RosterIdx(Sim sim)
    {
        var v = sim != null && sim.World != null ? sim.World.Shared : null;
        return v != null ? v.Residents.IndexOf(sim) : -1;
    }

    /// <summary>
    /// dU is in world units and stays 0 when -1 is returned; only living residents on the same
    /// level count.
    /// </summary>
    public static int NearestNeighbour(Sim sim, out double dU)
    {
        dU = 0;
        var w = sim.World; var v = w != null ? w.Shared : null;
        if (v == null || v.Snap == null) return -1;
        int me = v.Residents.IndexOf(sim);
        int idx = -1;
        for (int i = 0; i < v.Snap.Length; i++)
        {
            if (i == me) continue;
            var s = v.Snap[i];
            if (s == null || !s.Alive) continue;
            if (s.Lv != w.Lv) continue;                       // other level: not a neighbour I can reach
            double d = World2D.DistU(w.Span, w.X, w.Y, s.X, s.Y);
            if (idx < 0 || d < dU) { idx = i; dU = d; }
        }
        return idx;
    }

    /// <summary>
    /// Fills the noun neurons with closeness per kind and the perception neurons with senses in 0
    /// to 255. Closeness is 255 at zero distance falling to 0 at reach, which is 0.55 times the
    /// body's sense factor. At distance 0.275 with reach 0.55 it is 127.5.
    /// </summary>
    public static void SenseInto2D(Sim sim)
    {
        var br = sim.Brain; var w = sim.World;
        if (br == null || w == null) return;
        w.EnsureHome();
        var u = sim.Neurons;
        double reach = 0.55;
        double senseF = sim.Body != null ? Body.SenseFactor(sim) : 1.0;
        if (sim.Body != null) reach *= senseF;
        const int KN = 20;
        int[] idx = NearIdxBuf(KN);
        double[] dist = NearDistBuf(KN);
        NearestAll2D(w, KN, idx, dist);
        if (br.ById.TryGetValue("noun", out var noun))
        {
            // Noun neurons beyond 20 are zeroed.
            for (int i = 0; i < noun.Size; i++)
                u[noun.Offset + i] = i < KN
                    ? (float)(idx[i] >= 0 ? C255(255.0 * (1.0 - Math.Min(1.0, dist[i] / reach))) : 0)
                    : 0f;
        }
        if (!br.ById.TryGetValue("perception", out var per)) return;
        int b = per.Offset, n = per.Size;
        var nt = idx[KN] >= 0 ? TargetTo(w, idx[KN], w.Objects[idx[KN]]) : null;
        if (n > 0) u[b]     = (float)(nt != null ? C255(255.0 * (1.0 - Math.Min(1.0, nt.Dist / reach))) : 0);
        // Side codes: 255 right, 0 (or 1 in later slots) left, and 128 for nothing seen or no
        // gradient.
        if (n > 1) u[b + 1] = nt != null ? (nt.Dir > 0 ? 255 : 0) : 128;
        if (n > 2) u[b + 2] = (nt != null && nt.Dist < 0.07) ? 255 : 0;
        if (n > 3) u[b + 3] = (float)C255(w.X * 255.0);
        if (n > 4) u[b + 4] = (float)C255(HomeScent2D(sim));
        // 0 without a home; 1 rather than 0 marks the left side, so it differs from no home.
        if (n > 5) { int hs = HomeGradSide2D(sim); u[b + 5] = w.Home < 0 ? 0 : hs > 0 ? 255 : hs < 0 ? 1 : 128; }
        if (n > 6) u[b + 6] = AtHome2D(sim) ? 255 : 0;
        if (n > 7) { double tv = WorldStep.AmbTempOf(w.X); if (w.Shared != null && w.Shared.Wilds != null) tv += Wilds.TempOffset(sim); u[b + 7] = (float)C255(tv); }
        if (n > 8) { int sm = GradSide2D(sim, w.SmellCa); u[b + 8] = w.SmellCa != null ? (sm > 0 ? 255 : sm < 0 ? 1 : 128) : 0; }
        if (n > 9) u[b + 9] = (float)C255(sim.HandNear);
        if (n > 10) { bool h = sim.HandX != null && sim.HandY != null && sim.HandNear > 0; u[b + 10] = h ? (SideTo(w, sim.HandX.Value, sim.HandY.Value) > 0 ? 255 : 1) : 0; }
        if (n > 11) u[b + 11] = (float)C255(sim.HandFast);
        var mk = MarkTarget2D(sim);
        if (n > 12) u[b + 12] = (float)(mk != null ? C255(255.0 * (1.0 - Math.Min(1.0, mk.Dist / reach))) : 0);
        if (n > 13) u[b + 13] = mk != null ? (SideTo(w, w.Marks[mk.Idx].X, w.Marks[mk.Idx].Y) > 0 ? 255 : 1) : 0;
        if (n > 14) u[b + 14] = (float)(mk != null ? C255(255.0 * mk.Interest) : 0);
        // Slots 15 to 19 describe residents on this level within 20 units times the sense factor:
        // closeness, side, facing, calling, and crowd at 64 each, so 4 or more give 255.
        if (n > 15)                                  // who is within reach on this level
        {
            var v = w.Shared; int near = -1, crowd = 0; double nd = 0; bool calling = false;
            if (v != null && v.Snap != null)
            {
                int me = v.Residents.IndexOf(sim);
                for (int i = 0; i < v.Snap.Length; i++)
                {
                    if (i == me) continue;
                    var s = v.Snap[i];
                    if (s == null || !s.Alive) continue;
                    if (s.Lv != w.Lv) continue;                       // other level: out of what the sim can walk to
                    double d = World2D.DistU(w.Span, w.X, w.Y, s.X, s.Y);
                    if (d < 20.0 * senseF) { crowd++; if (s.Calling) calling = true; if (near < 0 || d < nd) { near = i; nd = d; } }
                }
            }
            var ns = near >= 0 ? v.Snap[near] : null;
            u[b + 15] = (float)(ns != null ? C255(255.0 * (1.0 - nd / (20.0 * senseF))) : 0);
            if (n > 16) u[b + 16] = ns != null ? (SideTo(w, ns.X, ns.Y) > 0 ? 255 : 1) : 0;
            if (n > 17) u[b + 17] = ns != null && FacesMe(w, ns) ? 255 : 0;
            if (n > 18) u[b + 18] = calling ? 255 : 0;
            if (n > 19) u[b + 19] = Math.Min(255, 64 * crowd);
        }
        // Any perception neurons past 20 are zeroed each tick.
        for (int i = 20; i < n; i++) u[b + i] = 0;
    }

    /// <summary>
    /// True when the neighbour's heading lies within 45° of the line to this body; a neighbour at
    /// the same spot counts as not facing it.
    /// </summary>
    private static bool FacesMe(World me, NeighbourSnap s)
    {
        return World2D.Unit(me.X - s.X, me.Y - s.Y, out double dx, out double dy)
            && s.Hx * dx + s.Hy * dy >= 0.7071067811865476;     // within 45 deg of pointing at me
    }
}
