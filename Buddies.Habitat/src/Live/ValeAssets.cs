using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Networking;

namespace Buddies.Habitat.Live
{
    /// The Vale's read content: the kits, the layouts, and the deed catalogue -- read off
    /// StreamingAssets, md5-pinned, cached once everything needed is read.
    public sealed class ValeAssets
    {
        public const string CraftPartsFile = "craft-kit.parts.txt";
        /// <summary>
        /// Keyed "small", "vale" and "grand" as filled in Load, not by file name.
        /// </summary>
        public readonly Dictionary<string, string> LayoutText = new Dictionary<string, string>();   // deed id -> json
        public readonly Dictionary<string, string> Md5 = new Dictionary<string, string>();
        public readonly List<string> Warnings = new List<string>();
        public ValeKits Kits;                                   // all five
        public KitSet Wilds;                                    // md5-pinned; null when not bound yet
        public string WildsProblem;                             // why the Wilds are off (shown in the log)
        public KitSet Hearth;                                   // md5-pinned; null when not bound yet
        public string HearthProblem;
        public KitSet Craft;                                    // md5-pinned; null when not bound yet
        public string CraftProblem;
        public CraftKitInfo CraftInfo;                          // the trinkets' frames; null if not bound
        public KitSet Frontier;                                 // md5-pinned; null when not bound yet
        public string FrontierProblem;

        // the catalogue's published deeds, verified and text-ready, and why any was refused
        public readonly Dictionary<string, string> DeedText = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> DeedProblem = new Dictionary<string, string>(StringComparer.Ordinal);

        public static readonly string[] KitFiles = {"vale-kit.glb", "extra-kit.glb", "item-kit.glb", "forage-kit.glb", "nest-kit.glb"};
        public static readonly string[] LayoutFiles = {"BuddyHabitat.small.holodeck.json", "BuddyHabitat.holodeck.json",
                                                       "BuddyHabitat.grand.holodeck.json"};

        /// <summary>
        /// Only a load that passes Ok is kept; a failed load is redone on the next call.
        /// </summary>
        static ValeAssets _cached;

        // the kit families read from the package, verified, and the why one would not bind
        static readonly Dictionary<string, KitSet> _families = new Dictionary<string, KitSet>(StringComparer.Ordinal);
        /// <summary>
        /// A refused id stays here for the process's life, so LoadFamily never retries it.
        /// </summary>
        static readonly Dictionary<string, string> _familyWhy = new Dictionary<string, string>(StringComparer.Ordinal);

        /// The base kit read and all three layouts read.
        public bool Ok => Kits != null && Kits.Vale != null && Kits.Vale.Ok && LayoutText.Count == 3;

        /// <summary>
        /// Any deed other than small or grand falls back to the middle layout.
        /// </summary>
        public static string DeedFile(string deed) =>
            deed == "small" ? LayoutFiles[0] : deed == "grand" ? LayoutFiles[2] : LayoutFiles[1];

        /// Whether a deed can be founded: a built-in deed founds unless it is authored and its
        /// layout was not read; any other deed founds only when it is published and its text was
        /// pinned and read. False for null.
        public bool CanFound(string deed)
        {
            if (deed == null) return false;
            if (ValeDeeds.IsBuiltIn(deed))
                return !ValeDeeds.IsAuthored(deed) || LayoutText.ContainsKey(deed);
            return ValeDeeds.IsPublished(deed) && DeedText.ContainsKey(deed);
        }

