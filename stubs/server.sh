#!/usr/bin/env bash
# Stand-in for the download server behind the DownLoadURL_GRM setting (http://localhost:8080/):
# lays out a folder the way UCProxy, UCDownload and UCInstallation ask for it, from the paths in
# src/TELSAREX_RD/info.xml, and serves it with Python's http.server on 127.0.0.1.
#
#   stubs/server.sh [DIR] [PORT]   build, lay out DIR, then serve it (foreground)
#   stubs/server.sh build          build the stand-ins only (into $STUB_BUILD_DIR/out)
#   stubs/server.sh layout [DIR]   build and lay out DIR, don't serve
#   stubs/server.sh serve [DIR] [PORT]
# DIR defaults to /tmp/insmanager-server, PORT to 8080, STUB_BUILD_DIR to /tmp/insmanager-stubs.
#
# Layout (paths as info.xml names them, '\' -> '/'):
#   ALBERIO/chklist.txt                 checklist, UTF-16LE; its rows match nothing on Linux
#   ALBERIO/Uninstall/FramesSetup.exe   the <uninstall> exe (StubSetup); started relative to the
#                                       program's folder, so copy ALBERIO/Uninstall beside it
#   Components/*/setup.exe, Frames/setup.exe, Frames/<CAD>/setup.exe   StubSetup.exe
#   <spdir>/COMMON|LANG/en|SUBSIDIARY/GRM/*.zip   content of each support folder (spdir ends in Res)
#   hashValue.csv                       "rel\path","sha256" for every other served file
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
CONFIG="$HERE/../src/TELSAREX_RD/info.xml"
BUILD="${STUB_BUILD_DIR:-/tmp/insmanager-stubs}"

build() {
    # Built outside the work tree so no obj/ or bin/ lands in the repository.
    mkdir -p "$BUILD/src"
    rsync -a --delete --exclude obj --exclude bin "$HERE/StubSetup" "$HERE/StubDbImport" "$BUILD/src/"
    for p in StubSetup StubDbImport; do
        dotnet build "$BUILD/src/$p/$p.csproj" -c Release -o "$BUILD/out" -nologo -v q >&2
    done
}

