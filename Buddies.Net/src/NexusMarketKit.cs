namespace Buddies.Net
{
    /// <summary>The market's id rules as the account state carries them.</summary>
    public static class NexusMarketKit
    {
        /// <summary>A piece id: "kind:value", the kind 1-16 lower-case letters, the value 1-47
        /// characters of lower-case letters, digits, '-', '_' and '.'.</summary>
        public static bool IsPieceId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            int colon = id.IndexOf(':');
            if (colon < 1 || colon > 16 || colon == id.Length - 1) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if (i < colon) { if (c < 'a' || c > 'z') return false; }
                else if (i > colon && !((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.')) return false;
            }
            return true;
        }
    }
}
