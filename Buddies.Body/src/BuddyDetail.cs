namespace Buddies.Body
{
    // the gene/pattern block decides the coat; life, scars and limp describe the body,
    // mass against adult mass gives the display size
    public sealed class BuddyDetail
    {
        public const int MAX_SCARS = 16;

        public int PatKind;
        public int PatHue;
        public float PatFeed;
        public float PatKill;
        public float PatScale = 1f;
        public float PatContrast;
        public float LifeF;
        public int ScarCount;
        public float Limp;
        public float Mass = 1f;
        public float AdultMass = 1f;
        public readonly BuddyScar[] Scars = new BuddyScar[MAX_SCARS];

        // body mass grows the figure toward its adult size: frame x 0.2..1.6 (~8x mass);
        // an unset adult mass keeps the full size
        public float SizeK
        {
            get
            {
                // Example: mass 1 against adult 8 gives a cube root of 0.5; mass 8 against 1 gives
                // 2, capped at 1.6.
                if (AdultMass < 1e-4f) return 1f;
                float r = (float)System.Math.Pow(System.Math.Max(0.01f, Mass / AdultMass), 1.0 / 3.0);
                return r < 0.2f ? 0.2f : (r > 1.6f ? 1.6f : r);
            }
        }

        // changes whenever the coat pattern must rebuild
        public string Key
        {
            get
            {
                // Floats are rounded to fixed digits so tiny drift does not force a rebuild; Limp,
                // scars and mass do not affect the coat.
                return PatKind + "/" + PatHue + "/" + PatFeed.ToString("0.0000") + "/" + PatKill.ToString("0.0000")
                   + "/" + PatScale.ToString("0.00") + "/" + PatContrast.ToString("0.00");
            }
        }

        public BuddyDetail Copy()
        {
            BuddyDetail d = new BuddyDetail();
            d.PatKind = PatKind; d.PatHue = PatHue; d.PatFeed = PatFeed; d.PatKill = PatKill;
            d.PatScale = PatScale; d.PatContrast = PatContrast; d.LifeF = LifeF; d.Mass = Mass; d.AdultMass = AdultMass;
            d.ScarCount = ScarCount; d.Limp = Limp;
            // Scars are copied element by element, so the copy's array is its own even though the
            // field is readonly.
            System.Array.Copy(Scars, d.Scars, MAX_SCARS);
            return d;
        }
    }
}
