using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// DEV: -lab-gallery DIR -- every station once, in the top bar's order, its window saved as
    /// DIR\NN-station.png after a moment's rest; the lab stays on the last one. Verification, not an
    /// app control.
    /// </summary>
    internal static class LabGallery
    {
        internal static IEnumerator Run(StyleLabApp app, string dir)
        {
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { Debug.LogWarning("[LAB] gallery: no folder " + LabText.Ascii(dir) + ": " + LabText.Ascii(e.Message)); yield break; }
            var all = (StyleLabApp.Station[])Enum.GetValues(typeof(StyleLabApp.Station));
            for (int i = 0; i < all.Length; i++)
            {
                app.GoTo(all[i]);
                yield return new WaitForSecondsRealtime(1.5f);
                yield return new WaitForEndOfFrame();
                var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                shot.Apply(false);
                string file = Path.Combine(dir, (i + 1).ToString("00") + "-" + all[i].ToString().ToLowerInvariant() + ".png");
                try { File.WriteAllBytes(file, shot.EncodeToPNG()); Debug.Log("[LAB] gallery: " + LabText.Ascii(file)); }
                catch (Exception e) { Debug.LogWarning("[LAB] gallery: " + LabText.Ascii(e.Message)); }
                UnityEngine.Object.Destroy(shot);
            }
            Debug.Log("[LAB] gallery: done -- " + all.Length + " stations in " + LabText.Ascii(dir));
        }
    }
}
