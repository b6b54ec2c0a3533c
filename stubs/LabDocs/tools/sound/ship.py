#!/usr/bin/env python3
# Stand-in for tools\sound\ship.py (it re-encodes the library clips a bake names with the audio
# toolchain, a host program that can't be had here). --tune: every clip the game's sound preset
# names that is in the library (BUDDIES_AUDIO\library) is copied into Assets\_Project\Audio\Resources\Sfx.
import json, os, shutil, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost
if "--tune" not in sys.argv: print("USAGE: ship.py --tune"); sys.exit(2)
project = os.path.join(labhost.root(), "Assets", "_Project")
lib = os.path.join(os.environ.get("BUDDIES_AUDIO") or r"D:\BuddiesAudio", "library")
try: tune = json.load(open(os.path.join(project, "Presets", "Resources", "Presets", "sound.json")))
except (OSError, ValueError): print("[SHIP] nothing baked: no sound preset"); sys.exit(0)
sfx = os.path.join(project, "Audio", "Resources", "Sfx"); os.makedirs(sfx, exist_ok=True)
n = 0
for ev in tune.get("events", []):
    for layer in ev.get("layers", []):
        for c in layer.get("clips", []):
            for ext in (".wav", ".ogg"):
                src = os.path.join(lib, c + ext)
                if os.path.isfile(src): shutil.copyfile(src, os.path.join(sfx, c + ext)); n += 1
print("[SHIP] %d library clips shipped" % n)
