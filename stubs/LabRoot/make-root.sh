#!/bin/bash
# Stand-in for the developer's Unity project folder (D:\Buddies), the Style Lab's root: makes DIR laid
# out as that project is -- Assets/_Project/... and Assets/StreamingAssets -- holding this repository's
# game files the lab reads and bakes into: the preset pins (009), the deed catalogue (013), the codex
# (008), the induction script and the shell's BuildTag (002), StreamingAssets (the vale and kit files),
# and each part's code (Buddies.X/src as Assets/_Project/X/src, the lab's own under Lab).
# They are copied, so the lab's bakes and publishes stay in DIR; with --link they are links, and a bake
# changes this repository's game files as it changes the game's. Point the lab at DIR with
# BUDDIES_LAB_ROOT=DIR (or run the player with --data DIR: the lab finds Assets/_Project above its data
# folder).   usage: make-root.sh DIR [--link]
set -eu
dir=$1; mode=${2:-}
repo=$(cd "$(dirname "$0")/../.." && pwd)
put() {  # put SRC DST: copy (or link) one file or folder of the repository into DIR
  mkdir -p "$(dirname "$dir/$2")"
  if [ "$mode" = "--link" ]; then ln -sfn "$repo/$1" "$dir/$2"; else rm -rf "$dir/$2"; cp -r "$repo/$1" "$dir/$2"; fi
}
p=Assets/_Project
put Buddies.Body/Resources/Presets "$p/Presets/Resources/Presets"
put Buddies.Data/Resources/Vale "$p/Presets/Resources/Vale"
put Buddies.Cards/Resources "$p/Cards/Codex/Resources"
put Buddies.Shell/Resources "$p/Shell/Induction/Resources"
put Buddies.Shell/src/BootWelcome.cs "$p/Shell/BuildTag.cs"
put StreamingAssets Assets/StreamingAssets
for part in "$repo"/Buddies.*/src; do part=$(basename "$(dirname "$part")"); x=${part#Buddies.}; put "$part/src" "$p/${x//./}/src"; done
mkdir -p "$dir/$p/Audio/Resources"
echo "the Style Lab's root: $dir"
