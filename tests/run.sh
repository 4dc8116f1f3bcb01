#!/usr/bin/env bash
# Runs packed Setup.exe files under mono as a user would, in a fresh temporary HOME and working folder.
# Needs a built Setup.exe (dotnet build). Ends with 'N passed, N failed'.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
exe="$top/bin/Debug/net48/Setup.exe"
export HOME=$(mktemp -d) PATH="$top/stubs:$PATH"
unset XDG_DATA_HOME
cd "$HOME"
root="$HOME/.local/share/Sample Vendor/NIS2"
reg="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/samplevendor-nis2/values.xml"
lnk="$HOME/Sample Vendor/NIS2 Workbench.lnk"
passed=0 failed=0

fail() { echo "  FAIL: $*"; ok=0; }
has() { grep -sqF -- "$2" "$1" || fail "$1 lacks: $2"; }
setup() { mono "$@" >out 2>err; rc=$?; }
run() {
  ok=1; "$1"
  if [ $ok = 1 ]; then passed=$((passed + 1)); echo "ok $1"; else failed=$((failed + 1)); echo "not ok $1"; fi
}
# Setup.exe followed by the given payload bytes, the marker and the given length.
broken() { { cat "$exe"; printf '%s' "$1"; printf AAIAUDIT_SFX_ZIP_V1; perl -e 'print pack("Q<", $ARGV[0])' "$2"; } > bad.exe; }

mkdir -p app/src && echo readme-text > app/README.txt && echo server-text > app/src/server.js
"$top/pack.sh" app Setup.exe

test_install() {
  setup Setup.exe
  [ $rc = 0 ] || fail "exit $rc: $(cat err)"
  has out "Installed to: $root"; has out "http://localhost:4203"
  has "$root/README.txt" readme-text; has "$root/src/server.js" server-text
  has "$root/start.bat" ":4203 "; has "$root/start.bat" 'src\server.js'
  has "$root/uninstall.cmd" SampleVendor-NIS2; has "$root/uninstall.cmd" "rd /s /q \"$root\""
  has "$reg" '>NIS2 Workbench<'; has "$reg" ">$root<"; has "$reg" "&quot;$root/uninstall.cmd&quot;"
  has "$lnk" "TargetPath=$root/start.bat"
}

test_silent_reinstall() {
  echo old > "$root/left-over.txt"
  setup Setup.exe /verysilent
  [ $rc = 0 ] || fail "exit $rc"
  [ -s out ] && fail "printed: $(cat out)"
  [ -e "$root/left-over.txt" ] && fail "left-over.txt still there"
  has "$root/src/server.js" server-text
}

test_uninstall() {
  setup Setup.exe /q /UNINSTALL
  [ $rc = 0 ] || fail "exit $rc"
  [ -s out ] && fail "printed: $(cat out)"
  [ -e "$root" ] && fail "install folder still there"
  [ -e "$reg" ] && fail "registry entry still there"
  [ -e "$lnk" ] && fail "shortcut still there"
  setup Setup.exe /uninstall
  [ $rc = 0 ] || fail "second uninstall exit $rc"
  has out "Uninstalled NIS2 Workbench"
}

test_broken_installers() {
  expect_failure() {
    setup "$1"
    [ $rc = 1 ] || fail "$1 exit $rc"
    has err "$2"
    [ -e "$root" ] && fail "$1 installed something"
  }
  expect_failure "$exe" "Setup failed: Marker not found; corrupt Setup.exe"
  broken PK 1000000000; expect_failure bad.exe "Setup failed: Invalid zip length"
  broken notzip 6; expect_failure bad.exe "Setup failed: Payload is not a ZIP"
}

run test_install
run test_silent_reinstall
run test_uninstall
run test_broken_installers
rm -rf "$HOME"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
