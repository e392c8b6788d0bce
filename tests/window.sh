#!/usr/bin/env bash
# Runs under xvfb-run: opens the installer window with the stand-in Revit installs and a fresh
# profile that starts in Dutch, switches it to English from the language box and checks that the
# next start opens in English. Each wait is for the window's own title, never the error box's.
set -eu
setup=$1
profile=$(mktemp -d)
export XDG_DATA_HOME=$profile/Local XDG_CONFIG_HOME=$profile/Roaming
mkdir -p "$XDG_DATA_HOME/GPQuabenia/Revit"
echo '{"language":"nl"}' > "$XDG_DATA_HOME/GPQuabenia/Revit/ui-language.json"
pid=
trap 'kill $pid 2>/dev/null; rm -rf "$profile"' EXIT
cd "$(dirname "$0")/../stubs/revit"
open() {
    mono "$setup" & pid=$!
    timeout 60 xdotool search --sync --name "$1" >/dev/null
}
open '^ELMERIA Quabenia - Revit-installatie$'
# The text for several discovered versions: both stand-in years were found.
xdotool search --name '^De aanwezige Revit-versies zijn automatisch geselecteerd' >/dev/null
# Without a window manager the language box holds the focus.
xdotool key Down
timeout 20 xdotool search --sync --name '^ELMERIA Quabenia - Revit installation$' >/dev/null
kill $pid; wait $pid || true
open '^ELMERIA Quabenia - Revit installation$'
