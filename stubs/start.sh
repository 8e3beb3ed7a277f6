#!/usr/bin/env bash
# The start: builds LauncherSolvorio.exe, LauncherUpdater.exe and the main.exe stand-in, lays out a
# client folder and a sample update host outside the repository, serves the host with python's
# http.server on 127.0.0.1 and runs the launcher under Mono on the current display ($DISPLAY).
# CLIENT_DIR, HOST_DIR and PORT may be set; an existing client folder keeps its launcher_config.ini.
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
PORT=${PORT:-8765}
CLIENT_DIR=${CLIENT_DIR:-/tmp/talbedor-client}
HOST_DIR=${HOST_DIR:-/tmp/talbedor-host}

dotnet build "$repo/LauncherSolvorio/LauncherSolvorio.csproj" -c Release -nologo -v q
dotnet build "$repo/stubs/main/main.csproj" -c Release -nologo -v q

mkdir -p "$CLIENT_DIR/Data" "$CLIENT_DIR/Launcher" "$HOST_DIR/launcher"
cp "$repo"/LauncherSolvorio/bin/Release/net48/Launcher*.exe* "$CLIENT_DIR/"
cp "$repo/stubs/main/bin/Release/net48/main.exe" "$CLIENT_DIR/"
if [ ! -f "$CLIENT_DIR/Launcher/launcher_config.ini" ]; then
  printf '[Launcher]\nBaseUpdateUrl=http://127.0.0.1:%s/\n' "$PORT" > "$CLIENT_DIR/Launcher/launcher_config.ini"
fi

# Sample host: one game package (version 1, a file under Data/), its latest.ini, the security
# policy and a launcher logo.
python3 - "$HOST_DIR" <<'EOF'
import hashlib, os, struct, sys, zipfile, zlib
host = sys.argv[1]
with zipfile.ZipFile(os.path.join(host, "update_1.zip"), "w") as z:
    z.writestr("Data/sample_update.txt", "Paquete de ejemplo version 1\n")
sha = hashlib.sha256(open(os.path.join(host, "update_1.zip"), "rb").read()).hexdigest()
with open(os.path.join(host, "latest.ini"), "w") as f:
    f.write("[Packages]\nCount=1\n\n[Package1]\nVersion=1\nType=Game\nFile=update_1.zip\nSha256=%s\nRequired=0\n" % sha)
with open(os.path.join(host, "launcher", "security_policy.ini"), "w") as f:
    f.write("[Security]\nAllowedTopLevel=Data,Sound\nAllowedRootFiles=main.exe\nProtectedPaths=Launcher,LauncherSolvorio.exe,LauncherUpdater.exe\n")
w, h = 250, 52
raw = b"".join(b"\0" + b"\xc8\x0a\x0a" * w for _ in range(h))
chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
with open(os.path.join(host, "launcher", "logo.png"), "wb") as f:
    f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))
EOF

python3 -m http.server --bind 127.0.0.1 --directory "$HOST_DIR" "$PORT" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1

cd "$CLIENT_DIR"
mono LauncherSolvorio.exe
# A self-update closes the launcher and LauncherUpdater.exe starts it again: serve until both are gone.
while pgrep -f "LauncherSolvorio.exe|LauncherUpdater.exe" >/dev/null; do sleep 1; done
