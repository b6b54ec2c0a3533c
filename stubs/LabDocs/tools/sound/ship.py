#!/usr/bin/env python3
# Stand-in for tools\sound\ship.py (it re-encodes the library clips a bake names with the audio
# toolchain, a host program that can't be had here). --tune: every clip the game's sound preset
# names that is in the library (BUDDIES_AUDIO\library) is copied into Assets\_Project\Audio\Resources\Sound,
# where the game's SoundBank loads them, with its licence row from the library's catalogue
# (library.json) in Audio\LICENSES.json and its evidence file in Audio\licences.
import json, os, shutil, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost
if "--tune" not in sys.argv: print("USAGE: ship.py --tune"); sys.exit(2)
project = os.path.join(labhost.root(), "Assets", "_Project")
audio_root = os.environ.get("BUDDIES_AUDIO") or r"D:\BuddiesAudio"
lib = os.path.join(audio_root, "library")
try: tune = json.load(open(os.path.join(project, "Presets", "Resources", "Presets", "sound.json")))
except (OSError, ValueError): print("[SHIP] nothing baked: no sound preset"); sys.exit(0)
try: cat = {c.get("id"): c for c in json.load(open(os.path.join(lib, "library.json"), encoding="utf-8"))}
except (OSError, ValueError, AttributeError): cat = {}
audio = os.path.join(project, "Audio")
sound = os.path.join(audio, "Resources", "Sound"); os.makedirs(sound, exist_ok=True)
n, rows = 0, []
for ev in tune.get("events", []):
    for layer in ev.get("layers", []):
        for c in layer.get("clips", []):
            for ext in (".wav", ".ogg"):
                src = os.path.join(lib, c + ext)
                if not os.path.isfile(src): continue
                to = os.path.join(sound, c + ext)
                shutil.copyfile(src, to); n += 1
                if c not in cat: continue
                row = dict(cat[c], id=c, file=c + ext, md5=labhost.md5(to))
                if row.get("licence_file"):
                    ev_src = os.path.join(audio_root, row["licence_file"])
                    row["licence_file"] = "licences/" + os.path.basename(ev_src)
                    if os.path.isfile(ev_src): labhost.write(os.path.join(audio, row["licence_file"]), open(ev_src, "rb").read())
                rows.append(row)
if rows: labhost.ledger(audio, rows)
print("[SHIP] %d library clips shipped" % n)
