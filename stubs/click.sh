#!/usr/bin/env bash
# Stands in for the person at the screen: clicks the button named $1 (for example "Installér og kør"
# in the Receipt dialog) on the X display in DISPLAY, waiting up to 60 s for it to appear.
set -euo pipefail
for _ in $(seq 60); do
  id=$(for w in $(xdotool search --name . 2>/dev/null); do [ "$(xdotool getwindowname "$w")" = "$1" ] && echo "$w"; done | head -1 || true)
  [ -n "$id" ] && break
  sleep 1
done
[ -n "$id" ] || { echo "ingen knap der hedder '$1'" >&2; exit 1; }
x=$(xwininfo -id "$id" | awk '/Absolute upper-left X/ {print $4}')
y=$(xwininfo -id "$id" | awk '/Absolute upper-left Y/ {print $4}')
xdotool mousemove --sync $((x + 10)) $((y + 8)) click 1
