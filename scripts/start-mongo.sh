#!/usr/bin/env bash
# Starts the MongoDB stand-in (stubs/mongo) on 127.0.0.1:${MONGO_PORT:-27117}, with the admin user
# ${MONGO_ADMIN_USER:-root}/${MONGO_ADMIN_PASSWORD:-rootpass} in db "admin". Does nothing if it already runs.
set -euo pipefail
cd "$(dirname "$0")/.."
BACKEND_RUN="${BACKEND_RUN:-$PWD/.run}"
MONGO_PORT="${MONGO_PORT:-27117}"
mkdir -p "$BACKEND_RUN"
strPidFile="$BACKEND_RUN/mongo.pid"

if [ -f "$strPidFile" ] && kill -0 "$(cat "$strPidFile")" 2>/dev/null; then
    echo "MongoDB stand-in already runs (pid $(cat "$strPidFile"))"
    exit 0
fi

if (exec 3<>"/dev/tcp/127.0.0.1/$MONGO_PORT") 2>/dev/null; then
    echo "port 127.0.0.1:$MONGO_PORT is already taken by a process not recorded in $strPidFile" >&2
    exit 1
fi

if [ ! -d stubs/mongo/node_modules ]; then
    (cd stubs/mongo && npm ci --no-audit --no-fund)
fi

MONGO_ADMIN_USER="${MONGO_ADMIN_USER:-root}" MONGO_ADMIN_PASSWORD="${MONGO_ADMIN_PASSWORD:-rootpass}" \
    nohup node stubs/mongo/server.js "$MONGO_PORT" >>"$BACKEND_RUN/mongo.log" 2>&1 </dev/null &
echo $! >"$strPidFile"

for _ in $(seq 1 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$MONGO_PORT") 2>/dev/null; then
        echo "MongoDB stand-in listening on 127.0.0.1:$MONGO_PORT (pid $(cat "$strPidFile"))"
        exit 0
    fi
    if ! kill -0 "$(cat "$strPidFile")" 2>/dev/null; then
        echo "MongoDB stand-in did not start; see $BACKEND_RUN/mongo.log" >&2
        tail -n 20 "$BACKEND_RUN/mongo.log" >&2 || true
        exit 1
    fi
    sleep 0.1
done
echo "MongoDB stand-in did not answer on 127.0.0.1:$MONGO_PORT within 10 s" >&2
exit 1
