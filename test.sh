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
dotnet test BackEnd.sln --no-build -nologo "$@"
