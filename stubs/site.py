#!/usr/bin/env python3
"""Stand-in for the game's website: builds a sample site from scratch in the folder given.

    site.py OUT URL CLIENT_EXE [--maintenance] [--newer-launcher LAUNCHER_EXE]

OUT gets what the launcher fetches: launcher/info.json, launcher/files/ (a game install of 200+
files with one of 48 MiB or more, the game client stand-in as LanroLio.exe), launcher/manifest.json
computed from those files, and uploads/downloads/ with the Graphics+ packages (meta json and zip).
URL is where nginx serves OUT. The files' contents are fixed, so building again gives the same
manifest and an installed game stays current.
"""
import hashlib, json, os, random, shutil, sys, zipfile

args = sys.argv[1:]
out, url, client = args[0], args[1].rstrip("/") + "/", args[2]
maintenance = "--maintenance" in args
newer = args[args.index("--newer-launcher") + 1] if "--newer-launcher" in args else None

shutil.rmtree(out, ignore_errors=True)
files = os.path.join(out, "launcher", "files")
rnd = random.Random(7)

def write(rel, data, root=files):
    path = os.path.join(root, rel)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)

# The game: the client, data files, one big archive (fetched in ranges), and the add-ons.
shutil.copy(client, os.path.join(os.makedirs(files, exist_ok=True) or files, "LanroLio.exe"))
write("Data/common.MPQ", rnd.randbytes(50 << 20))
for i in range(200):
    write("Data/enUS/locale-%03d.MPQ" % i, rnd.randbytes(rnd.randint(1000, 20000)))
addons = ["ConsolePort", "ConsolePortAdvanced", "ConsolePortBar", "ConsolePortHelp", "ConsolePortKeyboard",
          "ConsolePortLoader", "ConsolePortUI_Loot", "ConsolePortUI_Menu", "LanroLio", "Mapster", "UnBot", "DragonUI"]
for a in addons:
    write("Interface/AddOns/%s/%s.toc" % (a, a), ("## Interface: 30300\n## Title: %s\n%s.lua\n" % (a, a)).encode())
    write("Interface/AddOns/%s/%s.lua" % (a, a), ("-- %s\n" % a).encode())
# The realm list is the launcher's to write (ConfigureRealm), so the manifest does not list it.
write("Data/enUS/realmlist.wtf", b"set realmlist 0.0.0.0\r\n")

listed = []
for root, _, names in os.walk(files):
    for n in sorted(names):
        full = os.path.join(root, n)
        rel = os.path.relpath(full, files).replace(os.sep, "/")
        if n == "realmlist.wtf":
            continue
        with open(full, "rb") as f:
            data = f.read()
        listed.append({"path": rel, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
total = sum(f["size"] for f in listed)
manifest = {"generated": "sample", "client": {"exe": "LanroLio.exe"}, "totalBytes": total, "files": listed}
write("launcher/manifest.json", json.dumps(manifest).encode(), out)

# Graphics+ packages: each zip holds only files its package owns.
packages = {
    "LanroLio-VolumetricFog": ["version.dll", "CoAVolFog.dll", "CoAVolFog.ini", "fogdata.bin"],
    "LanroLio-ReShade": ["d3d9.dll", "ReShade.ini", "LanroLio-ReShade.txt", "reshade-shaders/Shaders/CAS.fx"],
    "LanroLio-ModernRenderer": ["d3d9.dll", "ModernWoWRenderer.ini", "data/areas.txt", "textures/sky.dds",
                                "MaterialCache/cache.bin"],
}
downloads = os.path.join(out, "uploads", "downloads")
os.makedirs(downloads)
for name, owned in packages.items():
    zpath = os.path.join(downloads, name + ".zip")
    with zipfile.ZipFile(zpath, "w") as z:
        for rel in owned:
            # a fixed date on each entry, so building again publishes the same checksum
            z.writestr(zipfile.ZipInfo(rel, (2026, 12, 1, 0, 0, 0)), "%s placeholder from %s\n" % (rel, name))
    with open(zpath, "rb") as f:
        sha = hashlib.sha256(f.read()).hexdigest()
    write(name + ".json", json.dumps({"sha256": sha, "build": "2026.12.1", "file": name + ".zip"}).encode(), downloads)

info = {
    "name": "Northwind",
    "realm": {"name": "Frostfall", "address": "127.0.0.2", "port": 8085, "authPort": 3724},
    "manifest": {"url": url + "launcher/manifest.json", "totalBytes": total, "fileCount": len(listed)},
    "filesBase": url + "launcher/files/",
    "site": url,
    "register": url + "register/",
    "maintenance": maintenance,
    "announcement": "Double experience weekend starts Friday!",
    "news": [
        {"title": "Patch 1.4 is live", "date": "2024-03-05", "body": "New dungeons, class fixes and a faster login."},
        {"title": "Server move complete", "date": "2024-02-18", "body": "The realm now runs on new hardware."},
        {"title": "Welcome to Frostfall", "date": "2024-01-02", "body": "Create an account on the website to start."},
    ],
    "guard": {"graceMs": 3000, "intervalMs": 1000, "processes": ["sampleblocked"]},
}
if newer:
    # A newer launcher: the built one plus a trailing byte, so its checksum differs from the running one.
    with open(newer, "rb") as f:
        data = f.read() + b"\n"
    write("launcher/LanroLio-Launcher-1.0.40.exe", data, out)
    info["launcher"] = {"version": "1.0.40", "url": url + "launcher/LanroLio-Launcher-1.0.40.exe",
                        "sha256": hashlib.sha256(data).hexdigest()}
write("launcher/info.json", json.dumps(info, indent=1).encode(), out)
write("index.html", b"<h1>Northwind</h1>", out)
write("register/index.html", b"<h1>Create an account</h1>", out)
print("site: %d game files, %d bytes, in %s" % (len(listed), total, out))