layout() {
    local dir="$1"
    build
    if [ -e "$dir" ] && [ ! -f "$dir/hashValue.csv" ] && [ -n "$(ls -A "$dir")" ]; then
        echo "$dir is not empty and holds no hashValue.csv: not replacing it" >&2; exit 1
    fi
    rm -rf "$dir"
    mkdir -p "$dir"
    python3 - "$CONFIG" "$dir" "$BUILD/out" <<'PY'
import hashlib, os, shutil, sys, zipfile
import xml.etree.ElementTree as ET

config, root, out = sys.argv[1:4]
cfg = ET.parse(config).getroot()
setup = os.path.join(out, "StubSetup.exe")
dbimport = os.path.join(out, "StubDbImport.exe")

def local(rel):
    return os.path.join(root, *rel.split("\\"))

def put_file(rel, src):
    os.makedirs(os.path.dirname(local(rel)), exist_ok=True)
    shutil.copyfile(src, local(rel))

# Installers and uninstallers: every path the config names gets the setup stand-in.
paths = [c.findtext("path") for c in cfg.iter("comp")]
for ex in cfg.find("install").iter("exec"):
    if ex.get("exec"):
        paths.append(ex.get("exec"))
    for cad in ex.iter("cad"):
        paths.append(cad.get("exec"))
    for un in ex.findall("uninstall/exec"):
        paths.append(un.text.strip())
for rel in paths:
    put_file(rel, setup)

# Checklist: header and rows that match nothing on a plain Linux machine (no CPU/GPU/VRAM/RAM rows:
# WMI is missing under Mono, so those would fail).
rows = [
    ["flag", "category", "product", "keyword", "lang:en"],
    ["1", "PROC", "BraviTro Frames", "Frames,FramesViewer", "BraviTro Frames is running. Close it before installing."],
    ["0", "PROC", "ScanGuard", "ScanGuard*", "A virus scanner is running. The installation may take longer."],
    ["1", "INS", "BraviTro Frames 0.x", "BraviTro Frames 0.*", "An old BraviTro Frames is installed. Uninstall it first."],
    ["1", "REG", "AlphaCAD 2022", "HKEY_LOCAL_MACHINE\\SOFTWARE\\AlphaSoft\\AlphaCAD\\2022,InstallDir", "AlphaCAD 2022 is not supported."],
]
os.makedirs(local("ALBERIO"), exist_ok=True)
with open(local("ALBERIO\\chklist.txt"), "wb") as f:
    f.write(b"\xff\xfe" + "".join("\t".join(r) + "\r\n" for r in rows).encode("utf-16-le"))

# Content zips. The exec's support folder (unzipped under <install folder>\Frames) holds what the
# installation reads afterwards; an edition's holds a few files of its own.
DB_BAT = """@echo off
rem Imports the Frames database. [AppDirectory] is replaced by the installer.
"[AppDirectory]\\Bin\\DBImport.exe" "[AppDirectory]\\DBData\\01_schema.sql" "[AppDirectory]\\DBData\\02_data.sql" > "[AppDirectory]\\LogFile\\DB.log"
"""
SCHEMA_SQL = """-- Frames database schema
CREATE TABLE Parts (Id INT PRIMARY KEY, Name NVARCHAR(64), Drawing NVARCHAR(260));
CREATE TABLE Settings (Name NVARCHAR(64) PRIMARY KEY, Value NVARCHAR(260));
GO
"""
DATA_SQL = """-- Frames initial data; [AppDirectory] is replaced by the installer
INSERT INTO Settings VALUES ('DataFolder', '[AppDirectory]');
INSERT INTO Parts VALUES (1, 'Frame-A', '[AppDirectory]\\Drawings\\frame_a.dwg');
BULK INSERT Parts FROM '[AppDirectory]\\parts.csv' WITH (FIELDTERMINATOR = ',');
GO
"""
PARTS_CSV = "2,Frame-B,frame_b.dwg\r\n3,Frame-C,frame_c.dwg\r\n"
MODEL_CSV = "Key,Value\r\nModelNumber,BTF-120\r\nSubsidiary,GRM\r\nServerURL,http://localhost:8080/\r\n"

def content(exec_key, key, part):
    if key == exec_key:
        return {
            "COMMON": {"Data/DBData/DB.bat": DB_BAT, "Data/DBData/01_schema.sql": SCHEMA_SQL,
                       "Data/DBData/02_data.sql": DATA_SQL, "Data/DBData/parts.csv": PARTS_CSV,
                       "Bin/DBImport.exe": None},
            "LANG\\en": {"Help/en/readme.txt": "BraviTro Frames help (English).\r\n"},
            "SUBSIDIARY\\GRM": {"ModelNumberConfig.csv": MODEL_CSV},
        }[part]
    name = key.split("\\")[-1]
    return {
        "COMMON": {name + ".ini": "[%s]\r\nEnabled=1\r\n" % name},
        "LANG\\en": {"Lang/en/%s_messages.txt" % name: "%s add-in messages (English).\r\n" % name},
        "SUBSIDIARY\\GRM": {name + "_GRM.ini": "[Subsidiary]\r\nCode=GRM\r\n"},
    }[part]

for ex in cfg.find("install").iter("exec"):
    if not ex.get("spdir"):
        continue
    exec_key = ex.get("spKey")
    supports = [(ex.get("spdir"), exec_key)]
    supports += [(c.get("spdir"), exec_key + "\\" + c.get("spKey")) for c in ex.iter("cad") if c.get("spdir")]
    for spdir, key in supports:
        for part in ("COMMON", "LANG\\en", "SUBSIDIARY\\GRM"):
            rel = "%s\\%s\\%s.zip" % (spdir, part, key.split("\\")[-1].lower() + "_" + part.split("\\")[-1].lower())
            os.makedirs(os.path.dirname(local(rel)), exist_ok=True)
            with zipfile.ZipFile(local(rel), "w", zipfile.ZIP_DEFLATED) as z:
                for entry, text in content(exec_key, key, part).items():
                    if text is None:
                        z.write(dbimport, entry)
                    else:
                        z.writestr(entry, text)

# hashValue.csv: every served file, backslashed path relative to the root, SHA-256 lowercase hex.
lines = []
for d, _, files in os.walk(root):
    for n in sorted(files):
        p = os.path.join(d, n)
        rel = os.path.relpath(p, root).replace("/", "\\")
        if rel == "hashValue.csv":
            continue
        lines.append('"%s","%s"\r\n' % (rel, hashlib.sha256(open(p, "rb").read()).hexdigest()))
with open(os.path.join(root, "hashValue.csv"), "w", newline="") as f:
    f.writelines(sorted(lines))
print("laid out %s: %d files" % (root, len(lines) + 1), file=sys.stderr)
PY
}

serve() {
    local dir="$1" port="$2"
    echo "serving $dir on http://127.0.0.1:$port/" >&2
    cd "$dir"
    exec python3 -m http.server "$port" --bind 127.0.0.1
}

case "${1:-}" in
    build)  build ;;
    layout) layout "${2:-/tmp/insmanager-server}" ;;
    serve)  serve "${2:-/tmp/insmanager-server}" "${3:-8080}" ;;
    *)      layout "${1:-/tmp/insmanager-server}"; serve "${1:-/tmp/insmanager-server}" "${2:-8080}" ;;
esac
