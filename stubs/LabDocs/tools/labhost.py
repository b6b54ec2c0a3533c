# Shared by the stand-ins of the docs folder's tools (C:\Users\builder\Documents\Project Buddies\tools
# on the developer's machine, pointed at by BUDDIES_DOCS): where the Style Lab's root is (the same
# BUDDIES_LAB_ROOT setting the lab reads), a blank PNG, and a file written whole.
import os, struct, zlib, hashlib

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
