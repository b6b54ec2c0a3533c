/*
 * Drives the capsule side of the market sheet, plus the card's extract, sell and send forms.
 * Capsule text from the file picker, the camera, the clipboard or a row tag reaches ReadCapsule.
 * ReadCapsule decodes it on a worker thread, refuses the wrong kind for the current mode and peeks
 * account capsules at the Nexus. PreviewTexts then turns the result into the strings
 * DrawCapPreview shows, and an armed second tap calls Redeem, which redeems at the Nexus or in the
 * local ArchiveStore. All state lives in the static class's fields, with _capMode choosing the
 * capsules page and CardDoor re-pointing the shared _store whenever a card hands in another
 * archive.
 */
using System;
using System.Threading.Tasks;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Cards
{
    public static partial class MarketSheet
    {
        // ============ the capsule arm: redeem, scan, share ==============================

        /// <summary>Open one of the player's own capsules: an account capsule or a locally made one.</summary>
        static void ShowMine(object tag)
        {
            // The tag's type decides the source: an account row builds its ticket from its cap and
            // key and also passes the cap, while a locally made row passes its stored code and an
            // empty string, with a different set of flags.
            if (tag is CapsuleRow mine)
            {
                OpenView(CapsuleKit.MakeTicket(mine.Cap, mine.Key), mine.Seed, true, true, false, mine.Cap);
                Play("toggle");
                return;
            }
            if (tag is CapsuleMadeRow made)
            {
                OpenView(made.Code, made.Seed, false, false, true, "");
                Play("toggle");
            }
        }

        /// <summary>Pick a text file and read its capsule.</summary>
        static void OpenFile()
        {
            // While a picker is already open, a second tap does nothing.
            if (NativeShare.Picking) return;
            Play("toggle");
            NativeShare.PickTextFile((text, why) =>
            {
                // The callback can arrive after the sheet was hidden or its store released, and it
                // is dropped then.
                if (_store == null || !Visible) return;
                if (text == null)
                {
                    // A cancel stays silent; any other failure shows the picker's reason, passed
                    // through J.Ascii with a limit of 50 and upper-cased.
                    if (why != "cancelled") { Play("error"); Toast("THE FILE WAS NOT READ - " + J.Ascii(why ?? "", 50).ToUpperInvariant(), true); }
                    return;
                }
                ReadCapsule(text, "the file");
            }, 4 * 1024 * 1024);
        }

        /// <summary>
        /// Read a capsule in the window: decode it off the main thread, refuse what this
        /// archive cannot redeem, peek an account capsule at the Nexus, then show the preview.
        /// </summary>
        static async void ReadCapsule(string text, string source, bool autoRedeem = false)
        {
            // Only one read runs at a time. _pvBusy is set just below and cleared only in the
            // finally, so every exit inside the try, including the early returns, releases it.
            if (_pvBusy) return;
            _capReadWhy = null;
            if (string.IsNullOrEmpty(text))
            {
                Play("error");
                _capReadWhy = "NOTHING TO READ IN " + source.ToUpperInvariant() + " - copy a capsule's code first";
                return;
            }
            // The old preview is wiped before the await, so while busy DrawCapPreview shows only
            // the READING header.
            _pvBusy = true; _pv = null; _pk = null; _pvLife = null; _pvGz = null; _pvStop = null;
            _capMode = CapMode.Preview; _scroll = 0f; _armed = null;
            _pvHead = "READING " + source.ToUpperInvariant() + "...";
            _pvName = ""; _pvLine = ""; _pvLife2 = ""; _pvCost = "";
            try
            {
                // These locals are assigned inside the worker lambda and read back on this thread
                // after the await.
                CapsuleRead r = null; Sim life = null; byte[] gz = null; string json = null; string lifeWhy = null;
                int jsonBytes = 0;
                await Task.Run(() =>
                {
                    r = CapsuleKit.Read(text);
                    // The life is opened only for capsules that carry one; a null result with
                    // lifeWhy set is turned into a refusal further down.
                    if (r.CarriesLife) life = CapsuleKit.OpenLife(r, out gz, out json, out lifeWhy);
                    // The life JSON's UTF-8 byte count is measured here, while still off the main
                    // thread, and later goes into CapsuleIn.JsonBytes.
                    if (json != null) jsonBytes = System.Text.Encoding.UTF8.GetByteCount(json);
                });
                // The store can be gone once the await resumes, and then the read is abandoned
                // without a message.
                if (_store == null) return;

                // Checks run in this order: not a capsule, an offline capsule in the online
                // archive, an account capsule offline, then a refused life. The first that matches
                // calls Refuse and ends the read.
                if (r.Kind == CapsuleKind.None) { Refuse("NOT A CAPSULE - " + r.Why.ToUpperInvariant()); return; }
                if (_online && r.Offline) { Refuse("AN OFFLINE " + r.KindName + " - redeem it in the OFFLINE archive (SYS > ACCOUNT > ARCHIVE OFFLINE)"); return; }
                if (!_online && r.Online) { Refuse("AN ACCOUNT'S CAPSULE - sign in and redeem it in your ONLINE archive (SYS > ACCOUNT)"); return; }
                if (r.CarriesLife && life == null) { Refuse("THE CAPSULE'S LIFE WAS REFUSED (" + (lifeWhy ?? "?").ToUpperInvariant() + ") - nothing was redeemed"); return; }

                _pv = r; _pvLife = life; _pvGz = gz; _pvJson = jsonBytes;
                // A 64-character seed is logged by its first 12 characters; any other capsule is
                // logged by its cap.
                UnityEngine.Debug.Log("[CAPSULE] read " + r.KindName + " from " + source +
                    (r.Seed.Length == 64 ? " (" + r.Seed.Substring(0, 12) + ")" : " (" + r.Cap + ")"));

                // Only account capsules are peeked; any other capsule is previewed from its
                // decoded data alone.
                if (r.Online)
                {
                    // Peek it: does the Nexus hold it for you, and at what price.
                    if (!Nexus.Ready) { Refuse(Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED - the capsule waits for it"); return; }
                    // PreviewTexts prefers the peek result in _pk, taking its seed, price, state
                    // and holder flags.
                    _pk = await Nexus.CapsulePeek(r.Cap, r.Key);
                    if (_store == null) return;
                }

                PreviewTexts();
                Play("toggle");
                // With DemoRedeem returning false here, only a caller that passes autoRedeem skips
                // the REDEEM button.
                if (autoRedeem || DemoRedeem()) Redeem();
            }
            catch (NexusException nx) { Refuse(nx.Say()); }
            catch (Exception e) { UnityEngine.Debug.LogError("[CAPSULE] read: " + e); Refuse("THE CAPSULE COULD NOT BE READ - " + J.Ascii(e.Message, 60).ToUpperInvariant()); }
            finally { _pvBusy = false; }
        }

        /// <summary>
        /// Sends the page back to Home and drops the preview, so DrawCapPreview has nothing to
        /// draw. _pvBusy is left to ReadCapsule's finally.
        /// </summary>
        static void Refuse(string why)
        {
            _capMode = CapMode.Home; _pv = null; _pk = null; _pvLife = null; _pvGz = null;
            // The reason is also written to the log, cut to 160 ASCII characters.
            _capReadWhy = why;                       // the card's capsules page shows why it refused
            Play("error");
            UnityEngine.Debug.Log("[CAPSULE] refused: " + J.Ascii(why, 160));
        }

        static void PreviewTexts()
        {
            // The seed the Nexus reports wins over the decoded one. When Ent finds no entity, the
            // name falls back to A BUDDY.
            var seed = _pk != null ? _pk.Seed : _pv.Seed;
            var e = Ent(seed);
            _pvName = e != null ? BuddyName.Upper(e) : "A BUDDY";
            _pvCol = RarCol(e);
            _pvLine = BuddyLine(e);
            // An empty seed gives a null key, and DrawCapPreview then neither draws a portrait nor
            // reserves its width.
            _pvSeed = string.IsNullOrEmpty(seed) ? null : seed;         // the portrait's key (null: no portrait)
            _pvStop = null;

            if (_pk != null)
            {
                var k = _pk;
                _pvHead = "A CAPSULE FROM " + (k.From.Length > 0 ? k.From.ToUpperInvariant() : "AN OPERATOR");
                _pvLife2 = k.Life ? "IT COMES WITH ITS MEMORIES" : "IT ARRIVES FRESH";
                // The total charge is the fee plus the price: a price of 40 with a fee of 10 gives
                // 50 and the text PRICE 40 + CURATOR FEE 10 = 50 BITS. A price of 0 shows the gift
                // line.
                _pvFee = k.Fee + k.Price;
                // A priced capsule pays its price to its maker plus the curator fee; a free one costs the fee only.
                _pvCost = k.Price > 0
                    ? "PRICE " + N(k.Price) + " + CURATOR FEE " + N(k.Fee) + " = " + N(_pvFee) + " BITS (the price goes to its maker)"
                    : "A GIFT - THE CURATOR FEE IS " + N(k.Fee) + " BITS";
                // Only the first matching reason is kept, in this order: own capsule, redeemed,
                // recalled, void, already held.
                if (k.Mine) _pvStop = "THIS IS YOUR OWN CAPSULE - RECALL it from YOUR CAPSULES";
                else if (k.State == "redeemed") _pvStop = "ALREADY REDEEMED" + (k.Taker.Length > 0 ? " BY " + k.Taker.ToUpperInvariant() : "");
                else if (k.State == "recalled") _pvStop = "ITS MAKER RECALLED IT";
                else if (k.State == "void") _pvStop = "VOID - THE BUDDY LEFT ITS MAKER";
                else if (k.Held) _pvStop = "YOU ALREADY HOLD THIS BUDDY";
            }
            else
            {
                // A capsule coming back to its own maker is free.
                var own = _pv.FromSoul.Length > 0 && _pv.FromSoul == _store.Soul12;
                // A capsule counts as own only when its FromSoul is non-empty and equals the
                // store's Soul12, so a capsule with no soul is never free.
                _pvHead = own ? "YOUR OWN CAPSULE, COMING BACK" : _pv.KindName + " FROM " + (_pv.From.Length > 0 ? _pv.From.ToUpperInvariant() : "AN OPERATOR");
                if (_pv.CarriesLife && _pvLife != null)
                    _pvLife2 = "ITS WHOLE LIFE IS INSIDE - " + (_pvLife.Alive ? "" : "AN ECHO, ") + _pvLife.Days + " DAYS LIVED" + (_pv.Nick.Length > 0 ? " - \"" + _pv.Nick.ToUpperInvariant() + "\"" : "");
                else _pvLife2 = _pv.Kind == CapsuleKind.PbStasis ? "ITS PROJECT BUDDY LIFE STAYS BEHIND - A FIRST LIFE FROM ITS SEED" : "A FIRST LIFE FROM ITS SEED";
                // The local path charges a flat 10 bits, or nothing for the player's own capsule.
                _pvFee = own ? 0 : 10;
                _pvCost = own ? "FREE - IT IS YOUR OWN" : "THE CURATOR FEE IS " + 10 + " BITS";
                // A seed already in the archive blocks the redeem.
                if (_store.Get(_pv.Seed) != null) _pvStop = "YOU ALREADY HOLD THIS BUDDY";
            }
            // The archive-full and bits checks fill _pvStop only when no earlier reason was set.
            // For example, a count of 50 with a cap of 50 reads THE ARCHIVE IS FULL (50 OF 50),
            // and 5 bits against a fee of 10 reads YOU NEED 10 BITS (YOU HOLD 5).
            if (_pvStop == null && _count >= _cap) _pvStop = "THE ARCHIVE IS FULL (" + _count + " OF " + _cap + ")";
            if (_pvStop == null && _bits < _pvFee) _pvStop = "YOU NEED " + N(_pvFee) + " BITS (YOU HOLD " + N(_bits) + ")";
        }

        // ============ REDEEM SCREEN ======================================================

        static void DrawCapPreview(ref float y, float w, float s, Palette P)
        {
            Section(ref y, w, "OPEN A CAPSULE", _pvBusy ? "reading..." : "", P);
            // While reading, or with nothing to preview, only the header note is drawn. Once
            // reading has ended, such as after a Refuse, the page falls back to Home.
            if (_pvBusy || (_pv == null && _pk == null))
            {
                Note(ref y, w, _pvHead, P.Gold, P);
                if (!_pvBusy) _capMode = CapMode.Home;
                return;
            }
            // The preview card grows for what it says, and the name block is kept clear of the portrait.
            float innerW = w - 24f * s;
            float hLife = H(_val, _pvLife2, innerW), hCost = H(_val, _pvCost, innerW);
            float hStop = _pvStop != null ? H(_val, _pvStop, innerW) : 0f;
            float textH = UIKit.LineH(_small) + 4f * s + UIKit.LineH(_big) + UIKit.LineH(_small) + 8f * s;
            float portSz = _pvSeed != null ? PORT_H * s : 0f;
            // The grow value pads the text block so it is at least as tall as the portrait plus 8.
            // For example, a text block of 60 next to a portrait of 92 gives 92 + 8 - 60 = 40; a
            // taller text block gives 0.
            float grow = _pvSeed != null ? Mathf.Max(0f, PORT_H * s + 8f * s - textH) : 0f;
            // The card height adds the top padding, the text, the growth, the life and cost lines,
            // the stop line plus its gap when present, and 54 for the button row.
            float ch = 10f * s + textH + grow + hLife + 4f * s + hCost + (hStop > 0 ? hStop + 6f * s : 0f) + 54f * s;
            var r = UiLayout.Place(UiSchema.MarketCapsuleRedeem, new Rect(0f, y, w, ch), UiAnchor.TopLeft);
            // Place can resize the card, so the inner width is recomputed from the placed rect.
            innerW = r.width - 24f * s;
            // A redeemable preview gets a gold border; a blocked one gets the line colour.
            UIKit.DrawPanel(r, P.Deep, _pvStop == null ? P.Gold : P.Line, UiSchema.MarketCapsuleRedeem, 12f, 2f, _pvStop == null ? 6f : 0f, 0f);
            float ly = r.y + 10f * s;
            // The portrait is painted only during Repaint and sits at the card's top right.
            if (_pvSeed != null && Event.current.type == EventType.Repaint)
                Portrait(new Rect(r.xMax - 12f * s - PORT_W * s, ly, PORT_W * s, PORT_H * s), _pvSeed, _pvCol);
            // The header, name and line are fitted into the inner width minus the portrait, so
            // they never run under it.
            Fit(new Rect(r.x + 12 * s, ly, innerW - portSz, UIKit.LineH(_small)), _pvHead, _small, P.Teal);
            ly += UIKit.LineH(_small) + 4 * s;
            Fit(new Rect(r.x + 12 * s, ly, innerW - portSz, UIKit.LineH(_big)), _pvName, _big, _pvCol);
            ly += UIKit.LineH(_big);
            Fit(new Rect(r.x + 12 * s, ly, innerW - portSz, UIKit.LineH(_small)), _pvLine, _small, P.Dim);
            ly += UIKit.LineH(_small) + 8 * s + grow;
            Label(new Rect(r.x + 12 * s, ly, innerW, hLife), _pvLife2, _val, P.Ink); ly += hLife + 4 * s;
            Label(new Rect(r.x + 12 * s, ly, innerW, hCost), _pvCost, _val, P.Gold); ly += hCost + 6 * s;
            if (_pvStop != null) Label(new Rect(r.x + 12 * s, ly, innerW, hStop), _pvStop, _val, P.Red);

            // An arm on the key c:redeem lasts 3 seconds, and while it holds, the button reads TAP
            // AGAIN.
            bool arm = _armed == "c:redeem" && Time.unscaledTime - _armedAt < 3f;
            // The && short-circuits, so when _pvStop is set the REDEEM button is not drawn at all.
            bool can = _pvStop == null && Btn(new Rect(r.xMax - 142 * s, r.yMax - 46 * s, 130 * s, 36 * s),
                arm ? "TAP AGAIN" : "REDEEM", UIKit.BtnPri);
            bool cancel = Btn(new Rect(r.x + 12 * s, r.yMax - 46 * s, 100 * s, 36 * s), "CANCEL", UIKit.Btn);
            // y is advanced before any button acts, so cancel's early return still leaves the
            // layout below in place.
            y += r.height + 6 * s;
            if (cancel) { _capMode = CapMode.Home; _pv = null; _pk = null; _pvLife = null; _pvGz = null; Play("back"); return; }
            // Redeem runs only when Armed returns true for this key. Its prompt names the fee only
            // when the fee is above zero.
            if (can && Armed("c:redeem", "TAP AGAIN TO REDEEM " + _pvName + (_pvFee > 0 ? " FOR " + N(_pvFee) + " BITS" : ""))) Redeem();
        }

        /// <summary>Cash the previewed capsule: an account capsule at the Nexus, any other in the local archive.</summary>
        static async void Redeem()
        {
            // Returns quietly when nothing is previewed or NexusReady is false, on both the
            // account and the local path.
            if (_pv == null || !NexusReady()) return;
            // The preview is held in a local because the fields are cleared after the await and at
            // the end of the local path.
            var cap = _pv;
            if (cap.Online)
            {
                // _busy also feeds CardBusy and the sell form's NEXUS IS ANSWERING message.
                _busy = true;
                try
                {
                    var bought = await Nexus.CapsuleRedeem(_store, cap.Cap, cap.Key);
                    if (_store == null) return;
                    // The toast names the first seed bought; an empty list passes an empty seed,
                    // and a null entity shows IT.
                    var got = Ent(bought.Seeds.Count > 0 ? bought.Seeds[0] : "");
                    Play("coins");
                    Haptics.Buzz(20);
                    Toast((got != null ? BuddyName.Upper(got) : "IT") + " IS YOURS"
                        + (bought.LifeSeeds.Count > 0 ? " - ITS LIFE CAME WITH IT" : "")
                        + (bought.Already ? " (ALREADY REDEEMED - APPLIED HERE)" : ""), false);
                    _capMode = CapMode.Home; _pv = null; _pk = null;
                    After();
                    // The capsule list is reloaded after After, so the capsules page reflects the
                    // redeem.
                    LoadCapsules();
                }
                catch (NexusException nx)
                {
                    Play("error");
                    Toast(nx.Say(), true);
                    // The Nexus message is both toasted and kept as _capReadWhy for the capsules
                    // page.
                    _capReadWhy = nx.Say();
                    _capMode = CapMode.Home;
                }
                finally { _busy = false; }
                return;
            }
            try
            {
                var input = new CapsuleIn
                {
                    Kind = cap.Kind == CapsuleKind.Stasis ? "stasis" : cap.Kind == CapsuleKind.WebCode ? "web" : "pb",
                    Seed = cap.Seed, From = cap.From, FromSoul = cap.FromSoul, Nick = cap.Nick,
                    Wins = cap.Wins, Losses = cap.Losses, Draws = cap.Draws, Battles = cap.Battles,
                    Gz = _pvGz, Sha = cap.Sha, JsonBytes = _pvJson, Life = _pvLife
                };
                var done = _store.RedeemCapsule(input);
                // A non-null Why from the store means refused. The preview stays up, so the player
                // can cancel or retry.
                if (done.Why != null) { Play("error"); Toast(done.Why.ToUpperInvariant(), true); return; }
                Play("coins");
                Haptics.Buzz(20);
                // A capsule that comes Back, a stasis capsule and a fresh-seed capsule each get
                // their own line.
                Toast(BuddyName.Upper(done.Name, input.Seed) + (done.Back ? " IS BACK - ITS LIFE WITH IT"
                    : input.Kind == "stasis" ? " IS YOURS - ITS WHOLE LIFE CAME WITH IT" : " IS YOURS - A FIRST LIFE FROM ITS SEED"), false);
                _capMode = CapMode.Home; _pv = null; _pvLife = null; _pvGz = null;
                After();
            }
            catch (Exception ex)
            {
                // An exception leaves the preview open and shows its message, cut to 60 ASCII
                // characters.
                UnityEngine.Debug.LogError("[CAPSULE] redeem: " + ex);
                Play("error");
                Toast("NOT REDEEMED - " + J.Ascii(ex.Message, 60).ToUpperInvariant(), true);
            }
        }

        // ============ SCAN ===============================================================

        static void StartScan()
        {
            // Any running scanner is stopped first, so two cameras never run at once.
            StopScan();
            _scanner = new CapsuleScanner();
            // Start returns an enumerator, which Tick steps one MoveNext per frame.
            _scanStart = _scanner.Start();
            _capMode = CapMode.Scan;
            _capReadWhy = null;
            _scroll = 0f;
            // The screen is kept awake while scanning; StopScan restores the system setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Play("toggle");
        }

        static void StopScan()
        {
            // With no scanner running, only _scanStart is cleared, so callers can call this at any
            // time.
            _scanStart = null;
            if (_scanner != null)
            {
                _scanner.Stop();
                _scanner = null;
                Screen.sleepTimeout = SleepTimeout.SystemSetting;
            }
        }

        /// <summary>Drive the camera while the scan page is up; a found code is read at once.</summary>
        public static void Tick()
        {
            if (_scanner == null) return;
            // Hiding the sheet, leaving the capsules tab or leaving the scan page shuts the camera
            // off on the next tick.
            if (!Visible || _tab != Capsules || _capMode != CapMode.Scan) { StopScan(); return; }
            // The start enumerator is stepped until it reports done, then dropped.
            if (_scanStart != null && !_scanStart.MoveNext()) _scanStart = null;
            _scanner.Tick();
            var found = _scanner.TakeFound();
            if (found != null)
            {
                // The camera stops before the read. ReadCapsule is async void, so this tick does
                // not wait for it.
                StopScan();
                Haptics.Buzz(20);
                UI.Snd.Play("reveal");
                ReadCapsule(found, "the camera");
            }
        }

        static void DrawCapScan(ref float y, float w, float vh, float s, Palette P)
        {
            Section(ref y, w, "SCAN A CAPSULE", "point the camera at its QR", P);
            // The viewfinder is a square whose side is the smaller of the width and the view
            // height minus 120 scaled units.
            float side = Mathf.Min(w, vh - 120f * s);
            var view = UiLayout.Place(UiSchema.MarketCapsuleScan, new Rect((w - side) / 2f, y, side, side), UiAnchor.TopLeft);
            UIKit.DrawPanel(new Rect(view.x - 4f * s, view.y - 4f * s, view.width + 8f * s, view.height + 8f * s), P.Deep, P.Gold, UiSchema.MarketCapsuleScan, 10f, 2f, 6f, 0f);
            if (_scanner != null && _scanner.Live) _scanner.Draw(view);
            else
            {
                // The status text shows the scanner's error first, then a camera permission
                // prompt, then a starting message.
                string say = _scanner != null
                    ? _scanner.Why ?? (_scanner.Asking ? "ALLOW THE CAMERA TO SCAN" : "STARTING THE CAMERA...")
                    : "";
                Label(new Rect(view.x + 16f * s, view.y + view.height / 2f - 20f * s, view.width - 32f * s, 40f * s), say, _smallC,
                    _scanner != null && _scanner.Why != null ? P.Red : P.Dim);
            }
            // The aiming corners.
            if (Event.current.type == EventType.Repaint && _scanner != null && _scanner.Live)
            {
                // The aiming box is 70% of the view width and centred. The top offset also uses
                // the width because the view is square.
                float box = view.width * 0.7f;
                float bx = view.x + (view.width - box) / 2f;
                float by = view.y + (view.width - box) / 2f;
                float len = 26f * s, th = 4f * s;
                var col = GUI.color; GUI.color = P.Gold;
                foreach (var c in new[] { new Vector2(bx, by), new Vector2(bx + box, by), new Vector2(bx, by + box), new Vector2(bx + box, by + box) })
                {
                    // dx and dy point each corner's bars inward: the left and top corners extend
                    // right and down, the others left and up, and each corner gets a horizontal
                    // and a vertical bar len long and th thick.
                    float dx = c.x > bx ? -1f : 1f;
                    float dy = c.y > by ? -1f : 1f;
                    GUI.DrawTexture(new Rect(dx > 0f ? c.x : c.x - len, dy > 0f ? c.y : c.y - th, len, th), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(dx > 0f ? c.x : c.x - th, dy > 0f ? c.y : c.y - len, th, len), Texture2D.whiteTexture);
                }
                GUI.color = col;
            }
            // Any height Place added to the view beyond the square side is added to y.
            y += side + 10f * s + (view.height - side);
            bool paste = Btn(new Rect(0f, y, (w - 6f * s) / 2f, 40f * s), "PASTE INSTEAD", UIKit.Btn);
            bool cancel = Btn(new Rect((w + 6f * s) / 2f, y, (w - 6f * s) / 2f, 40f * s), "CANCEL", UIKit.Btn);
            y += 46f * s;
            // Paste reads whatever text is on the clipboard; an empty clipboard ends in
            // ReadCapsule's NOTHING TO READ message.
            if (paste) { StopScan(); _capMode = CapMode.Home; ReadCapsule(NativeShare.Clipboard, "the clipboard"); return; }
            if (cancel) { StopScan(); _capMode = CapMode.Home; Play("back"); }
        }

        static bool DemoRedeem()
        {
            return false;
        }

        /// <summary>The gate on the redeem demo: a local backend when online, a sandbox archive when offline.</summary>
        static bool DemoAllowed()
        {
            // Online, the gate requires a local Nexus target; offline, it requires a sandbox
            // archive. A refusal is logged as an error along with the target or the archive slot.
            bool ok = _online ? Nexus.Target.IsLocal : _store.IsSandbox;
            if (!ok)
                UnityEngine.Debug.LogError("[CAPSULE] DEV demo REFUSED: " + (_online
                    ? "the target is " + Nexus.Target + " (the private backend only -- BD-111)"
                    : "the archive is '" + _store.Slot + "' (a sandbox only -- BD-69)"));
            return ok;
        }

        public static void DevCapsules() { }

        // ============ THE CARD ARM =======================================================

        public static void CardOpen(ArchiveStore store)
        {
            // CardOpen only sets the store and flags a fresh snapshot; the snapshot itself is
            // taken by the next CardDoor.
            if (store == null) return;
            _store = store;
            _cardNeed = true;
            _armed = null;
            _toast = null;
        }

        /// <summary>Point the market at the card's archive, and take a fresh snapshot when it changed.</summary>
        static void CardDoor(ArchiveStore store)
        {
            // The store is compared by reference, so only a different ArchiveStore instance forces
            // a new snapshot.
            if (!ReferenceEquals(_store, store)) { _store = store; _cardNeed = true; }
            if (!_cardNeed) return;
            _cardNeed = false;
            _dragged = false;
            _pressing = false;
            // After a snapshot, the drag and press flags are reset so a gesture does not carry
            // over to the new archive.
            Snapshot();
        }

        public static bool CardBusy => _busy;
        public static string CardSaid(out bool bad)
        {
            // bad is returned on every call, but the text comes back only within 2.8 seconds of
            // the toast.
            bad = _toastBad;
            return _toast != null && Time.unscaledTime - _toastAt < 2.8f ? _toast : null;
        }
        public static bool CardArmed(string key) =>
            _armed != null && _armed == key && Time.unscaledTime - _armedAt < 3f;

        /// <summary>Pay to extract a buddy (the card's EXTRACT BUDDY).</summary>
        public static bool CardExtract(ArchiveStore store, EntityRow r)
        {
            // The store is synced before the busy check, so even a refused call points the market
            // at the card's archive.
            if (store == null || r == null) return false;
            CardDoor(store);
            if (_busy) return false;

            var their = BuddyName.Upper(r.Name ?? "IT", r.Id);
            // A buddy with a shelf tag cannot be extracted, and the toast names that tag.
            var tag = store.ShelfTag(r.Id);
            if (tag != null) { Play("error"); Toast(their + " IS " + tag + " - it cannot be given to the Curator", true); return false; }

            var pay = SpeciesPrice.ExtractPay(store, r.Id);
            // The payment goes through only when ExtractArmed returns true for the key x: followed
            // by the buddy's id.
            if (!ExtractArmed("x:" + r.Id, r, pay)) return false;

            Extract(r, pay);
            return true;
        }

        public static bool CardListVisible => _cardListOn;
        public static void CardListOpen(ArchiveStore store, EntityRow row)
        {
            if (store == null || row == null) return;
            CardDoor(store);
            // Re-read so the price and the state are this archive's.
            var r = store.Get(row.Id) ?? row;
            _sellSeed = r.Id; _sellRow = r;
            _sellPrice = SpeciesPrice.OfferPrice(store, r.Id);
            SellTexts();
            _cardListSub = BuddyName.Upper(r.Name ?? "?", r.Id) + "  -  it waits for a buyer, out of the vale, and its memories go with it";
            _toast = null; _armed = null; _dragged = false;
            _cardListOn = true; _cardListAt = Time.unscaledTime;
            Haptics.Buzz(8);
            UI.Snd.Play("panel.open");
        }
        public static void CardListClose()
        {
            _cardListOn = false; _sellSeed = null; _sellRow = null; _armed = null;
        }

        /// <summary>The sell form over the card: the buddy, the price, and the list button.</summary>
        public static bool CardListDraw()
        {
            // Returns true while the form is drawn and takes the input, so the caller can skip its
            // own handling.
            if (!_cardListOn || _store == null) return false;
            var ev = Event.current;
            var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Rect safe = Screen.safeArea;
            Styles(P);

            // Once the buddy is listed (or gone), the form closes itself.
            if (_online && !_busy && (_sellRow == null || _listed.Contains(_sellRow.Id))) { CardListClose(); return false; }

            // An ease over 0.22 seconds: e rises from 0 to 1, fading the backdrop up to 0.66 alpha
            // and sliding the panel up from 40 scaled units below.
            float e = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _cardListAt) / 0.22f));
            if (ev.type == EventType.Repaint)
            {
                var col = GUI.color; GUI.color = new Color(4f / 255f, 10f / 255f, 20f / 255f, 0.66f * e);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = col;
            }
            float w = Mathf.Min(safe.width - 20f * s, 460f * s);
            float x = Screen.width / 2f - w / 2f; float innerW = w - 20f * s;
            string signIn = "Selling a buddy happens ONLINE. Sign in from SYS > ACCOUNT to sell it to another operator - its memories go with it.";
            float subH = H(_val, _online ? _cardListSub : signIn, innerW - 24f * s) + 16f * s;
            // The panel height is the header, the subtitle, a gap, 156 for the sell area only when
            // online, and 58 for the toast band.
            float panH = 60f * s + subH + 6f * s + (_online ? 156f * s : 0f) + 58f * s;
            // Centred in the band between the system bars.
            float cy = Screen.height - safe.yMax + safe.height / 2f;
            // While the OS chrome is shown, the form is centred in its band instead.
            if (OsChrome.Shown) { OsChrome.Band(out float mt, out float mb); cy = (mt + mb) / 2f; }
            Rect panel = UiLayout.Place(UiSchema.MarketListFrame, new Rect(x, cy - panH / 2f + (1f - e) * 40f * s, w, panH), UiAnchor.Center);
            w = panel.width; innerW = w - 20f * s;

            if (ev.type == EventType.Repaint)
            {
                var col = GUI.color; GUI.color = new Color(1, 1, 1, e);
                UIKit.DrawPanel(panel, P.Surface, P.Border, UiSchema.MarketListFrame, 16f, 2.5f, 12f, 3f); GUI.color = col;
            }
            Label(new Rect(panel.x + 16f * s, panel.y + 10f * s, w - 80f * s, UIKit.LineH(_head) + 6f * s), "SELL THIS BUDDY", _head, P.Ink);
            var close = UiLayout.Place(UiSchema.MarketListClose, new Rect(panel.xMax - 50f * s, panel.y + 8f * s, 40f * s, 40f * s), UiAnchor.TopRight);
            // Closing is blocked while a Nexus call is running.
            if (UIKit.Button(close, "", UIKit.Btn) && !_busy) { Play("back"); CardListClose(); ev.Use(); return true; }
            UIKit.DrawPix(close, "close", P.Ink, 0.5f);
            // A tap outside the form closes it.
            if (ev.type == EventType.MouseDown && !panel.Contains(ev.mousePosition) && !_busy) { CardListClose(); ev.Use(); return true; }

            // The content area starts PORT_W scaled units below the panel top, leaving room for
            // the header and close button.
            var clip = new Rect(panel.x + 10f * s, panel.y + PORT_W * s, innerW, panel.height - PORT_W * s - 10f * s);
            GUI.BeginGroup(clip);
            float gy = 0f;
            Note(ref gy, innerW, _online ? _cardListSub : signIn, _online ? P.Dim : P.Red, P);
            if (_online && _sellRow != null) DrawSellPanel(ref gy, innerW, s, P);
            GUI.EndGroup();

            // The busy message takes precedence over any toast.
            string say = _busy ? "THE NEXUS IS ANSWERING..." : _toast != null && Time.unscaledTime - _toastAt < 2.8f ? _toast : null;
            if (say != null)
            {
                bool bad = !_busy && _toastBad;
                var pill = UiLayout.Place(UiSchema.MarketToast, new Rect(panel.x + 20f * s, panel.yMax - 52f * s, w - 40f * s, 40f * s), UiAnchor.Bottom);
                UIKit.DrawPanel(pill, P.Deep, bad ? P.Red : P.Gold, UiSchema.MarketToast, 10f, 2f, 6f, 0f);
                Fit(new Rect(pill.x + 10f * s, pill.y + 10f * s, pill.width - 20f * s, 20f * s), say, _row, bad ? P.Red : P.Gold);
            }
            // Leftover mouse and scroll events are consumed, so the card under the form does not
            // react to them.
            if (ev.isMouse || ev.type == EventType.ScrollWheel) { if (ev.type != EventType.Used) ev.Use(); }
            return true;
        }

        public static bool CardSendVisible => _cardSendOn;
        public static string CardSendId => _cardSendId;

        /// <summary>Open a buddy's make page inside the card, on the capsules tab.</summary>
        public static void CardSendOpen(ArchiveStore store, EntityRow row)
        {
            if (store == null || row == null) return;
            CardDoor(store);
            // Work on the store's own row.
            var r = store.Get(row.Id) ?? row;
            // The scanner and any open view are shut before switching to the capsules tab and
            // opening the make page.
            StopScan();
            CloseView();
            _tab = Capsules;
            OpenMake(r);
            _cardSendId = r.Id;
            // The mode OpenMake chose is recorded for the send form.
            _cardSendMode = _capMode;
            _toast = null; _armed = null; _dragged = false; _pressing = false;
            _cardSendScroll = 0f; _cardSendH = 0f;
            _cardFling.Stop();
            _cardSendOn = true; _cardSendAt = Time.unscaledTime;
            Haptics.Buzz(8);
            UI.Snd.Play("panel.open");
        }

        public static void CardSendClose()
        {
            // A second close does nothing. Otherwise it mirrors CardSendOpen, stopping the
            // scanner, closing the view and returning the capsules page to Home.
            if (!_cardSendOn) return;
            _cardSendOn = false;
            _capCard = false;
            StopScan();
            CloseView();
            _capMode = MarketSheet.CapMode.Home;
            _mkRow = null;
            _armed = null;
        }
    }
}
