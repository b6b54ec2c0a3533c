using System;
using System.IO;
using System.Threading;
using Buddies.Body;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using UnityEngine;

namespace Buddies.Cards
{
    /// <summary>The Market's buddy portraits — one authority the Market rows AND the
    /// open view share, so a buddy looks the same between a row and its sheet.
    /// A held buddy reads its own look; every other buddy with a 64-hex seed reads
    /// the founder look derived directly from its seed.</summary>
    public static class MarketStills
    {
        const float PRIME_LIFE = 0.35f;          // the FormOf() fixture's life fraction

        static GameObject _go;
        static BuddyStills _stills;
        static ArchiveStore _store;
        static bool _failed;
        static bool _pruned;

        /// <summary>Bind the shelf so a held buddy reads its own look.</summary>
        public static void Bind(ArchiveStore store) { _store = store; }

        /// <summary>The buddy's portrait (null until baked / on a hostile seed) —
        /// the shared art both the Market rows and the open view adopt.</summary>
        public static Texture2D Get(string seed)
        {
            // An empty seed or a plate that cannot start yields null, so callers keep their
            // silhouette.
            if (string.IsNullOrEmpty(seed) || !Ensure()) return null;
            return _stills.Get(seed);
        }

        /// <summary>Scene left (or screen reloaded) — drop the bake plate.</summary>
        public static void Release()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null; _stills = null; _store = null;
        }

        static bool Ensure()
        {
            if (_stills != null) return true;
            // A failed start is not retried this session, so a throwing setup logs once instead of
            // every row.
            if (_failed) return false;
            var kit = PartsKit.Cached;
            // A missing or unready kit returns false without setting the failed flag, so a later
            // call starts the plate once parts are baked.
            if (kit == null || !kit.Ok) return false;   // a null kit is NOT a failure — retry when parts bake
            try
            {
                _go = new GameObject("market-stills");
                _go.AddComponent<Host>();
                _stills = _go.AddComponent<BuddyStills>();
                // The plate keeps at most 36 portraits loaded and bakes one per frame, trading
                // fill speed for frame time.
                _stills.MaxLoaded = 36;
                _stills.PerFrame = 1;
                _stills.Init(kit, BuddyTuneFile.LoadBaked());
                _stills.LifeOf = LifeOf;
                _stills.LookKey = LookKey;
                PruneFounders();
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Debug.LogError("[MARKET] the buddy portraits could not start ("
                    + e.GetType().Name + ": " + e.Message + ") -- rows keep the silhouette");
                // The half-built plate is destroyed so no orphan object keeps pumping.
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null; _stills = null;
                return false;
            }
        }

        /// <summary>Prune the stills shelf's founder PNGs older than 21 days. The
        /// founder look is reproducible from the seed, so nothing is lost. Runs once
        /// a session, off the main thread, and touches only the founder filename
        /// class (the <c>~fd-</c> marker).</summary>
        static void PruneFounders()
        {
            if (_pruned) return;
            // The flag is set before the work is queued, so a re-made plate never queues a second
            // prune.
            _pruned = true;                              // once a session — never per bake
            var dir = Path.Combine(Application.persistentDataPath, "stills");
            ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(_ =>
            {
                try
                {
                    if (!Directory.Exists(dir)) { return; }
                    // Files last written before this cutoff, 21 days back, are deleted; newer ones
                    // are kept.
                    var cutoff = DateTime.UtcNow.AddDays(-21);
                    int removed = 0;
                    foreach (var f in Directory.GetFiles(dir, "*~fd-*.png"))
                    {
                        try
                        {
                            // Each file is guarded alone, so one locked file does not stop the
                            // rest from being pruned.
                            if (File.GetLastWriteTimeUtc(f) < cutoff) { File.Delete(f); removed++; }
                        }
                        catch (Exception) { /* a locked file is skipped until next session */ }
                    }
                    if (removed > 0) Debug.Log("[MARKET] pruned " + removed + " old founder stills");
                }
                catch (Exception e) { Debug.Log("[MARKET] founder stills prune skipped: " + e.Message); }
            }));
        }

        static bool Held(string sid) => _store != null && _store.Get(sid) != null;

        static BuddyLife LifeOf(string sid)
        {
            if (Held(sid)) return SpeciesLook.Of(_store, sid);
            // With a shelf bound but no species slot, unheld buddies get no look rather than a
            // founder look.
            if (_store != null && !_store.SpeciesSlot) return null;   // no slot answer ⇒ none
            // any other 64-hex seed reads its founder look
            return Hex64(sid) ? Founder(sid) : null;
        }

        /// <summary>
        /// The key follows the same rule as LifeOf: held buddies use their own key, otherwise "fd"
        /// only when a founder look would be drawn.
        /// </summary>
        static string LookKey(string sid) => Held(sid) ? SpeciesLook.LookKey(_store, sid)
            : ((_store == null || _store.SpeciesSlot) && Hex64(sid) ? "fd" : null);

        /// <summary>The buddy AT PRIME OF LIFE, derived directly from its seed:
        /// <c>Founders.Build</c> → <c>GeneExpression.Express</c> →
        /// <c>FormPhen.Express</c> → <c>Reports.FormOf</c> at the prime-of-life
        /// fixture. Every seed has one founder, the same for the Market row and
        /// the open view.</summary>
        static BuddyLife Founder(string seed)
        {
            try
            {
                // The seed is normalised before building, so upper and lower case hex give the
                // same founder.
                var genome = GeneExpression.Express(Founders.Build(Rng.NormHex(seed), false));
                if (!FormGenome.Is(genome)) return null;   // a hostile / unknown seed class
                var phen = FormPhen.Express(genome);
                var f = new FormReport();
                // Mass is the adult mass and life sits at the fixed prime fraction, so every seed
                // is drawn fully grown at one life point.
                Reports.FormOf(phen, f, phen.AdultMass, 0.0, PRIME_LIFE);
                f.Valid = true;
                if (f.Traits == null) return null;         // a spawnless species — no body
                var d = new BuddyDetail
                {
                    PatKind = f.PatKind, PatHue = f.PatHue, PatFeed = f.PatFeed,
                    PatKill = f.PatKill, PatScale = f.PatScale, PatContrast = f.PatContrast,
                    LifeF = f.LifeF, Mass = f.Mass, AdultMass = f.AdultMass,
                };
                // The scar count is capped at 16, the most the detail is written to hold; any
                // further scars are dropped.
                int n = Math.Min(f.ScarCount, 16);
                for (int k = 0; k < n; k++)
                {
                    var s = f.Scars[k];
                    d.Scars[k] = new BuddyScar { Part = s.Part, TexU = s.U, TexV = s.V, Size = s.Size, Healed = s.Healed };
                }
                d.ScarCount = n;
                return new BuddyLife { Tree = f.Traits, Detail = d };
            }
            catch (Exception e)
            {
                // Only the first 12 characters of the seed go into the log.
                Debug.LogError("[MARKET] founder look of " + (seed.Length > 12 ? seed.Substring(0, 12) : seed)
                    + ": " + e.Message + " -- its seed's look");
                return null;
            }
        }

        static bool Hex64(string s)
        {
            // Only exactly 64 characters of 0-9, a-f or A-F pass; null, shorter or longer strings
            // fail.
            if (s == null || s.Length != 64) return false;
            foreach (var c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            return true;
        }

        /// <summary>Pumps the stills' bakes every frame.</summary>
        sealed class Host : MonoBehaviour
        {
            void Update() { if (_stills != null) _stills.Pump(); }
        }
    }
}
