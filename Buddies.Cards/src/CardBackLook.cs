namespace Buddies.Cards
{
    /// The current panel's whole drawn look, replaced whole rather than field by field.
    public sealed class CardBackLook
    {
        public int Panel;
        public CardWhere Where;
        public int Away;

        /// A key that changes whenever anything drawn changes.
        public int Key()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + Panel;
                h = h * 31 + (int)Where;
                h = h * 31 + Away;
                // Null strings hash as empty, so null and "" give the same key; a hash collision
                // could leave a real change unseen.
                h = h * 31 + (PanelName ?? "").GetHashCode();
                h = h * 31 + (Name ?? "").GetHashCode();
                h = h * 31 + (ClassLine ?? "").GetHashCode();
                h = h * 31 + (WhereTag ?? "").GetHashCode();
                h = h * 31 + (Serial ?? "").GetHashCode();
                return h;
            }
        }

        public string PanelName = "THE FILE";
        public string Name = "";
        public string ClassLine = "";
        public string WhereTag = "IN THE ARCHIVE";
        public string Serial = "";
    }
}
