#!/usr/bin/env python3
# Stand-in for tools\music\ship_music.py (it encodes the renders to OGG with the audio toolchain,
# a host program that can't be had here). ship_music.py PACK copies PACK's renders into
# Assets\_Project\Audio\Resources\Music (the WAV bytes stand in for the OGG track).
import os, shutil, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost
if len(sys.argv) < 2: print("USAGE: ship_music.py PACK"); sys.exit(2)
pack = sys.argv[1]
renders = os.path.join(os.environ.get("BUDDIES_STUDIO") or r"D:\BuddiesStudio", "renders")
music = os.path.join(labhost.root(), "Assets", "_Project", "Audio", "Resources", "Music")
os.makedirs(music, exist_ok=True)
n = 0
for f in sorted(os.listdir(renders)) if os.path.isdir(renders) else []:
    if f.endswith(".wav") and (f[:-4] == pack or f.startswith(pack + "-")):
        shutil.copyfile(os.path.join(renders, f), os.path.join(music, f[:-4] + ".ogg")); n += 1
if n == 0: print("FAIL: no renders of %s" % pack); sys.exit(1)
print("shipped %d tracks of %s" % (n, pack))
