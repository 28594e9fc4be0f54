#!/usr/bin/env bash
# Builds and starts the site at http://127.0.0.1:8080/ with the stand-ins it needs; Ctrl-C stops all.
set -e
source "$(dirname "$0")/common.sh"
build_all
run="$top/run/site"
stop_all "$run"
trap 'stop_all "$run"' EXIT
start_all "$run"
echo "OBLENIX admission portal: http://127.0.0.1:8080/"
wait
