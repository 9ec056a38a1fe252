#!/usr/bin/env bash
# SMS gateway stand-in (stubs/sms-gateway) on 127.0.0.1:${SMS_PORT:-18090}; messages kept under $BACKEND_RUN/sms-gateway.
set -euo pipefail
cd "$(dirname "$0")/.."
strRun="${BACKEND_RUN:-$PWD/.run}"
nPort="${SMS_PORT:-18090}"
mkdir -p "$strRun"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$nPort") 2>/dev/null; then
    BACKEND_RUN="$strRun" SMS_PORT="$nPort" nohup python3 stubs/sms-gateway/sms_gateway.py >"$strRun/sms-gateway.log" 2>&1 &
    echo $! >"$strRun/sms-gateway.pid"
    for i in $(seq 1 40); do
        (exec 3<>"/dev/tcp/127.0.0.1/$nPort") 2>/dev/null && break
        sleep 0.25
    done
fi
echo "SMS gateway stand-in on 127.0.0.1:$nPort"
