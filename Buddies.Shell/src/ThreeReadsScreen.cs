/*
 * Shows an on-screen debug panel that turns one text into a seed and prints three reads of it.
 * OnGUI draws a text field, a READ button, one button per named seed and a BACK button that loads
 * the "Boot" scene. Any of the READ or named-seed buttons calls Read, which hashes the text (or
 * keeps 64-hex input), runs the three generators in turn and stores the report in _out. Every
 * later OnGUI frame then draws _out inside a scroll view, and Read also logs it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Core.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.Traits;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Shell
{
    /// <summary>
    /// v50.12. One named seed, three deterministic reads: [`Buddies.Core.Pixels`] for the war
    /// stats, [`Buddies.Core.Traits`] for the body, [`Buddies.Core.Organism`] for the nervous
    /// system.
    /// </summary>
    public sealed class ThreeReadsScreen : MonoBehaviour
    {
        static readonly string[] Named = { "aurora-7", "ember-5", "glacier-14", "harbor-2" };
        string _seed = "";
        /// <summary>
        /// Shown before any read; each Read replaces it, even when a read throws.
        /// </summary>
        string _out = "Pick a named seed or type any text: the seed is sha256(text) unless you paste 64 hex characters.";
        Vector2 _scroll;
        GUIStyle _h, _b, _btn, _tf;

        static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                var d = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(64);
                // Two lowercase hex digits per byte, so the 32-byte digest always gives 64
                // characters, the same shape IsHex64 accepts.
                foreach (var x in d) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Uri.IsHexDigit accepts both letter cases; null or any length other than 64 returns
        /// false, so that text is hashed instead.
        /// </summary>
        static bool IsHex64(string s) => s != null && s.Length == 64 && s.All(Uri.IsHexDigit);

        void Read(string text)
        {
            // Lowercasing makes upper- and lowercase pastes of the same hex give one seed, and
            // pasting the hash of a named seed reproduces that named seed's read.
            string seed = IsHex64(text) ? text.ToLowerInvariant() : Sha256Hex(text);
            var o = new StringBuilder();
            var sw = Stopwatch.StartNew();
            try
            {
                o.AppendLine("seed  " + seed);
                var w = Entity.GenerateComplexEntity(seed);
                o.AppendLine("");
                o.AppendLine("WAR READ (Pixels)  " + Entity.FormatEntityName(w.Name, seed));
                o.AppendLine(w.Rarity + " " + w.Classification + " / " + w.FormFactor + " / " + w.Materiality);
                var st = w.Stats;
                o.AppendLine("hp " + st.Hp + "  atk " + st.Atk + "  def " + st.Def + "  spd " + st.Spd + "  int " + st.Int + "  spr " + st.Spr + "  crit x" + st.CritMultiplier);
                o.AppendLine("hues " + w.PrimaryHue.Hex + " " + w.SecondaryHue.Hex + " " + w.AccentHue.Hex);
                o.AppendLine("basic " + w.Moves.Basic.Name + " (" + w.Moves.Basic.Element + " " + w.Moves.Basic.Power + ")");
                o.AppendLine("heavy " + w.Moves.Heavy.Name + " (" + w.Moves.Heavy.Element + " " + w.Moves.Heavy.Power + ")");
                o.AppendLine("tactical " + w.Moves.Tactical.Name + "   ultimate " + w.Moves.Ultimate.Name + " (" + w.Moves.Ultimate.Power + ")");
                // Stopwatch times are cumulative; the last report line subtracts them, so t1=3,
                // t2=5, t3=12 prints war 3, body 2, life 7.
                long t1 = sw.ElapsedMilliseconds;

                var tr = TraitsFor.Compute(seed);
                int a = Archetypes.ArchOf(seed);
                o.AppendLine("");
                o.AppendLine("BODY READ (StyleLab)  archetype " + Archetypes.ARCHNAMES[a] + "  style " + tr.style);
                o.AppendLine("hue " + tr.hue + "  fur " + tr.furLen.ToString("0.00") + "/" + tr.furDens.ToString("0.00")
                    + "  eyes " + (tr.eyeCount + 1) + "  ears " + tr.earType + "  horns " + tr.hornType + "  mane " + tr.mane.ToString("0.00"));
                long t2 = sw.ElapsedMilliseconds;

                var s = Sim.Create(seed);
                string h0 = s.HashState();
                Step.Run(s, 10);
                string h10 = s.HashState();
                long t3 = sw.ElapsedMilliseconds;
                o.AppendLine("");
                o.AppendLine("LIFE READ (Vivarium)  genome " + s.Genome.Genes.Count + " genes  hash " + s.GenomeHashHex.Substring(0, 12));
                o.AppendLine("neurons " + s.Neurons.Length + "  dendrites " + s.Dendrites.Length + "  stage " + Norvanor.LIFE_STAGES[s.LifeStageIdx] + "  alive " + s.Alive);
                // Substring needs at least 16 characters; a shorter hash throws
                // ArgumentOutOfRangeException, which the catch below turns into an EXCEPTION line.
                o.AppendLine("hashState t0   " + h0.Substring(0, 16));
                o.AppendLine("hashState t10  " + h10.Substring(0, 16) + "   (golden hash_t10 starts the same for golden seeds)");
                o.AppendLine("");
                o.AppendLine("ms  war " + t1 + "  body " + (t2 - t1) + "  life(hatch+10 ticks) " + (t3 - t2));
            }
            catch (Exception e)
            {
                // Lines appended before the failure stay in the report, so a failed read still
                // shows how far it got.
                o.AppendLine("EXCEPTION " + e.GetType().Name + ": " + e.Message);
                UnityEngine.Debug.LogException(e);
            }
            _out = o.ToString();
            UnityEngine.Debug.Log("[THREE-READS] " + seed + "\n" + _out);
        }

        void OnGUI()
        {
            // Styles are built once, on the first OnGUI call, because GUI.skin can only be read
            // inside OnGUI.
            if (_h == null)
            {
                // Scale is dpi/160, or 2 when Unity reports dpi as 0; at 320 dpi u=2, giving fonts
                // of 30, 20 and 22.
                float u = Screen.dpi > 0 ? Screen.dpi / 160f : 2f;
                _h = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15 * u), fontStyle = FontStyle.Bold };
                _h.normal.textColor = new Color(0.325f, 0.902f, 0.722f);
                _b = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(10 * u), wordWrap = true };
                _b.normal.textColor = new Color(0.812f, 0.878f, 0.925f);
                _btn = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(11 * u) };
                _tf = new GUIStyle(GUI.skin.textField) { fontSize = Mathf.RoundToInt(11 * u) };
            }
            var sa = Screen.safeArea;
            // Safe-area y runs up from the bottom while GUI y runs down, so Screen.height minus
            // yMax is the top inset.
            float x = sa.x + 16f, y = Screen.height - sa.yMax + 16f, w = sa.width - 32f;
            float row = _btn.fontSize * 2.4f;
            GUI.Label(new Rect(x, y, w, row), "THREE READS  buddies-b22 · v50.12 · 2026-11-11", _h);
            y += row;
            // The field takes w minus 2.2 rows and the button 2.1 rows at the right edge, leaving
            // a 0.1-row gap.
            _seed = GUI.TextField(new Rect(x, y, w - row * 2.2f, row), _seed, _tf);
            if (GUI.Button(new Rect(x + w - row * 2.1f, y, row * 2.1f, row), "READ", _btn)) Read(_seed);
            y += row + 6;
            // Four buttons with three 4-pixel gaps use up w; the divisor 4 matches the length of
            // Named.
            float bw = (w - 12) / 4f;
            for (int i = 0; i < Named.Length; i++)
                if (GUI.Button(new Rect(x + i * (bw + 4), y, bw, row), Named[i], _btn)) { _seed = Named[i]; Read(Named[i]); }
            y += row + 6;
            if (GUI.Button(new Rect(x, y, w, row), "BACK", _btn)) SceneManager.LoadScene("Boot");
            y += row + 8;
            // The view runs down to the bottom safe edge less 16; its content is a fixed 40 lines
            // at 1.5 times the body font, 20 pixels narrower to leave room for the scrollbar.
            _scroll = GUI.BeginScrollView(new Rect(x, y, w, Screen.height - sa.y - y - 16), _scroll, new Rect(0, 0, w - 20, 40 * _b.fontSize * 1.5f));
            GUI.Label(new Rect(0, 0, w - 20, 40 * _b.fontSize * 1.5f), _out, _b);
            GUI.EndScrollView();
        }
    }
}
