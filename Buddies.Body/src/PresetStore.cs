using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Body.Kit;

namespace Buddies.Body {
	/// <summary>
	/// Reads the baked presets and checks them against the manifest, before anything is allowed to
	/// apply anything.
	///
	/// A preset that the manifest does not list, or that fails its check, is refused and logged once,
	/// and the caller runs its code defaults. A preview, when one is found, is used ahead of the baked
	/// preset and is never checked against the manifest.
	/// Each decision is logged once, so readers can ask every frame without filling the log.
	/// </summary>
	public static class PresetStore {
		public const string Folder        = "Presets";
		public const string PreviewFolder = "preset-preview";

		static readonly List<string>                _problems = new List<string>();
		static readonly HashSet<string>             _logged   = new HashSet<string>();
		static readonly Dictionary<string, string>  _preview  = new Dictionary<string, string>();
		static readonly Dictionary<string, string>  _active   = new Dictionary<string, string>();
		static Dictionary<string, PresetKit.Entry>  _manifest;
		static bool                                 _manifestRead;
		static string                               _note;

		/// <summary>What was refused, each said once.</summary>
		public static IReadOnlyList<string> Problems { get { return _problems; } }
		/// <summary>kind -> name, for a preset-preview that is live right now.</summary>
		public static IReadOnlyDictionary<string, string> Previews { get { return _preview; } }
		/// <summary>kind -> name, for the baked presets that are currently in force.</summary>
		public static IReadOnlyDictionary<string, string> Active { get { return _active; } }
		/// <summary>One plain line saying how the presets stand, or null when there is nothing to say.</summary>
		public static string Note { get { return _note; } }
		/// <summary>Counts up each time Note changes.</summary>
		public static int NoteVersion { get; private set; }

		/// <summary>Whether a preset of this kind was refused.</summary>
		public static bool HasProblem(string kind) {
			// Matches on the kind followed by a space, which is how every line from Fail begins,
			// so "ui" never matches a line for a kind like "uix".
			foreach (string p in _problems)
				if (p.StartsWith(kind + " ", StringComparison.Ordinal)) return true;
			return false;
		}

		static void Renote() {
			string n = null;
			if (_problems.Count > 0) {
				// The newest refusal is shown, with a count of the others, e.g. three problems
				// give "PRESET PROBLEM: <third> (+2)".
				n = "PRESET PROBLEM: " + _problems[_problems.Count - 1]
				  + (_problems.Count > 1 ? " (+" + (_problems.Count - 1) + ")" : "");
			} else {
				// with no problems to report, a live preview is announced instead
				foreach (KeyValuePair<string, string> kv in _preview) {
					n = "PREVIEW " + kv.Key + " " + (kv.Value.Length > 0 ? kv.Value : "(unnamed)") + " -- NOT BAKED";
					break;
				}
			}
			// NoteVersion only moves when the text really changes, so a reader can compare
			// versions rather than strings.
			if (n != _note) { _note = n; NoteVersion++; }
		}

		/// <summary>
		/// The preset of a kind, as its text -- preview first, then the baked preset when the manifest
		/// stands behind it. Null when there is nothing usable; the reader then runs its code defaults.
		/// </summary>
		public static string Text(string kind, out string name) {
			name = "";
			// An unknown kind throws rather than returning null, so a misspelt kind cannot quietly
			// fall back to the defaults.
			if (!PresetKit.ValidKind(kind)) throw new ArgumentException("unknown preset kind '" + kind + "'");
			string pv = ReadPreview(kind);
			if (pv != null) {
				name = PresetKit.NameOf(pv);
				// Renote runs only when a preview first appears or its name changes, which keeps
				// NoteVersion still when the same preview is read every frame.
				if (!_preview.TryGetValue(kind, out string before) || before != name) {
					_preview[kind] = name;
					Renote();
				}
				// Log keys on kind plus outcome, so each outcome is logged once per kind until
				// Reload clears the keys.
				Log(kind + ":preview", "[PRESET] " + kind + " DEV PREVIEW '" + PresetKit.Ascii(name) + "' (not baked) from " + PreviewFolder);
				return pv;
			}
			// Once the preview is gone, its note is dropped and the baked preset is consulted
			// again.
			if (_preview.Remove(kind)) Renote();

			Dictionary<string, PresetKit.Entry> man = Manifest();
			// With no manifest, or no entry for this kind, the result is null and nothing is
			// recorded as a problem.
			if (man == null || !man.TryGetValue(kind, out PresetKit.Entry e)) {
				Log(kind + ":none", "[PRESET] " + kind + ": none baked -- "
				  + (kind == "voice" ? "silent (no voice until one is baked)" : "the code defaults"));
				return null;
			}
			name = e.name;
			TextAsset asset = Resources.Load<TextAsset>(Folder + "/" + kind);
			// A missing asset hands Verify null bytes, so an asset that is listed but absent is
			// refused like one that fails its check.
			string why = PresetKit.Verify(e, asset != null ? asset.bytes : null);
			// The name is cleared so the caller does not report a preset that was refused.
			if (why != null) { Fail(kind, e.name, why); name = ""; return null; }
			_active[kind] = e.name;
			Log(kind + ":ok", "[PRESET] " + kind + " '" + e.name + "' md5 " + e.md5 + " OK");
			return asset.text;
		}

		/// <summary>
		/// Refuse one preset: record it, take it out of the active set, and log the refusal once.
		/// </summary>
		public static void Fail(string kind, string name, string why) {
			string line = kind + " '" + PresetKit.Ascii(name) + "' " + PresetKit.Ascii(why) + " -- running the code defaults";
			// The same refusal repeated adds no second entry and does not bump NoteVersion.
			if (!_problems.Contains(line)) { _problems.Add(line); Renote(); }
			_active.Remove(kind);
			// This has its own "fail:" key, so the error is logged once even when the line was
			// already in Problems.
			if (_logged.Add("fail:" + line)) Debug.LogError("[PRESET] " + line);
		}

		/// <summary>Forget everything read so far -- manifest, refusals, notes.</summary>
		public static void Reload() {
			// Clearing _manifestRead makes the next Text call load the manifest again.
			_manifest = null; _manifestRead = false;
			_problems.Clear(); _preview.Clear(); _active.Clear(); _logged.Clear();
			Renote();
		}

		static Dictionary<string, PresetKit.Entry> Manifest() {
			// Reads the manifest at most once; a missing manifest is also cached as null until
			// Reload.
			if (_manifestRead) return _manifest;
			_manifestRead = true;
			TextAsset ta = Resources.Load<TextAsset>(Folder + "/manifest");
			if (ta == null) {
				Log("manifest:none", "[PRESET] no manifest -- nothing baked, every kind runs its code defaults");
				_manifest = null;
				return null; // no manifest means nothing is baked; missing is not WRONG
			}
			List<string> bad = new List<string>();
			_manifest = PresetKit.ParseManifest(ta.text, bad);
			// Each bad manifest line is refused under the kind "manifest", so
			// HasProblem("manifest") reports it.
			foreach (string b in bad) Fail("manifest", "", b);
			return _manifest;
		}

		/// <summary>The preview text, or null. This body has no preview source, so it is always null.</summary>
		static string ReadPreview(string kind) {
			return null;
		}

		static void Log(string key, string line) { if (_logged.Add(key)) Debug.Log(line); }
	}
}
