using System;
using UnityEngine;
using Buddies.Body;
using Buddies.Data;
using Buddies.Evolution.Pixels;

namespace Buddies.Cards
{
    /// <summary>
    /// The card's creature as a live stage: built from the buddy's own body (its species life when
    /// it has one) in its war dress, framed for the card's window or for the whole inspected body,
    /// and the looks it wears asleep, and for the glimpse it gives when woken.
    /// </summary>
    public sealed partial class CardScreen
    {
        /// <summary>A stage holding the one buddy, under world, its camera placed at the card's angle.</summary>
        public static BuddyStage CardStageOf(PartsKit kit, BuddyTuneFile tune, WarDressKit dress, ArchiveStore store, string id,
                                             Transform world, Action<BuddyStage.Creature, BuddyState> look, Camera cam)
        {
            if (kit == null || world == null || string.IsNullOrEmpty(id)) return null;
            var stage = new BuddyStage(kit, world) { IdleLife = false, Actors = true, Override = look };
            if (tune != null) { stage.Tune = tune.form; stage.Anim = tune.anim; stage.Fx = tune.fx; }
            BuddyLife life = SpeciesLook.Of(store, id);
            stage.Build(new[] { id }, new[] { life });
            Dress(stage, dress, store, id);
            stage.CamTheta = FaceThetaNow;
            stage.CamPhi = FacePhiNow;
            stage.Step(0.02);
            if (cam != null) stage.PlaceCamera(cam);
            return stage;
        }

        /// <summary>The same buddy asleep: the stage the home card's sleeping stills are made from.</summary>
        public static BuddyStage SleepingOf(PartsKit kit, BuddyTuneFile tune, WarDressKit dress, ArchiveStore store, string id,
                                            Transform root, Camera cam, Action<BuddyStage.Creature, BuddyState> look)
        {
            BuddyStage stage = CardStageOf(kit, tune, dress, store, id, root, look ?? ((c, S) => RestLook(S)), null);
            if (stage == null) return null;
            stage.Pose = "sleep";
            stage.Step(0.3);
            if (cam != null && FrameWindow(stage, root, CardPainter.Window.width / CardPainter.Window.height)) stage.PlaceCamera(cam);
            return stage;
        }

        /// <summary>The buddy's war dress for its arena level, when a dress kit has been loaded.</summary>
        static void Dress(BuddyStage stage, WarDressKit dress, ArchiveStore store, string id)
        {
            if (dress == null || store == null || stage.Creatures.Count == 0 || stage.Creatures[0].Fig == null) return;
            try
            {
                Entity e = SpeciesLook.War(store, id) ?? Entity.GenerateComplexEntity(id);
                WarDress.Attach(stage.Creatures[0].Fig, dress, id, e.FormFactor, e.Materiality, store.BattleRec(id).Level);
            }
            catch (Exception ex) { Debug.LogWarning("[CARD] war dress: " + ex.Message); }
        }

        /// <summary>Frame the whole body in a view of this aspect; false while the body is not there yet.</summary>
        public static bool FrameWhole(BuddyStage stage, Transform world, float aspect)
        {
            Bounds b;
            if (!BodyBounds(stage, world, out b)) return false;
            Fit(stage, world, b.center, b.extents, aspect, 1.1f);
            return true;
        }

        /// <summary>Frame the head and shoulders, as the card's window shows them; false while the body is not there yet.</summary>
        public static bool FrameWindow(BuddyStage stage, Transform world, float aspect)
        {
            Bounds b;
            if (!BodyBounds(stage, world, out b)) return false;
            // The upper half of the body, its centre a little above the body's.
            Vector3 c = b.center + new Vector3(0f, b.extents.y * 0.45f, 0f);
            Vector3 ext = new Vector3(b.extents.x, b.extents.y * 0.6f, b.extents.z);
            Fit(stage, world, c, ext, aspect, 1.05f);
            return true;
        }

        static bool BodyBounds(BuddyStage stage, Transform world, out Bounds b)
        {
            b = default(Bounds);
            if (stage == null || world == null || stage.Creatures.Count == 0 || stage.Creatures[0].Fig == null) return false;
            bool any = false;
            foreach (Renderer r in world.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || BuddyMotes.IsMotes(r) || r.gameObject.name == "ground") continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return any && b.size.sqrMagnitude > 1e-6f;
        }

        static void Fit(BuddyStage stage, Transform world, Vector3 center, Vector3 ext, float aspect, float margin)
        {
            stage.CamTarget = -world.InverseTransformPoint(center);
            // The stage's camera sees 40 degrees up and down.
            float fy = Mathf.Tan(20f * Mathf.Deg2Rad), fx = fy * Mathf.Max(0.1f, aspect);
            stage.CamRadius = Mathf.Max(ext.x * margin / fx, ext.y * margin / fy) + ext.z;
        }

        /// <summary>Asleep: eyes shut, the gaze still, barely stirring.</summary>
        public static void RestLook(BuddyState S)
        {
            S.sleep = true;
            S.eyeOpen = 0.05;
            S.arousal = 0.1;
            S.curious = 0;
            S.gazeK = 0;
        }

        /// <summary>
        /// The glimpse a woken buddy gives, t seconds after the touch: the eyes open over the first
        /// second, it looks about, curious, then its eyes fall shut again by 6.2 s.
        /// </summary>
        public static void GlimpseLook(float t, BuddyState S)
        {
            S.sleep = false;
            float open = Mathf.Clamp01(t / 0.9f) * Mathf.Clamp01((6.2f - t) / 1.2f);
            S.eyeOpen = 0.05 + 0.95 * open;
            S.arousal = 0.18 + 0.32 * open;
            S.curious = open;
            // a slow look left, right and back at the one who woke it
            S.gazeX = Math.Sin(t * 1.3) * 0.35 * open;
            S.gazeY = Math.Sin(t * 0.7 + 0.4) * 0.12 * open;
            S.gazeK = open;
        }
    }
}
