#!/usr/bin/env python3
# Stand-in for tools\studio\studio.py, the trailer studio (it runs the PC preview unattended and
# Blender's sequencer -- host programs that can't be had here). It writes what the Style Lab's
# STUDIO reads back, under StyleLab\studio of the lab's root: a shot's take (its frames as blank
# PNGs and done.json), every shot's, the trailer cut's render, a turntable take.
#   studio.py shot FILE | all | trailer | turntable SEED
import json, os, sys, time
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost
studio = os.path.join(labhost.lab(), "studio")

def take(name, fps, w, h, seconds):
    t0 = time.time()
    d = os.path.join(studio, "takes", name)
    frames = max(1, int(round(fps * seconds)))
    png = labhost.blank_png(8, 8)
    for f in range(min(frames, 4)):
        labhost.write(os.path.join(d, "frame-%05d.png" % f), png)
        print("frame %d / %d" % (f + 1, frames))
    labhost.write(os.path.join(d, "done.json"), json.dumps({"frames": frames, "fps": fps, "width": w, "height": h,
                                                             "wallSeconds": round(time.time() - t0, 2), "dtProbe": "stand-in"}))
    print("DONE %s: %d frames" % (name, frames))

def shot(path):
    s = json.load(open(path))
    take(os.path.splitext(os.path.basename(path))[0], s.get("fps", 30), s.get("width", 1920), s.get("height", 1080), s.get("seconds", 8))

cmd = sys.argv[1] if len(sys.argv) > 1 else ""
if cmd == "shot" and len(sys.argv) > 2: shot(sys.argv[2])
elif cmd == "all":
    d = os.path.join(studio, "shots")
    for f in sorted(os.listdir(d)) if os.path.isdir(d) else []:
        if f.endswith(".json"): shot(os.path.join(d, f))
elif cmd == "trailer":
    cut = json.load(open(os.path.join(studio, "trailer.json")))
    labhost.write(os.path.join(studio, "out", (cut.get("name") or "trailer") + ".png"), labhost.blank_png(16, 9))
    print("DONE the trailer cut: %d clips" % len(cut.get("clips", [])))
elif cmd == "turntable" and len(sys.argv) > 2: take("turntable-" + sys.argv[2], 30, 1080, 1080, 4)
else: print("USAGE: studio.py shot FILE|all|trailer|turntable SEED"); sys.exit(2)
