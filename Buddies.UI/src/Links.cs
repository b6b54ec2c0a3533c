using UnityEngine;

namespace Buddies.UI
{
    /// <summary>Opens an outside link (a web page or a mail) for a control, and says which.</summary>
    public static class Links
    {
        /// <summary><paramref name="what"/> names the link for the log, e.g. "the support mail".</summary>
        public static void Open(string url, string what)
        {
            if (string.IsNullOrEmpty(url)) return;
            Debug.Log("[LINK] opening " + what);
            Application.OpenURL(url);
        }
    }
}
