#!/usr/bin/env bash
# Builds everything, starts the site and its stand-ins on a fresh run folder and database, runs all tests, stops.
set -eo pipefail
source "$(dirname "$0")/common.sh"
build_all
dotnet build "$top/tests/Oblenix.Tests/Oblenix.Tests.csproj" -nologo -v q
run="$top/run/test"
stop_all "$run"
rm -rf "$run"
rm -f "$top/src/App_Data/oblenix.db"
trap 'stop_all "$run"' EXIT
start_all "$run"
status=0
MAIL_DIR="$run/mail" DB_PATH="$top/src/App_Data/oblenix.db" \
    dotnet test "$top/tests/Oblenix.Tests/Oblenix.Tests.csproj" --no-build -nologo | tee "$run/test.out" || status=$?
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$run/test.out" | tail -n 1
exit $status
