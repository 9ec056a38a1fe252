#!/usr/bin/env bash
# Starts what the tests need on 127.0.0.1, builds the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export BACKEND_ROOT="$PWD"
export BACKEND_RUN="${BACKEND_RUN:-$PWD/.run}"
mkdir -p "$BACKEND_RUN"

dotnet build BackEnd.sln -nologo -v q
# each scripts/start-*.sh starts one service (MariaDB, the stand-ins, ...) and leaves it running
for strScript in scripts/start-*.sh; do
    [ -e "$strScript" ] && bash "$strScript"
done
set +e
dotnet test BackEnd.sln --no-build -nologo "$@" | tee "$BACKEND_RUN/test.log"
nStatus=${PIPESTATUS[0]}
set -e
# the closing line: N passed, N failed
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$BACKEND_RUN/test.log"
exit $nStatus
