#!/usr/bin/env bash
# Starts the stand-in server on https://localhost:5443 in the foreground (certificate made and trusted first).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/make-cert.sh"
dotnet build "$here/StandIn" -v quiet -nologo >/dev/null
export ASPNETCORE_Kestrel__Certificates__Default__Path="$here/.cert/localhost.crt"
export ASPNETCORE_Kestrel__Certificates__Default__KeyPath="$here/.cert/localhost.key"
exec dotnet "$here/StandIn/bin/Debug/net10.0/StandIn.dll" --urls https://localhost:5443 --contentRoot "$here/StandIn" "$@"