        /// Reads the package once: the five kits, the three layouts, the wilds, hearth, craft and
        /// frontier kits, then every published deed, all pinned, then hands back the whole thing.
        /// A missing or refused file is one more warning.
        public static IEnumerator Load(Action<ValeAssets> done)
        {
            // A cached load answers at once, with the same instance every time.
            if (_cached != null && _cached.Ok) { done(_cached); yield break; }
            var a = new ValeAssets();
            var bytes = new Dictionary<string, byte[]>();
            foreach (var f in KitFiles)
            {
                byte[] b = null;
                yield return Fetch(f, x => b = x, a.Warnings);
                if (b != null) bytes[f] = b;
            }
            foreach (var f in LayoutFiles)
            {
                byte[] b = null;
                yield return Fetch(f, x => b = x, a.Warnings);
                if (b != null) bytes[f] = b;
            }
            // the WILDS kit: read when the package has it; a bad or missing file is a warning,
            // never a refusal of the world
            byte[] wildsBytes = null; string wildsErr = null;
            // The opt-in kits use FetchQuiet so a missing file adds no load-failed warning; its
            // error is appended to the kit's problem line instead.
            yield return FetchQuiet("wilds-kit.glb", (b, e) => { wildsBytes = b; wildsErr = e; });
            // the HEARTH kit: the homes' own GLB, read the same opt-in way as the Wilds kit
            byte[] hearthBytes = null; string hearthErr = null;
            yield return FetchQuiet("hearth-kit.glb", (b, e) => { hearthBytes = b; hearthErr = e; });
            // the CRAFT kit, plus the ids->frames list the stage needs to tell its things apart
            byte[] craftBytes = null, craftParts = null; string craftErr = null, craftPartsErr = null;
            yield return FetchQuiet("craft-kit.glb", (b, e) => { craftBytes = b; craftErr = e; });
            yield return FetchQuiet(CraftPartsFile, (b, e) => { craftParts = b; craftPartsErr = e; });
            // the FRONTIER kit: rock scatter + plant clumps, its framed pieces checked
            byte[] frontierBytes = null; string frontierErr = null;
            yield return FetchQuiet("frontier-kit.glb", (b, e) => { frontierBytes = b; frontierErr = e; });
            try
            {
                // Hashes of only the files that arrived are handed to the manifest check below.
                foreach (var kv in bytes) a.Md5[kv.Key] = Md5Hex(kv.Value);
                a.Kits = new ValeKits
                {
                    Vale = Kit(bytes, KitFiles[0], "vale", false, a.Warnings),
                    Extra = Kit(bytes, KitFiles[1], "extra", false, a.Warnings),
                    Item = Kit(bytes, KitFiles[2], "item", false, a.Warnings),
                    Forage = Kit(bytes, KitFiles[3], "forage", true, a.Warnings),
                    Nest = Kit(bytes, KitFiles[4], "nest", true, a.Warnings),
                };
                var names = new[] {"small", "vale", "grand"};
                for (int i = 0; i < 3; i++)
                    if (bytes.TryGetValue(LayoutFiles[i], out var b)) a.LayoutText[names[i]] = Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
                foreach (var w in ValeManifest.Problems(a.Md5)) a.Warnings.Add(w);
            }
            catch (Exception e) { a.Warnings.Add("VALE CONTENT FAILED: " + e.GetType().Name + ": " + e.Message); }
            // the wilds kit's pin-and-read, with its own problem line
            try
            {
                var wp = ValeManifest.CheckWilds(wildsBytes);
                if (wp != null) { a.WildsProblem = wp + (wildsErr != null ? " (" + wildsErr + ")" : ""); }
                else
                {
                    // The kit is read only after CheckWilds passes, so unpinned bytes never reach
                    // the parser.
                    var ws = ValeGlb.Read(wildsBytes, "wilds", ValeGlb.DotOnlySuffix("wilds"));
                    if (ws == null || !ws.Ok) { a.WildsProblem = "VALE KIT wilds: " +
                        (ws != null && ws.Warning.Length > 0 ? ws.Warning : "unreadable"); }
                    else { ws.Md5 = "1b8361a5c999c5a78d3214c6c1f1601e"; a.Wilds = ws; }
                }
            }
            catch (Exception e) { a.WildsProblem = "VALE KIT wilds FAILED: " + e.GetType().Name + ": " + e.Message; }
            if (a.WildsProblem != null) a.Warnings.Add(a.WildsProblem + " -- THE WILDS ARE NOT DRAWN (the ecosystem still lives)");
            // the hearth kit's pin-and-read, the same opt-in shape
            try
            {
                var hp = ValeManifest.CheckHearth(hearthBytes);
                if (hp != null) { a.HearthProblem = hp + (hearthErr != null ? " (" + hearthErr + ")" : ""); }
                else
                {
                    var hs = ValeGlb.Read(hearthBytes, "hearth", ValeGlb.DotOnlySuffix("hearth"));
                    if (hs == null || !hs.Ok) { a.HearthProblem = "VALE KIT hearth: " +
                        (hs != null && hs.Warning.Length > 0 ? hs.Warning : "unreadable"); }
                    else { hs.Md5 = "a60b76fafeb5e6b6c3a60e32341fc219"; a.Hearth = hs; }
                }
            }
            catch (Exception e) { a.HearthProblem = "VALE KIT hearth FAILED: " + e.GetType().Name + ": " + e.Message; }
            if (a.HearthProblem != null) a.Warnings.Add(a.HearthProblem + " -- THE HOMES ARE NOT DRAWN (they still live in the sim)");
            // the craft kit's pin-and-read, and its own frames list
            try
            {
                var cp = ValeManifest.CheckCraft(craftBytes);
                if (cp != null) { a.CraftProblem = cp + (craftErr != null ? " (" + craftErr + ")" : ""); }
                else
                {
                    var cs = ValeGlb.Read(craftBytes, "craft", ValeGlb.DotOnlySuffix("craft"));
                    if (cs == null || !cs.Ok) { a.CraftProblem = "VALE KIT craft: " +
                        (cs != null && cs.Warning.Length > 0 ? cs.Warning : "unreadable"); }
                    else { cs.Md5 = "a9bb01cbdcfab7364997a714a2e52b49"; a.Craft = cs; }
                }
                // The parts list is looked at only when the craft kit bound; a missing list logs
                // but leaves CraftProblem unset.
                if (a.Craft != null)
                {
                    if (craftParts == null) Debug.LogError("[VALE] the craft kit's parts list " + CraftPartsFile +
                        " did not load (" + (craftPartsErr ?? "missing") + ") -- the trinkets' materials sit round their frames,"
                        + " no group ornaments");
                    else
                    {
                        var info = CraftKitInfo.Parse(Encoding.UTF8.GetString(craftParts), out int skipped);
                        a.CraftInfo = info;
                        // A parts list exported against other kit bytes still loads, only with an
                        // error logged.
                        if (info.Md5 != "a9bb01cbdcfab7364997a714a2e52b49") Debug.LogError("[VALE] the craft kit's parts list names md5 "
                            + (info.Md5.Length > 0 ? info.Md5 : "none") + ", the pinned kit is " + "a9bb01cbdcfab7364997a714a2e52b49"
                            + " -- its frame numbers may not match the kit (re-export both together)");
                        if (skipped > 0) Debug.LogError("[VALE] the craft kit's parts list: " + skipped + " line(s) not read");
                    }
                }
            }
            catch (Exception e) { a.CraftProblem = "VALE KIT craft FAILED: " + e.GetType().Name + ": " + e.Message; }
            if (a.CraftProblem != null) a.Warnings.Add(a.CraftProblem + " -- THE THINGS ARE NOT DRAWN (they are still made in the sim)");
            // the frontier kit's pin-and-read, ids->frames check, and the same kit registered in
            // the kit set
            try
            {
                var fp = ValeManifest.CheckFrontier(frontierBytes);
                if (fp != null) { a.FrontierProblem = fp + (frontierErr != null ? " (" + frontierErr + ")" : ""); }
                else
                {
                    var fs = ValeGlb.Read(frontierBytes, "frontier", ValeGlb.DotOnlySuffix("frontier"));
                    if (fs == null || !fs.Ok) { a.FrontierProblem = "VALE KIT frontier: " +
                        (fs != null && fs.Warning.Length > 0 ? fs.Warning : "unreadable"); }
                    else
                    {
                        int missing = 0; string firstMissing = null;
                        // Every framed piece must be present, or the whole frontier kit is
                        // refused.
                        foreach (var n in FrontierFrames.Names)
                            if (fs.Get(n) == null) { missing++; if (firstMissing == null) firstMissing = n; }
                        if (missing > 0) { a.FrontierProblem = "VALE KIT frontier: " + missing + " framed piece(s) not in the kit (first " + firstMissing + ")"; }
                        else
                        {
                            fs.Md5 = "9a184c63166dbb4aa01e63c1ba2a59f5"; a.Frontier = fs;
                            // Kits can be null if the main block threw; the frontier then lives
                            // only on a.Frontier.
                            if (a.Kits != null) a.Kits.Frontier = fs;
                        }
                    }
                }
            }
            catch (Exception e) { a.FrontierProblem = "VALE KIT frontier FAILED: " + e.GetType().Name + ": " + e.Message; }
            if (a.FrontierProblem != null) a.Warnings.Add(a.FrontierProblem + " -- THE FRONTIER'S ROCKS + PLANTS ARE NOT DRAWN (the land still lives)");

            // the DEED CATALOGUE: every published deed's file read AND verified before anything
            // names one. A refusal is named per deed, the rest still offer, and the world goes on.
            DeedShelf.Load();
            foreach (var w in DeedShelf.Warnings) a.Warnings.Add(w);
            var pub = DeedShelf.Published;
            for (int i = 0; i < pub.Count; i++)
            {
                DeedRow r = pub[i];
                byte[] b = null; string err = null;
                yield return FetchQuiet(r.File, (x, e) => { b = x; err = e; });
                // Check is called even when b is null, so a missing file is refused by the pin,
                // with the fetch error appended.
                string pin = DeedCatalogue.Check(r, b);
                if (pin != null)
                {
                    pin += (err != null ? " (" + err + ")" : "") + " -- THE DEED " + r.Name + " IS NOT OFFERED";
                    a.DeedProblem[r.Id] = pin;
                    a.Warnings.Add(pin);
                    continue;
                }
                a.DeedText[r.Id] = Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
            }
            foreach (var w in a.Warnings) Debug.LogError("[VALE] " + w);
            Debug.Log("[VALE] content: kits " + (a.Kits != null && a.Kits.Vale != null ? a.Kits.Vale.Pieces.Count : 0)
                + "+" + (a.Kits != null && a.Kits.Extra != null ? a.Kits.Extra.Pieces.Count : 0)
                + " scenery pieces, layouts " + a.LayoutText.Count
                + (pub.Count > 0 ? ", published deeds " + a.DeedText.Count + "/" + pub.Count + " pinned" : "")
                + ", wilds kit " + (a.Wilds == null ? "OFF" : a.Wilds.Pieces.Count + " pieces md5 " + a.Wilds.Md5 + " pinned")
                + ", hearth kit " + (a.Hearth == null ? "OFF" : a.Hearth.Pieces.Count + " pieces md5 " + a.Hearth.Md5 + " pinned")
                + ", craft kit " + (a.Craft == null ? "OFF" : a.Craft.Pieces.Count + " pieces md5 " + a.Craft.Md5 + " pinned"
                + (a.CraftInfo != null ? " + parts list " + a.CraftInfo.Lines + " lines" : ", NO parts list"))
                + ", frontier kit " + (a.Frontier == null ? "OFF" : a.Frontier.Pieces.Count + " pieces md5 " + a.Frontier.Md5 + " pinned + framed")
                + ", warnings " + a.Warnings.Count);
            // Caching only on Ok means a package missing a layout is re-read on each Load.
            if (a.Ok) _cached = a;
            done(a);
        }

