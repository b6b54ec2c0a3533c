using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.UI;

namespace Buddies.Body {
	/// <summary>
	/// Applies the text preset: the screen text swaps, and the codex and tutorial edits, checked
	/// against the authors' own documents so that an edit whose target has changed is reported as
	/// stale in the log.
	/// </summary>
	public static class TextPresets {
		public const string Kind = "text";

		static string _text; // last text read -- the change-only detector

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (!_hooked) {
				_hooked = true;
				SceneManager.sceneLoaded += OnScene;
			}
			Load();
		}

		static bool _hooked;

		static void OnScene(Scene s, LoadSceneMode m) { Load(); }

		/// <summary>
		/// Read, check and apply the text preset. Runs from Boot and on every scene load, so a
		/// redeployed or reverted text preset reaches the body without a restart. Nothing is done
		/// unless the text has changed since the last read.
		/// </summary>
		public static void Load() {
			// A live preset is left alone and _text is not updated, so the check runs again once
			// it is no longer live.
			if (TextPreset.IsLive) return;
			string name = "";
			string text;
			try { text = PresetStore.Text(Kind, out name); }
			catch (Exception e) { Debug.LogError("[TEXT] the text preset could not be read: " + e.GetType().Name); text = null; }
			// Unchanged text, null included, returns here, so each refusal or application is
			// logged once and not on every scene load.
			if (text == _text) return;          // only when it changes -- repeats are silence, not every frame
			_text = text;

			if (text == null) { Put(null); return; }
			TextPreset t = TextPreset.Parse(text, out List<string> bad);
			if (t == null || bad.Count > 0) {
				foreach (string b in bad) Debug.LogError("[TEXT] " + PresetKitAscii(b));
				// With a parsed preset but some bad entries, the whole preset is still refused,
				// e.g. two bad entries give "2 entries refused (<first>)".
				PresetStore.Fail(Kind, name, t == null ? (bad.Count > 0 ? bad[0] : "unreadable")
				                                         : bad.Count + " entr" + (bad.Count == 1 ? "y" : "ies") + " refused (" + bad[0] + ")");
				Put(null); return;
			}
			Put(t);

			// the stale check reads the authors' documents, so it runs only when there are edits to check
			int stale = 0;
			if (t.CodexOps.Count > 0 || t.TutorialOps.Count > 0) {
				// The stale check runs after Put so it checks the preset now in force; if it
				// throws, the preset stays applied and stale is reported as 0.
				try { stale = TextPreset.NoteStaleNow(CodexIds(), CodexMarkup, ReadText("Induction/induction")); }
				catch (Exception e) { Debug.LogError("[TEXT] the stale check failed: " + e.GetType().Name + " " + e.Message); }
			}
			Debug.Log("[TEXT] " + t.Swaps.Count + " swaps, " + t.CodexOps.Count + " codex edits, "
			        + t.TutorialOps.Count + " tutorial edits, " + stale + " stale -- '" + t.Name + "' in force");
			for (int i = 0; i < TextPreset.Stale.Count; i++) Debug.LogWarning("[TEXT] stale: " + PresetKitAscii(TextPreset.Stale[i]));
		}

		/// <summary>Install a preset, or take every amendment back out to the authors' own text.</summary>
		static void Put(TextPreset t) {
			Txt.Set(t == null ? null : (IList<Txt.Swap>)t.ScreenSwaps(), t == null ? "" : t.Name);
			TextPreset.SetBaked(t);
			// LastFault is cleared once it is logged, so the same fault is not reported twice.
			if (TextPreset.LastFault != null) { Debug.LogError("[TEXT] a reader of the text preset failed: " + TextPreset.LastFault); TextPreset.LastFault = null; }
		}

		/// <summary>One of the authors' documents, read through a TextAsset that is unloaded again afterwards.</summary>
		static string ReadText(string path) {
			TextAsset ta = Resources.Load<TextAsset>(path);
			if (ta == null) return null;                 // absent is a state, not an error
			string s = ta.text;
			// Unloading failures are ignored because the text has already been copied out.
			try { Resources.UnloadAsset(ta); } catch (Exception) { }
			return s;
		}

		/// <summary>The codex index, one id per line; blank lines, comments, invalid ids and repeats are skipped.</summary>
		static List<string> CodexIds() {
			List<string> ids = new List<string>();
			string seam = ReadText("Codex/index");
			if (seam == null) return ids;
			foreach (string line in TextPreset.Lines(seam)) {
				string id = line.Trim();
				// Keeps the first appearance of each id and drops repeats, so no page is checked
				// twice.
				if (id.Length > 0 && !id.StartsWith("//", StringComparison.Ordinal) && TextPreset.ValidCodexId(id) && !ids.Contains(id)) ids.Add(id);
			}
			return ids;
		}

		/// <summary>One codex page, or null when the id is not a valid codex id.</summary>
		static string CodexMarkup(string id) {
			if (!TextPreset.ValidCodexId(id)) return null;
			return ReadText("Codex/" + id);
		}

		static string PresetKitAscii(string s) {
			if (s == null) return "";
			StringBuilder sb = new StringBuilder(Math.Min(s.Length, 400));
			// Keeps only printable ASCII, replaces everything else with '?', and stops at 400
			// characters.
			for (int i = 0; i < s.Length && sb.Length < 400; i++) sb.Append(s[i] >= ' ' && s[i] <= '~' ? s[i] : '?');
			return sb.ToString();
		}
	}
}
