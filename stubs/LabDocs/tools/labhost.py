# Shared by the stand-ins of the docs folder's tools (C:\Users\builder\Documents\Project Buddies\tools
# on the developer's machine, pointed at by BUDDIES_DOCS): where the Style Lab's root is (the same
# BUDDIES_LAB_ROOT setting the lab reads), a blank PNG, a file written whole, and the clips' licence ledger.
import os, struct, zlib, hashlib, json

def root():
    return os.environ.get("BUDDIES_LAB_ROOT") or r"D:\Buddies"

def lab():
    return os.path.join(root(), "StyleLab")

def write(path, data):
    os.makedirs(os.path.dirname(path) or ".", exist_ok=True)
    mode = "wb" if isinstance(data, bytes) else "w"
    with open(path, mode) as f:
        f.write(data)

def blank_png(w, h):
    """A w x h black PNG: the stand-in's placeholder for a rendered picture."""
    def chunk(t, d):
        return struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xffffffff)
    raw = b"".join(b"\0" + b"\0\0\0" * w for _ in range(h))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))

def md5(path):
    with open(path, "rb") as f:
        return hashlib.md5(f.read()).hexdigest()

LEDGER_KEYS = ["id", "file", "md5", "category", "source", "pack", "page_url", "author", "licence", "licence_file", "original_name"]

def ledger(audio, rows):
    """Merges the rows (one dict a clip) into AUDIO/LICENSES.json as the Style Lab writes it: a re-shipped
    clip's row is replaced in place, a new one added at the end."""
    path = os.path.join(audio, "LICENSES.json")
    try: by = {r.get("id"): r for r in json.load(open(path, encoding="utf-8")).get("clips", [])}
    except (OSError, ValueError): by = {}
    for r in rows: by[r["id"]] = r
    lines = ['\n {' + ", ".join('"%s": %s' % (k, json.dumps(r.get(k, ""))) for k in LEDGER_KEYS) + '}' for r in by.values()]
    write(path, '{"v": 1, "clips": [' + ",".join(lines) + ("\n]}\n" if lines else "]}\n"))
