using System.Collections.Generic;
using UnityEngine;
using Buddies.Scan;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// The card's back: ten panels (THE FILE, then the card's tabs, CardBackGeo.PanelTab), the
    /// one shown remembered across cards (<see cref="PanelMem"/>). The coat is baked by
    /// <see cref="CardPainter.PaintBack"/>; the panel's words are drawn live over the back's screen
    /// and its keys are read here: flip, decorate, the shift keys, the dots and the rails.
    /// </summary>
    public static class CardBack
    {
        /// <summary>What the file's best-friend line reads from.</summary>
        public interface IFileSource
        {
            /// <summary>"" when it has no friend yet; null when there is nothing to read it from.</summary>
            string BestFriendName { get; }
        }

        /// <summary>THE FILE: the buddy's papers, every line ready to show ("" when it has none).</summary>
        public sealed class FileFacts
        {
            public string Name = "", Nick = "", ClassRow = "", Worth = "";
            public bool Fav, Species;
            public string Gen = "", Stage = "", Tier = "", Carrier = "", Sire = "";
            public CardWhere Where = CardWhere.None;
            public string WhereTag = "", ValeName = "", Meaning = "";
            public string Serial = "", Soul = "", SoulShort = "", Secured = "", Sealed = "", Biome = "", Catalyst = "";
        }

        /// <summary>The panel last shown, 0 (THE FILE) to 9; kept for the next card.</summary>
        public static int PanelMem;
        /// <summary>The back is up and has stopped turning.</summary>
        public static bool Landed;
        /// <summary>The flip medallion on screen, while the back is up.</summary>
        public static Rect FlipRect;

        public enum Tap { None, Flip, Decorate, Panel }

        static readonly DossierPanel _panel = new DossierPanel();
        static readonly List<DSection> _file = new List<DSection>();
        static FileFacts _fileFor;
        static Dossier _fileD;
        static bool _down;
        static Vector2 _downAt;
        static float _downT;

        /// <summary>The ink of each place a card can be.</summary>
        public static Color WhereColor(CardWhere w)
        {
            switch (w)
            {
                case CardWhere.Vale: return new Color(0.345f, 0.784f, 0.941f, 1f);
                case CardWhere.Market: return new Color(1f, 0.808f, 0.29f, 1f);
                case CardWhere.Capsule: return new Color(0.69f, 0.56f, 1f, 1f);
                case CardWhere.Home: return CardPainter.HomeInk;
                case CardWhere.Archive: return new Color(0.498f, 0.89f, 0.816f, 1f);
                default: return new Color(0.624f, 0.733f, 0.902f, 1f);
            }
        }

        /// <summary>The words of a place, as the back's tag shows them.</summary>
        public static string WhereWords(CardWhere w)
        {
            switch (w)
            {
                case CardWhere.Vale: return "IN THE VALE";
                case CardWhere.Market: return "ON THE MARKET";
                case CardWhere.Capsule: return "IN A CAPSULE";
                case CardWhere.Home: return "AT HOME";
                case CardWhere.Archive: return "IN THE ARCHIVE";
                default: return "";
            }
        }

        /// <summary>The panel's sections: THE FILE's papers, else the dossier's tab behind the panel.</summary>
        public static List<DSection> SectionsOf(int panel, Dossier d, FileFacts f)
        {
            if (panel <= 0) return FileSections(f, d);
            int tab = CardBackGeo.PanelTab[Mathf.Clamp(panel, 1, CardBackGeo.Panels - 1)];
            return d != null && tab >= 0 ? d.Tab(Dossier.TABS[tab]) : null;
        }

        /// <summary>THE FILE as sections (made once per file).</summary>
        public static List<DSection> FileSections(FileFacts f, IFileSource src)
        {
            if (ReferenceEquals(f, _fileFor) && ReferenceEquals(src, _fileD)) return _file;
            _fileFor = f; _fileD = src as Dossier;
            _file.Clear();
            if (f == null) return _file;
            var P = ArchiveTheme.P;
            var id = new DSection { Title = "IDENTITY", Accent = CardFacts.Hex("#4ff0c0") };
            id.Row("NAME", f.Name).Row("NICKNAME", f.Nick.Length > 0 ? f.Nick : "-").Row("FAVOURITE", f.Fav ? "YES" : "-");
            if (f.ClassRow.Length > 0) id.Row("CLASS", f.ClassRow);
            if (f.Worth.Length > 0) id.Row("WORTH", f.Worth);
            _file.Add(id);
            if (f.Species)
            {
                var fam = new DSection { Title = "ITS FAMILY", Accent = CardFacts.Hex("#ff7ad6") };
                fam.Row("GENERATION", f.Gen);
                if (f.Stage.Length > 0) fam.Row("AGE", f.Stage);
                if (f.Tier.Length > 0) fam.Row("RARITY", f.Tier);
                if (f.Carrier.Length > 0) fam.Row("MOTHER", f.Carrier);
                if (f.Sire.Length > 0) fam.Row("FATHER", f.Sire);
                if (f.Carrier.Length == 0 && f.Sire.Length == 0) fam.Text("The first of its line - grown from its seed.");
                _file.Add(fam);
            }
            var where = new DSection { Title = "WHERE IT IS", Accent = f.Where == CardWhere.None ? P.Dim : WhereColor(f.Where) };
            where.Row("NOW", f.WhereTag);
            if (f.ValeName.Length > 0) where.Row("VALE", f.ValeName);
            string friend = src != null ? src.BestFriendName : null;
            if (friend != null) where.Row("BEST FRIEND", friend.Length > 0 ? friend : "NO FRIEND YET");
            if (f.Meaning.Length > 0) where.Text(f.Meaning);
            _file.Add(where);
            var num = new DSection { Title = "ITS NUMBER", Accent = CardFacts.Hex("#ffce4a") };
            num.Row("No.", f.Serial).Row("SOUL KEY", f.Soul.Length > 0 ? f.Soul : f.SoulShort);
            if (f.Secured.Length > 0) num.Row("JOINED YOU", f.Secured);
            if (f.Sealed.Length > 0) num.Row("LAST SAVED", f.Sealed);
            if (f.Biome.Length > 0) num.Row("FROM", f.Biome);
            if (f.Catalyst.Length > 0) num.Row("SPECIAL", f.Catalyst);
            _file.Add(num);
            CardInk.Dress(_file);
            return _file;
        }

        /// <summary>Turn to another panel; the look of the back changes with it.</summary>
        public static void Go(int panel, CardDeck deck)
        {
            panel = Mathf.Clamp(panel, 0, CardBackGeo.Panels - 1);
            if (panel == PanelMem) return;
            PanelMem = panel;
            _panel.ResetScroll();
            if (deck != null) deck.RebakeBack();
            Snd.Play("card.page", 1f, 0f);
            Haptics.Buzz(6);
        }

        public static void Tick(float dt, Dossier d) { _panel.Tick(dt, d); }
        public static void Release() { _panel.Release(); }

        /// <summary>
        /// Draws the shown panel over the back's screen and reads a tap on the back: the keys it
        /// names, a turn of the panel, or nothing. Call from OnGUI while the card is turned.
        /// </summary>
        public static Tap Draw(CardDeck deck, Dossier d, FileFacts f)
        {
            Landed = deck != null && deck.BackLanded;
            if (!Landed) { FlipRect = default(Rect); return Tap.None; }
            FlipRect = deck.BackRectOf(R(CardBackGeo.Flip));
            Rect body = deck.BackRectOf(R(CardBackGeo.Body));
            Rect inner = new Rect(body.x + 8f * UIKit.Scale, body.y + 6f * UIKit.Scale, body.width - 16f * UIKit.Scale, body.height - 12f * UIKit.Scale);
            Event e = Event.current;
            _panel.HandleDrag();
            List<DSection> secs = SectionsOf(PanelMem, d, f);
            _panel.ExternalOffset = 0f;
            _panel.Draw(inner, secs, PanelMem == 0 ? null : d);

            if (e.type == EventType.MouseDown && !_panel.OwnsGesture)
            {
                _down = true; _downAt = e.mousePosition; _downT = Time.unscaledTime;
            }
            else if (e.type == EventType.MouseUp && _down)
            {
                _down = false;
                if (_panel.OwnsGesture || (e.mousePosition - _downAt).magnitude > 12f * UIKit.Scale || Time.unscaledTime - _downT > 0.6f) return Tap.None;
                Vector2 cu;
                if (!deck.BackPointOf(e.mousePosition, out cu)) return Tap.None;
                int dot;
                BackZone z = CardBackGeo.ZoneAt(cu.x, cu.y, 8f, out dot);
                switch (z)
                {
                    case BackZone.KeyFlip: e.Use(); return Tap.Flip;
                    case BackZone.KeyDecorate: e.Use(); return Tap.Decorate;
                    case BackZone.Prev: Go(PanelMem - 1, deck); e.Use(); return Tap.Panel;
                    case BackZone.Next: Go(PanelMem + 1, deck); e.Use(); return Tap.Panel;
                    case BackZone.Dot: Go(dot, deck); e.Use(); return Tap.Panel;
                    case BackZone.RailTop:
                    case BackZone.RailBottom:
                        Go(PanelMem + (cu.x < CardBackGeo.W / 2f ? -1 : 1), deck); e.Use(); return Tap.Panel;
                }
            }
            return Tap.None;
        }

        static Rect R(CardBackGeo.Box b) { return new Rect(b.X, b.Y, b.W, b.H); }
    }
}