        static KitSet Kit(Dictionary<string, byte[]> bytes, string file, string name, bool dotOnly, List<string> warn)
        {
            if (!bytes.TryGetValue(file, out var b)) { warn.Add("kit missing: " + file); return null; }
            var k = ValeGlb.Read(b, name, dotOnly);
            if (k == null) { warn.Add("kit unreadable: " + file); return null; }
            if (!string.IsNullOrEmpty(k.Warning)) warn.Add(file + ": " + k.Warning);
            return k;
        }

        static IEnumerator Fetch(string file, Action<byte[]> got, List<string> warn)
        {
            string url = Application.streamingAssetsPath + "/vale/" + file;
            // On platforms where streamingAssetsPath is a plain path, it needs a file scheme for
            // UnityWebRequest.
            if (!url.Contains("://")) url = "file://" + url;
            using (var req = UnityWebRequest.Get(url))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { warn.Add("load failed " + file + ": " + req.error); got(null); yield break; }
                got(req.downloadHandler.data);
            }
        }

        /// The quiet read: one file off the package, success-or-error, with no warning of its own
        /// (the caller decides). A path that climbs out, uses backslashes or is absolute is refused.
        static IEnumerator FetchQuiet(string file, Action<byte[], string> got)
        {
            // Catalogue rows supply file names, so these are refused before the path is built
            // under /vale/.
            if (string.IsNullOrEmpty(file) || file.Contains("..") || file.Contains("\\") || file.StartsWith("/", StringComparison.Ordinal))
            { got(null, "not a catalogue path"); yield break; }
            string url = Application.streamingAssetsPath + "/vale/" + file;
            if (!url.Contains("://")) url = "file://" + url;
            using (var req = UnityWebRequest.Get(url))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) got(null, req.error);
                else got(req.downloadHandler.data, null);
            }
        }

        public static string Md5Hex(byte[] b)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(b);
                var sb = new StringBuilder(32);
                foreach (var x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// A VERIFIED family, or null if none is bound under that id.
        public static KitSet Family(string id) => id != null && _families.TryGetValue(id, out var k) ? k : null;

        /// Why a family did not bind, when one did not.
        public static string FamilyWhy(string id) => id != null && _familyWhy.TryGetValue(id, out var w) ? w : null;

        /// Fetch + verify + cache one kit family from the shipped package: the catalogue's
        /// size+md5 pin before the GLB is read. A family already bound (or already refused) answers
        /// without a re-read. A refusal is named and the base kit draws its vales.
        public static IEnumerator LoadFamily(string id, Action<KitSet> done)
        {
            var bound = Family(id);
            // Both a bound and a refused family answer without a fetch; a refusal answers null.
            if (bound != null || FamilyWhy(id) != null) { done?.Invoke(bound); yield break; }
            DeedShelf.Load();
            var row = DeedShelf.KitOf(id);
            if (row == null) { FamilyFailed(id, "the kit family '" + Clip(id) + "' is not in this build's catalogue"); done?.Invoke(null); yield break; }
            byte[] b = null; string err = null;
            yield return FetchQuiet(row.File, (x, e) => { b = x; err = e; });
            string pin = DeedCatalogue.Check(row, b);
            if (pin != null) { FamilyFailed(id, pin + (err != null ? " (" + err + ")" : "")); done?.Invoke(null); yield break; }
            KitSet fam = null;
            // The family's name is prefixed "family-" and read without the dot-only option.
            try { fam = ValeGlb.Read(b, "family-" + id, false); }
            catch (Exception e) { FamilyFailed(id, "the kit family " + id + " did not read: " + e.GetType().Name); done?.Invoke(null); yield break; }
            if (fam == null || !fam.Ok) { FamilyFailed(id, fam != null && fam.Warning.Length > 0 ? fam.Warning : "the kit family " + id + " has no pieces"); done?.Invoke(null); yield break; }
            // The stamped md5 is the catalogue row's, which Check has just compared against the
            // bytes.
            fam.Md5 = row.Md5;
            _families[id] = fam;
            Debug.Log("[VALE] kit family " + id + " (" + row.Label + "): " + fam.Pieces.Count + " pieces, "
                + row.Bytes + " bytes md5 " + row.Md5 + " pinned");
            done?.Invoke(fam);
        }

        static void FamilyFailed(string id, string why)
        {
            // A null id is stored under the empty key so it too is answered from cache next time.
            _familyWhy[id ?? ""] = why;
            Debug.LogError("[VALE] KIT FAMILY " + Clip(id) + " NOT LOADED -- " + why + " -- the base kit draws its vales");
        }

        static string Clip(string s)
        {
            if (s == null) return "?";
            var t = new StringBuilder();
            foreach (char c in s)
            {
                // At most 24 characters, with anything outside printable ASCII shown as '?', so
                // ids cannot break a log line.
                if (t.Length >= 24) break;
                t.Append(c >= 32 && c <= 126 ? c : '?');
            }
            return t.ToString();
        }
        /// The shelf self-check: every published deed and every kit family named by the catalogue
        /// is read and size+md5 verified against this build; a refusal is logged with its reason
        /// and listed in short. done gets the count of verified deeds and the problem list.
        public static IEnumerator CheckShelf(Action<int, List<string>> done)
        {
            DeedShelf.Load();
            var probs = new List<string>();
            int ok = 0;
            foreach (var w in DeedShelf.Warnings) probs.Add("catalogue: " + Short(w));
            var pub = DeedShelf.Published;
            for (int i = 0; i < pub.Count; i++)
            {
                var r = pub[i]; byte[] b = null; string err = null;
                yield return FetchQuiet(r.File, (x, e) => { b = x; err = e; });
                string pin = DeedCatalogue.Check(r, b);
                // Kit families are checked below but not counted; ok counts verified deeds only.
                if (pin == null) ok++;
                else { Debug.LogError("[VALE] " + pin + (err != null ? " (" + err + ")" : "")); probs.Add("deed " + Clip(r.Id) + " " + Word(pin)); }
            }
            var kits = DeedShelf.Kits;
            for (int i = 0; i < kits.Count; i++)
            {
                var k = kits[i]; byte[] b = null; string err = null;
                yield return FetchQuiet(k.File, (x, e) => { b = x; err = e; });
                string pin = DeedCatalogue.Check(k, b);
                if (pin != null) { Debug.LogError("[VALE] " + pin + (err != null ? " (" + err + ")" : "")); probs.Add("kit " + Clip(k.Id) + " " + Word(pin)); }
            }
            done?.Invoke(ok, probs);
        }

        /// <summary>
        /// The first matching tag wins, in this order; anything else reads as BAD PIN.
        /// </summary>
        static string Word(string pin) =>
            pin.Contains("MD5 MISMATCH") ? "MD5 MISMATCH" : pin.Contains("SIZE MISMATCH") ? "SIZE MISMATCH"
            : pin.Contains("MISSING") ? "MISSING" : "BAD PIN";
        static string Short(string w)
        {
            string s = w ?? "";
            // The prefix dropped is 16 characters long; what remains is cut to 72 with an
            // ellipsis.
            if (s.StartsWith("DEED CATALOGUE: ", StringComparison.Ordinal)) s = s.Substring(16);
            return s.Length > 72 ? s.Substring(0, 72) + "..." : s;
        }
    }
}
