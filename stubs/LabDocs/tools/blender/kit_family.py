# Stand-in for tools\blender\kit_family.py, the kit-family generator that runs inside Blender (its
# modelling needs Blender's own bpy, which can't be had here). Run by the Blender stand-in:
#   blender --background --python kit_family.py -- export|look|vale PARAMS OUT [--base GLB]
# export writes OUT as a GLB the lab reads as the family's kit: the --base GLB's pieces (the stand-in
# models no new shapes) with the family's parameters in its extras, and the gate's lines; look and
# vale write OUT as a blank sheet PNG. A params file that does not read, or an export with no base
# GLB, is refused (exit 2).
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
    base = args[args.index("--base") + 1] if "--base" in args[:-1] else ""
    try: raw = open(base, "rb").read(); n = struct.unpack_from("<I", raw, 12)[0]; kit = json.loads(raw[20:20 + n])
    except (OSError, ValueError, struct.error) as e: print("FAIL: no base GLB to build the family from (%s)" % e); sys.exit(2)
    kit.setdefault("asset", {})["generator"] = "kit_family stand-in"
    kit["extras"] = {"family": fid, "params": p}
    doc = json.dumps(kit).encode("utf-8")
    doc += b" " * (-len(doc) % 4)
    rest = raw[20 + n:]                      # the base's BIN chunk, as it is
    glb = b"glTF" + struct.pack("<II", 2, 12 + 8 + len(doc) + len(rest)) + struct.pack("<I", len(doc)) + b"JSON" + doc + rest
    labhost.write(out, glb)
    acc, meshes = kit.get("accessors", []), kit.get("meshes", [])
    tris = sum(acc[q["indices"]]["count"] // 3 for nd in kit.get("nodes", []) if "mesh" in nd
               for q in meshes[nd["mesh"]]["primitives"] if "indices" in q)
    print("TRIS base %d > family %d (the base's pieces: the stand-in)" % (tris, tris))
    print("GLB %s %d bytes" % (out, len(glb)))
else:
    labhost.write(out, labhost.blank_png(64, 64 if mode == "look" else 36))
    print(("RENDER look sheet " if mode == "look" else "VALE SHEET ") + out)
print("DONE " + mode)
