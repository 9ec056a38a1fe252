#!/usr/bin/env bash
# The GWP/Secure/GMS SOAP stand-in (stubs/gwp: .asmx pages run by Mono's ASP.NET) on 127.0.0.1:${GWP_PORT:-18080};
# pid and log under $BACKEND_RUN. Debian's xsp4 can't start under Mono 6.8 (stubs/gwp/GWPHost.cs), so GWPHost.exe hosts the
# pages. Puts the built BackEnd.dll (the project's KSecure and KHelper), Newtonsoft.Json.dll and GWPHost.exe in stubs/gwp/bin.
set -euo pipefail
cd "$(dirname "$0")/.."
strRun="${BACKEND_RUN:-$PWD/.run}"
nPort="${GWP_PORT:-18080}"
strBin="$PWD/stubs/gwp/bin"
mkdir -p "$strRun" "$strBin"
strBuilt="$(ls -t BackEnd/bin/*/net48/BackEnd.dll | head -1)"
for strDll in "$strBuilt" "$(dirname "$strBuilt")/Newtonsoft.Json.dll"; do
    cmp -s "$strDll" "$strBin/$(basename "$strDll")" || cp "$strDll" "$strBin/"
done
[ "$strBin/GWPHost.exe" -nt stubs/gwp/GWPHost.cs ] || mcs -nologo -out:"$strBin/GWPHost.exe" -r:System.Web stubs/gwp/GWPHost.cs
if ! [ -f "$strRun/gwp.pid" ] || ! kill -0 "$(cat "$strRun/gwp.pid")" 2>/dev/null; then
    nohup mono "$strBin/GWPHost.exe" 127.0.0.1 "$nPort" "$PWD/stubs/gwp" >"$strRun/gwp.log" 2>&1 &
    echo $! >"$strRun/gwp.pid"
fi
# ready once a page answers (the first request compiles the pages)
for i in $(seq 1 60); do
    strStatus="$(timeout 30 bash -c "exec 3<>/dev/tcp/127.0.0.1/$nPort && printf 'GET /GWPService.asmx?WSDL HTTP/1.0\r\n\r\n' >&3 && head -1 <&3" 2>/dev/null || true)"
    [[ "$strStatus" == *" 200"* ]] && { echo "GWP stand-in on 127.0.0.1:$nPort"; exit 0; }
    sleep 1
done
echo "GWP stand-in did not answer on 127.0.0.1:$nPort (see $strRun/gwp.log)" >&2
exit 1
