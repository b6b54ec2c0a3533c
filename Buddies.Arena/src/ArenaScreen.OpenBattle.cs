/*
 * Settles a battle that the store still marks as open. It first asks the Nexus to void the battle
 * and return the wager. If that is refused, or the rival was drawn, it starts the battle and
 * submits a referee settlement so the battle is forfeited. The open marker is cleared once the
 * Nexus gives a final answer; Nexus and unexpected errors leave the marker and return false so a
 * later call asks again. Two static helpers follow: one resets training state and maps a match
 * result to a word, the other destroys a Unity object.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Net;

namespace Buddies.Arena
{
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        struct AftHit
        {
            public int Lost;
            public int MaxHp;
            public int Slot;
            public int Turn;
        }

        enum Mode
        {
            Loading,
            Lobby,
            Fight,
            Result,
        }

        enum Mp
        {
            None,
            Finding,
            Gate,
            Spec,
        }

        enum Owner
        {
            None,
            Sheet,
            Hud,
            Stage,
        }

        /// <summary>
        /// Resolves a battle still in flight with the Nexus: a battle that was never fought gets its
        /// wager returned, and one that cannot be returned is started and forfeited. True when
        /// nothing is left open.
        /// </summary>
        async Task<bool> SettleOpenBattle(bool leftover)
        {
            string kind = null;
            // id is null when no battle is open; kind tells how the rival was chosen, and "random"
            // skips the void attempt.
            string id = _store.OpenBattle(out kind);
            if (id == null)
            {
                return true;
            }
            try
            {
                // A battle the store already holds, or one already queued for settling, counts as
                // handled, so only the open marker is dropped.
                if (_store.HasBattle(id) || Nexus.SettleQueued(id))
                {
                    _store.ClearOpenBattle(id);
                    return true;
                }
                Debug.Log("[ARENA] battle " + id + " (" + kind + ") is in flight -- "
                    + (leftover ? "left when the arena closed" : "it could not be fought") + "; asking the Nexus");

                // A drawn rival cannot be returned: it goes straight to the forfeit.
                if (kind != "random")
                {
                    try
                    {
                        SettleAnswer back = await Nexus.BattleVoid(id);
                        // Unity's overloaded == reports a destroyed component as null; returning
                        // false leaves the marker for a later call.
                        if (this == null)
                        {
                            return false;
                        }
                        // Applies the bits balance the Nexus sent back, whether the battle was
                        // just returned or was already over.
                        MirrorTo(back.Bits, "arena escrow returned");
                        _store.ClearOpenBattle(id);
                        Debug.Log("[ARENA] battle " + id + (back.Already
                            ? " was already over (" + back.Result + ", paid " + back.Payout + ")"
                            : " RETURNED: +" + back.Payout));
                        // A battle that was already over, or a zero payout, shows no banner.
                        if (!back.Already && back.Payout > 0)
                        {
                            Banner(leftover
                                ? "AN UNFINISHED BATTLE WAS RETURNED: +" + N(back.Payout) + " BITS"
                                : "THE BATTLE COULD NOT BE FOUGHT - YOUR WAGER IS BACK");
                        }
                        return true;
                    }
                    catch (NexusException ex) when (ex.Kind == NexusFail.Refused && !NoSuchBattle(ex))
                    {
                        Debug.Log("[ARENA] battle " + id + " is not returned (" + ex.Message + ") -- it is forfeited");
                    }
                }

                try
                {
                    await Nexus.BattleStart(id);
                }
                catch (NexusException ex) when (ex.Kind == NexusFail.Refused && !NoSuchBattle(ex))
                {
                    Debug.LogWarning("[ARENA] battle " + id + " cannot be started to be forfeited (" + ex.Message
                        + ") -- the server holds its end");
                    if (this != null)
                    {
                        _store.ClearOpenBattle(id);
                    }
                    return true;
                }

                // The answer has three outcomes: Ok applies the returned bits, Pending queues the
                // same call for later, and anything else is logged as disputed. In all three cases
                // the marker is cleared afterwards.
                RefereeAnswer verdict = await Nexus.RefereeSettle(id, "");
                if (this == null)
                {
                    return false;
                }
                if (verdict.Ok)
                {
                    MirrorTo(verdict.Bits, "arena forfeit (not fought)");
                }
                else if (verdict.Pending)
                {
                    Nexus.QueueReferee(id, "");
                }
                else
                {
                    Debug.LogError("[ARENA] the forfeit of battle " + id + " was DISPUTED (" + verdict.Why
                        + ") -- the ante stays held");
                }
                _store.ClearOpenBattle(id);
                Debug.Log("[ARENA] battle " + id + " FORFEITED: " + (verdict.Ok
                    ? verdict.Result + ", paid " + verdict.Payout + (verdict.Already ? " (already)" : "")
                    : verdict.Pending ? "pending (queued)" : "disputed"));
                // leftover takes priority over kind. A non-leftover "random" battle gets the
                // drawn-rival message. Any other kind that reaches here had its void refused.
                Banner(leftover ? "AN UNFINISHED BATTLE WAS FORFEITED - IT COULD NOT BE FINISHED"
                    : kind == "random" ? "THE BATTLE COULD NOT BE FOUGHT - A DRAWN RIVAL CANNOT BE RETURNED"
                    : "THE BATTLE COULD NOT BE FOUGHT - IT HAD BEGUN, SO IT IS FORFEITED (REPORT IT)");
                return true;
            }
            catch (NexusException ex) when (NoSuchBattle(ex))
            {
                Debug.Log("[ARENA] battle " + id + " never reached the server -- forgotten");
                if (this != null)
                {
                    _store.ClearOpenBattle(id);
                }
                return true;
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] battle " + id + " in flight: " + ex.Kind + " " + ex.Message
                    + " -- asked again at the next open / ENGAGE");
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError("[ARENA] battle " + id + " in flight could not be resolved: " + ex);
                return false;
            }
        }
    }

    public static class ArenaTraining
    {
        public static bool Asked;
        public static string Lead;

        /// <summary>The training's result word: 0 won, -1 draw, anything else lost.</summary>
        public static string Finish(int matchResult)
        {
            // Finish resets both static fields, so a caller reading Asked or Lead afterwards sees
            // false and null.
            Asked = false;
            Lead = null;
            // 0 gives "won" and -1 gives "draw"; any other value, such as 1 or -2, gives "lost".
            return matchResult == 0 ? "won" : matchResult == -1 ? "draw" : "lost";
        }
    }

    public static class ArenaUtil
    {
        /// <summary>
        /// Destroy an object on the path the running game supports: inside play mode Object.Destroy,
        /// outside it DestroyImmediate.
        /// </summary>
        public static void Kill(UnityEngine.Object o)
        {
            // Unity's overloaded == also treats an already destroyed object as null, so it returns
            // here too.
            if (o == null)
            {
                return;
            }
            // Destroy removes the object at the end of the current frame, while DestroyImmediate
            // removes it at once.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(o);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(o);
            }
        }
    }
}
