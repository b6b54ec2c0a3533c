# Stand-in for tools\blender\kit_family.py, the kit-family generator that runs inside Blender (its
# modelling needs Blender's own bpy, which can't be had here). Run by the Blender stand-in:
#   blender --background --python kit_family.py -- export|look|vale PARAMS OUT [--base GLB]
# export writes OUT as a GLB holding the family's parameters (no meshes: a blank placeholder) with
# the gate's lines; look and vale write OUT as a blank sheet PNG. A params file that does not read
# is refused (exit 2).
import json, os, struct, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import labhost

args = sys.argv[sys.argv.index("--") + 1:] if "--" in sys.argv else []
if len(args) < 3 or args[0] not in ("export", "look", "vale"):
    print("USAGE: kit_family.py -- export|look|vale PARAMS OUT [--base GLB]"); sys.exit(2)
mode, params, out = args[0], args[1], args[2]
try: p = json.load(open(params, encoding="utf-8"))
except (OSError, ValueError) as e: print("FAIL: the params do not read (%s)" % e); sys.exit(2)
fid = p.get("id") or os.path.splitext(os.path.basename(out))[0]
print("KIT FAMILY %s (%s)" % (fid, p.get("label", "")))
if mode == "export":
    doc = json.dumps({"asset": {"version": "2.0", "generator": "kit_family stand-in"}, "scene": 0, "scenes": [{"nodes": []}],
                      "extras": {"family": fid, "params": p}}).encode("utf-8")
    doc += b" " * (-len(doc) % 4)
    glb = b"glTF" + struct.pack("<II", 2, 12 + 8 + len(doc)) + struct.pack("<I", len(doc)) + b"JSON" + doc
    labhost.write(out, glb)
    print("TRIS base 0 > family 0 (no meshes: the stand-in)")
    print("GLB %s %d bytes" % (out, len(glb)))
else:
    labhost.write(out, labhost.blank_png(64, 64 if mode == "look" else 36))
    print(("RENDER look sheet " if mode == "look" else "VALE SHEET ") + out)
print("DONE " + mode)
