#!/usr/bin/env python3
"""Lays out a sample feed in DIR, to be served at the address BASE by feed-server.py.
Usage: sample-feed.py DIR BASE GAME_VERSION [LAUNCHER_VERSION]. Writes game.zip, a package of the
game stand-in (stubs/game) as "Fun's Gun GAME_VERSION.exe" beside an empty UnityPlayer.dll and its
_Data folder; game.json, its release; game-parts.json, the same release split into two parts; and,
given LAUNCHER_VERSION, downloads/windows/launcher-latest.json beside a copy of the built launcher.
Sizes and SHA-256 are computed from the files; what is not built yet is built first."""
import hashlib, json, os, shutil, subprocess, sys, zipfile

here = os.path.dirname(os.path.abspath(__file__))
folder, base, version = sys.argv[1], sys.argv[2].rstrip("/"), sys.argv[3]
GAME = "Fun's Gun"

def built(project, exe):
    path = os.path.join(here, "..", project, "bin", "Debug", "net48", exe)
    if not os.path.exists(path):
        subprocess.run(["dotnet", "build", os.path.join(here, "..", project)], check=True, stdout=sys.stderr)
    return path

def release(product, file, **more):
    with open(file, "rb") as f:
        data = f.read()
    return dict(product=product, schema=1, bytes=len(data), sha256=hashlib.sha256(data).hexdigest(), **more)

def write(name, entry):
    with open(os.path.join(folder, name), "w") as f:
        json.dump(entry, f, indent=2)

os.makedirs(os.path.join(folder, "downloads", "windows"), exist_ok=True)
exe, package = f"{GAME} {version}.exe", os.path.join(folder, "game.zip")
with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as z:
    z.write(built("stubs/game", "game.exe"), exe)
    z.writestr("UnityPlayer.dll", b"")
    z.writestr(f"{GAME} {version}_Data/", b"")
with open(package, "rb") as f:
    data = f.read()
for i, part in enumerate((data[:len(data) // 2], data[len(data) // 2:])):
    with open(f"{package}.{i}", "wb") as f:
        f.write(part)
game = release(GAME, package, version=version, executable=exe, notes=f"Sample release {version}.")
write("game.json", dict(game, url=f"{base}/game.zip"))
write("game-parts.json", dict(game, parts=[f"{base}/game.zip.0", f"{base}/game.zip.1"]))
if len(sys.argv) > 4:
    launcher = os.path.join(folder, "downloads", "windows", "FunGunLauncher.exe")
    shutil.copyfile(built("src", "FunGunLauncher.exe"), launcher)
    write("downloads/windows/launcher-latest.json", release(GAME + " launcher", launcher, version=sys.argv[4], url=f"{base}/downloads/windows/FunGunLauncher.exe"))
