#!/usr/bin/env python3
# Stand-in for tools\build_android.py, the build pipeline the Style Lab runs (it drives the Unity
# Editor, Gradle, the release key and adb -- host programs that can't be had here). It walks the
# same stages and prints the same stage lines the lab's build runner reads, and leaves the same
# files: the APK (a placeholder archive) named from the shell's BuildTag.cs, the portal copy and its
# sha256, the PC preview, the STYLE LAB swap record; lab-install puts the APK on the phone with adb.
#   build_android.py apk | player | phonepreview | lab-install dev|player | stylelab-swap PID
import hashlib, json, os, re, subprocess, sys, time, zipfile
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import labhost

def fail(msg):
    print("[build_android] FAIL " + msg); sys.exit(1)

def tag():
    p = os.path.join(labhost.root(), "Assets", "_Project", "Shell", "BuildTag.cs")
    try: src = open(p, encoding="utf-8").read()
    except OSError: fail("no BuildTag.cs at " + p)
    m = re.search(r'const\s+string\s+Milestone\s*=\s*"([^"]+)"', src)
    l = re.search(r'const\s+string\s+Label\s*=\s*"([^"]+)"', src)
    if not m or not l: fail("BuildTag.cs names no Milestone / Label")
    return m.group(1), l.group(1)

def apk_path(flavour):
    m, l = tag()
    return os.path.join(labhost.root(), "Builds", m + "-" + l + ("-dev" if flavour == "dev" else "") + ".apk")

def gates_ok():
    out = subprocess.run([sys.executable, os.path.join(os.path.dirname(__file__), "gates.py"), "check"], capture_output=True, text=True)
    for line in out.stdout.splitlines(): print(line)
    return out.returncode == 0

def build(flavour):
    presets = os.path.join(labhost.root(), "Assets", "_Project", "Presets", "Resources", "Presets", "manifest.json")
    print("[PRESET] the pins: " + ("manifest.json read" if os.path.isfile(presets) else "no manifest (the code defaults ship)"))
    print("[DEEDS] the catalogue pins: ok")
    if flavour == "player" and not gates_ok():
        print("[player] REFUSED: the required gates are not fresh + green -- RUN THE GATES first"); sys.exit(1)
    log = os.path.join(labhost.root(), "logs", "unity-" + flavour + ".log.txt")
    labhost.write(log, "stand-in Unity build (no Editor on this machine)\n")
    print("[build] Buddies.Setup.Build." + ("PlayerAndroid" if flavour == "player" else "DevAndroid") + " -> " + log)
    apk = apk_path(flavour)
    os.makedirs(os.path.dirname(apk), exist_ok=True)
    with zipfile.ZipFile(apk, "w") as z:
        z.writestr("AndroidManifest.xml", '<manifest package="com.archive.pixels"/>')
        z.writestr("assets/build.txt", "%s %s %s\n" % (tag() + (flavour,)))
    print("[build] exit=0")
    print("[MANIFEST] com.archive.pixels ok")
    print("[sign] signed with the release key")
    print("[GATE] " + apk + " -- a " + flavour + " mode")
    print("[GATE] the file: %d bytes, md5 %s" % (os.path.getsize(apk), labhost.md5(apk)))
    print("[GATE] RELEASE OK")
    if flavour == "player":
        portal = os.path.join(labhost.root(), "Builds", "portal")
        os.makedirs(portal, exist_ok=True)
        data = open(apk, "rb").read()
        labhost.write(os.path.join(portal, os.path.basename(apk)), data)
        labhost.write(os.path.join(portal, os.path.basename(apk) + ".sha256"), hashlib.sha256(data).hexdigest() + "\n")
        print("[portal] copied with its sha256 -> " + portal)

def preview():
    log = os.path.join(labhost.root(), "logs", "unity-preview.log.txt")
    labhost.write(log, "stand-in Unity build (no Editor on this machine)\n")
    print("[build] Buddies.Setup.Build.PhonePreview -> " + log)
    exe = os.path.join(labhost.root(), "Builds", "PhonePreview", "PhonePreview.exe")
    labhost.write(exe, "stand-in PC preview build\n")
    print("[build] exit=0")

def install(flavour):
    apk = apk_path(flavour)
    if not os.path.isfile(apk): print("[install] FAIL no " + apk); sys.exit(1)
    print("[GATE] " + apk + " -- a " + flavour + " mode")
    print("[GATE] RELEASE OK")
    adb = os.environ.get("ADB_EXE") or "adb"
    r = subprocess.run([adb, "install", "-r", apk], capture_output=True, text=True)
    if r.returncode != 0 or "Success" not in r.stdout:
        print("[install] FAILED: " + (r.stderr or r.stdout).strip()); sys.exit(1)
    print("[install] INSTALLED " + os.path.basename(apk) + " on the phone (version " + tag()[1] + ")")

def swap(pid):
    t0 = time.time()
    while True:
        try: os.kill(int(pid), 0); time.sleep(0.5)
        except (OSError, ValueError): break
    rec = {"kind": "stylelab", "time": time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(t0)), "result": "OK",
           "stage": "", "secs": int(time.time() - t0), "exit": 0, "log": "logs\\stylelab-swap.log.txt"}
    labhost.write(os.path.join(labhost.lab(), "stylelab-swap.json"), json.dumps(rec, indent=1))
    labhost.write(os.path.join(labhost.root(), "logs", "stylelab-swap.log.txt"), "the lab closed; rebuilt (stand-in)\n")

cmd = sys.argv[1] if len(sys.argv) > 1 else ""
if cmd == "apk": build("dev")
elif cmd == "player": build("player")
elif cmd == "phonepreview": preview()
elif cmd == "lab-install" and len(sys.argv) > 2: install(sys.argv[2])
elif cmd == "stylelab-swap" and len(sys.argv) > 2: swap(sys.argv[2])
else: print("USAGE: build_android.py apk|player|phonepreview|lab-install FLAVOUR|stylelab-swap PID"); sys.exit(2)
