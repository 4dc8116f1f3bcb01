#!/usr/bin/env bash
# Packs an app folder onto the built Setup.exe in the format that Setup.ExtractAppendedZip reads:
# Setup.exe, a zip of the folder's contents, the marker, then the zip's length as 8 bytes little-endian.
# Usage: ./pack.sh APP_FOLDER OUTPUT_EXE   (after dotnet build)
set -eu
app=$1 out=$2
exe="$(dirname "$0")/bin/Debug/net48/Setup.exe"
zip="$(mktemp -d)/payload.zip"
(cd "$app" && zip -qr "$zip" .)
{ cat "$exe" "$zip"; printf AAIAUDIT_SFX_ZIP_V1; perl -e 'print pack("Q<", -s $ARGV[0])' "$zip"; } > "$out"
rm -r "$(dirname "$zip")"
