using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Body {
	/// <summary>
	/// Applies the ui preset to UiLayout.
	///
	/// The preset is checked by PresetStore before it is read; a preset that does not parse is
	/// refused and the code's own layout is put back.
	/// </summary>
	public static class UiPresets {
		static string _text; // last text read -- the bundle only changes at startup and on a reload
		static bool _hooked;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot() {
			if (!_hooked) {
				_hooked = true;
				SceneManager.sceneLoaded += OnScene;
			}
			Load();
		}

		static void OnScene(Scene s, LoadSceneMode m) { Load(); }

		/// <summary>
		/// Read and apply the ui preset -- Boot, and every scene load, so a redeployed or reverted
		/// preset reaches a live body without a restart. Nothing is done unless the text has changed.
		/// </summary>
		public static void Load() {
			// While the layout is held live, the preset is not read and _text stays the same, so
			// it is applied once the hold is released.
			if (UiLayout.LiveHeld) return;
			string name = "";
			string text;
			try { text = PresetStore.Text("ui", out name); }
			catch (Exception e) { Debug.LogError("[UI] the ui preset could not be read: " + e.GetType().Name); text = null; }
			if (text == _text) return; // only when it changes, never every frame
			_text = text;

			if (text == null) {
				// Apply(null) is called only when a layout is active, so a preset that was never
				// there does nothing.
				if (UiLayout.Active) UiLayout.Apply(null); // a reloaded preset that is absent puts the code's layout back
				return;
			}
			UiTune t = UiTune.FromJson(text, out string why);
			// A parse failure both refuses the preset and puts the code layout back, even if an
			// older preset was in force.
			if (why != null) { PresetStore.Fail("ui", name, why); UiLayout.Apply(null); return; }
			// Unknown knobs only produce a warning; the knobs that are known still apply.
			if (t.Unknown > 0)
				Debug.LogWarning("[UI] the ui preset '" + UiTune.Safe(name) + "' names " + t.Unknown + " knob(s) this build does not know -- ignored");
			UiLayout.Apply(t);
			Debug.Log("[UI] layout '" + UiTune.Safe(name) + "' in force: " + t.ChangedCount() + " knob(s) differ from the code's own");
		}
	}
}
