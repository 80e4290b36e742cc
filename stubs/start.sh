#!/usr/bin/env bash
# Starts the scanner on Linux with the stand-ins: builds the program and the Sciter/user32 library,
# starts the cloud stand-in (stopped when the program ends), links "C:\" in this folder to the folder
# that stands for the system drive (MISATRO_DRIVE, else $HOME; never /), and runs the program from here.
# Each input line is a call the page would send, e.g. tqcall:uiready; end the input to quit.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
drive=$(realpath "${MISATRO_DRIVE:-$HOME}")
if [ "$drive" = / ]; then echo "the drive folder may not be /" >&2; exit 2; fi
dotnet build "$root/src" -nologo -v q >&2
make -s -C "$here" >&2
ln -sfn "$drive" "$here/C:\\"
python3 "$here/cloud.py" &
cloud=$!
trap 'kill $cloud 2>/dev/null' EXIT
cd "$here"
LD_LIBRARY_PATH="$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" dotnet "$root/src/bin/Debug/net8.0/MisaTro.dll"
