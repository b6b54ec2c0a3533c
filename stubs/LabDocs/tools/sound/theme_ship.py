#!/usr/bin/env python3
# Stand-in for tools\sound\theme_ship.py (it encodes the baked theme's WAVs to OGG with the audio
# toolchain and writes their licence rows -- host programs that can't be had here). It reads the
# bake.json the Style Lab wrote, ships every clip into Assets\_Project\Audio\Resources\Sound, where
# the game's SoundBank loads them (the WAV itself stands in for its OGG), writes each clip's licence
# row into Audio\LICENSES.json (the lab's own render, its evidence in Audio\licences), and rewrites
# the game's `sound` preset -- one event per recipe playing its clips -- pinned by md5 in
# Presets\manifest.json as the game checks it.
#   theme_ship.py --theme ID --name NAME --bake DIR
import argparse, hashlib, json, os, shutil, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost

BUSES = ["ui", "fx", "battle", "vale", "ambient", "voices", "music"]
a = argparse.ArgumentParser()
a.add_argument("--theme", required=True); a.add_argument("--name", required=True); a.add_argument("--bake", required=True)
o = a.parse_args()
try: bake = json.load(open(os.path.join(o.bake, "bake.json")))
except (OSError, ValueError) as e: print("[THEME] FAIL no bake.json in %s (%s)" % (o.bake, e)); sys.exit(1)
project = os.path.join(labhost.root(), "Assets", "_Project")
audio = os.path.join(project, "Audio")
sound = os.path.join(audio, "Resources", "Sound")
os.makedirs(sound, exist_ok=True)
evidence = "licences/style-lab-render.txt"
labhost.write(os.path.join(audio, evidence), "The clips of a baked sound theme are rendered by the Style Lab from the theme's recipes: own work.\n")
events, clips, rows = [], 0, []
for ev in bake.get("events", []):
    bus = BUSES[ev.get("bus", 0)] if 0 <= ev.get("bus", 0) < len(BUSES) else "ui"
    for c in ev["clips"]:
        to = os.path.join(sound, c + ".wav")
        shutil.copyfile(os.path.join(o.bake, c + ".wav"), to); clips += 1
        rows.append({"id": c, "file": c + ".wav", "md5": labhost.md5(to), "category": bus, "source": "Style Lab", "pack": o.theme,
                     "author": "Style Lab", "licence": "custom: own render", "licence_file": evidence, "original_name": c + ".wav"})
    events.append('    { "id": "%s", "bus": "%s", "gain": 0, "classic": "", "classicGain": -60, "ration": 0, "streakStep": 0, '
                  '"streakMax": 0, "streakWindow": 0, "duck": 0, "duckHold": 0, "prio": 1,\n      "layers": [\n        { "clips": [%s], '
                  '"gain": 0, "gainRand": 0 }\n      ] }' % (ev["id"], bus, ", ".join('"%s"' % c for c in ev["clips"])))
text = ('{\n  "kind": "sound",\n  "v": 1,\n  "name": "%s",\n  "buses": {\n%s\n  },\n  "events": [\n%s\n  ]\n}\n'
        % (o.name, ",\n".join('    "%s": { "gain": 0, "classic": false }' % b for b in BUSES), ",\n".join(events)))
presets = os.path.join(project, "Presets", "Resources", "Presets")
data = text.encode("utf-8")
labhost.write(os.path.join(presets, "sound.json"), data)
man = os.path.join(presets, "manifest.json")
try: entries = [e for e in json.load(open(man)).get("presets", []) if e.get("kind") != "sound"]
except (OSError, ValueError): entries = []
entries.append({"kind": "sound", "name": o.name, "md5": hashlib.md5(data).hexdigest(), "bytes": len(data)})
labhost.write(man, '{\n  "presets": [%s]\n}\n' % ",".join('\n    { "kind": "%s", "name": "%s", "md5": "%s", "bytes": %d }'
                                                         % (e["kind"], e["name"], e["md5"], e["bytes"]) for e in entries))
labhost.ledger(audio, rows)
print("[THEME] shipped %d clips of the theme '%s' as '%s' -- the sound preset is rewritten" % (clips, o.theme, o.name))
