using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using UnityEngine;

namespace Buddies.Evolution.View.Live
{
    /// <summary>
    /// The vale kits the Lab's 3-D evolution view draws with, read at once off the content
    /// folder: the five scenery kits (ValeContent), then the wilds, hearth and craft kits, each
    /// pinned by its manifest check as the habitat reads them; a refused or missing kit only
    /// leaves its problem line and that part of the vale undrawn.
    /// </summary>
    public sealed class EvoAssets
    {
        public readonly List<string> Warnings = new List<string>();
        public ValeKits Kits;
        public KitSet Wilds, Hearth, Craft;
        public string WildsProblem, HearthProblem, CraftProblem;
        public CraftKitInfo CraftInfo;

        /// <summary>The base scenery kit read.</summary>
        public bool Ok => Kits != null && Kits.Vale != null && Kits.Vale.Ok;

        public static EvoAssets Load(string folder)
        {
            var a = new EvoAssets();
            a.Kits = ValeContent.LoadKits(folder, a.Warnings);
            a.Wilds = Opt(folder, "wilds-kit.glb", "wilds", ValeManifest.CheckWilds, out a.WildsProblem);
            a.Hearth = Opt(folder, "hearth-kit.glb", "hearth", ValeManifest.CheckHearth, out a.HearthProblem);
            a.Craft = Opt(folder, "craft-kit.glb", "craft", ValeManifest.CheckCraft, out a.CraftProblem);
            if (a.Craft != null)
            {
                // The trinkets' frames; without the list the things still stand, round their frames.
                byte[] parts = Read(folder, ValeAssets.CraftPartsFile, out string why);
                if (parts == null) a.Warnings.Add("the craft kit's parts list " + ValeAssets.CraftPartsFile + " did not load (" + why + ")");
                else
                {
                    a.CraftInfo = CraftKitInfo.Parse(Encoding.UTF8.GetString(parts), out int bad);
                    if (bad > 0) a.Warnings.Add("the craft kit's parts list: " + bad + " line(s) not read");
                }
            }
            foreach (string p in new[] { a.WildsProblem, a.HearthProblem, a.CraftProblem })
                if (p != null) a.Warnings.Add(p);
            foreach (string w in a.Warnings) Debug.LogError("[EVO-VIEW] " + w);
            return a;
        }

        /// <summary>An opt-in kit: read, pinned, parsed; null with the problem when any step refuses it.</summary>
        static KitSet Opt(string folder, string file, string name, Func<byte[], string> check, out string problem)
        {
            problem = null;
            try
            {
                byte[] raw = Read(folder, file, out string why);
                string pin = check(raw);
                if (pin != null) { problem = pin + (why != null ? " (" + why + ")" : ""); return null; }
                KitSet k = ValeGlb.Read(raw, name, ValeGlb.DotOnlySuffix(name));
                if (k == null || !k.Ok) { problem = "VALE KIT " + name + ": " + (k != null && k.Warning.Length > 0 ? k.Warning : "unreadable"); return null; }
                k.Md5 = ValeAssets.Md5Hex(raw);
                return k;
            }
            catch (Exception e) { problem = "VALE KIT " + name + " FAILED: " + e.GetType().Name + ": " + e.Message; return null; }
        }

        static byte[] Read(string folder, string file, out string why)
        {
            string p = Path.Combine(folder ?? "", file);
            why = File.Exists(p) ? null : "missing";
            return why == null ? File.ReadAllBytes(p) : null;
        }
    }
}
