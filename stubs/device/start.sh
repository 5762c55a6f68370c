#!/usr/bin/env bash
# Starts the gas detector stand-in on a socat pseudo-terminal pair and keeps it running until
# Ctrl-C (or SIGTERM), then stops socat and the stand-in.
#
# Usage: stubs/device/start.sh [dir [register file]]
#   dir            where the links ttyDEV (stand-in side) and ttyAPP (program side) and the
#                  stand-in's log device.log go; default /tmp/brasavia
#   register file  default registers.json beside this script
# It prints "port: <dir>/ttyAPP", the path the program must open, once the stand-in listens.
# Needs socat and the dotnet SDK; it installs nothing.
set -euo pipefail

HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
DIR=${1:-/tmp/brasavia}
REGS=$(realpath "${2:-$HERE/registers.json}")
DLL=$HERE/bin/Debug/net10.0/Device.dll
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1

command -v socat >/dev/null || { echo "socat is not installed (apt-get install socat)" >&2; exit 1; }
[ -f "$REGS" ] || { echo "no register file $REGS" >&2; exit 1; }
mkdir -p "$DIR"
DIR=$(realpath "$DIR")

if ! dotnet build "$HERE/Device.csproj" -nologo -v q > "$DIR/build.log" 2>&1; then
    cat "$DIR/build.log" >&2
    exit 1
fi

SOCAT= DEV= TAIL=
cleanup() {
    for pid in $TAIL $DEV $SOCAT; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
    rm -f "$DIR/ttyDEV" "$DIR/ttyAPP"
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

rm -f "$DIR/ttyDEV" "$DIR/ttyAPP"
socat -d pty,raw,echo=0,link="$DIR/ttyDEV" pty,raw,echo=0,link="$DIR/ttyAPP" &
SOCAT=$!
for _ in $(seq 50); do
    [ -e "$DIR/ttyDEV" ] && [ -e "$DIR/ttyAPP" ] && break
    sleep 0.1
done
[ -e "$DIR/ttyDEV" ] && [ -e "$DIR/ttyAPP" ] || { echo "socat made no pty links in $DIR" >&2; exit 1; }

dotnet "$DLL" "$DIR/ttyDEV" "$REGS" > "$DIR/device.log" 2>&1 &
DEV=$!
for _ in $(seq 200); do
    grep -q "detector stand-in on" "$DIR/device.log" && break
    kill -0 "$DEV" 2>/dev/null || { cat "$DIR/device.log" >&2; exit 1; }
    sleep 0.1
done
grep -q "detector stand-in on" "$DIR/device.log" || { echo "the stand-in did not start" >&2; exit 1; }

echo "port: $DIR/ttyAPP"
echo "log: $DIR/device.log"
tail -n +1 -f --pid="$DEV" "$DIR/device.log" &
TAIL=$!
wait -n "$SOCAT" "$DEV" || true
echo "socat or the stand-in stopped" >&2
exit 1
