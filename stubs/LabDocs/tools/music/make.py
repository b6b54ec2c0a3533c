#!/usr/bin/env python3
# Stand-in for tools\music\make.py, the studio's composer (it renders with a synth toolchain that
# can't be had here). make.py PACK writes PACK-menu, PACK-battle and PACK-victory (or the shared piece
# PACK) as silent 48 kHz stereo WAVs into the renders folder, each with its numbers sidecar.
import json, os, struct, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost
if len(sys.argv) < 2: print("USAGE: make.py PACK"); sys.exit(2)
pack = sys.argv[1]
renders = os.path.join(os.environ.get("BUDDIES_STUDIO") or r"D:\BuddiesStudio", "renders")
os.makedirs(renders, exist_ok=True)
ids = [pack] if pack in ("boot", "shared") or "-" in pack else [pack + "-" + s for s in ("menu", "battle", "victory")]
for i in ids:
    frames = 48000 * 2
    data = b"\0\0\0\0" * frames
    hdr = b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVEfmt " + struct.pack("<IHHIIHH", 16, 1, 2, 48000, 192000, 4, 16) + b"data" + struct.pack("<I", len(data))
    labhost.write(os.path.join(renders, i + ".wav"), hdr + data)
    labhost.write(os.path.join(renders, i + ".json"), json.dumps({"id": i, "bpm": 100, "seconds": 2.0, "where": "stand-in render"}))
    print("rendered %s (2.0 s)" % i)
