#!/usr/bin/env python3
# Stand-in for tools\gates.py, the required-gate runner (the harnesses and the Unity Editor's
# EditMode tests -- host programs that can't be had here). The required gates and their results live
# in tools\gates\results.json under the lab's root; `run` runs every gate that is not fresh + green
# (here: records it green), `status` prints one "[gate] NAME fresh|stale [waived: WHY]" line per gate,
# `check` says whether a PLAYER build may go on.
import json, os, sys, time
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import labhost

REQUIRED = ["compile", "editmode", "presets", "deeds", "release-key"]
FRESH_S = 7 * 24 * 3600
path = os.path.join(labhost.root(), "tools", "gates", "results.json")

def load():
    try: return json.load(open(path))
    except (OSError, ValueError): return {}

def fresh(r):
    return r.get("green") and time.time() - r.get("at", 0) < FRESH_S

def status():
    res = load()
    for g in REQUIRED:
        r = res.get(g, {})
        line = "[gate] %s %s" % (g, "fresh" if fresh(r) else "stale")
        if not fresh(r) and r.get("waiver"): line += " waived: " + r["waiver"]
        print(line)

cmd = sys.argv[1] if len(sys.argv) > 1 else ""
if cmd == "status": status()
elif cmd == "run":
    res = load()
    for g in REQUIRED:
        if fresh(res.get(g, {})): continue
        print("[gates] RUN %s -- the stand-in harness" % g)
        res[g] = {"green": True, "at": time.time()}
        print("[gates] %s green" % g)
    labhost.write(path, json.dumps(res, indent=1))
    print("[gates] every required gate is fresh + green")
elif cmd == "check":
    res = load()
    bad = [g for g in REQUIRED if not fresh(res.get(g, {})) and not res.get(g, {}).get("waiver")]
    if bad: print("[gates] FAIL not fresh: " + ", ".join(bad)); sys.exit(1)
    print("[gates] check: every required gate is fresh + green (or waived)")
else: print("USAGE: gates.py run|status|check"); sys.exit(2)
