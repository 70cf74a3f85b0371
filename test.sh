#!/usr/bin/env bash
# The test command: builds everything pointed at the stand-in server, starts the stand-in, runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build pelvelia.slnx @stubs/stand-in.rsp -nologo -v quiet
bash stubs/start.sh > stubs/stand-in.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 60); do curl -fsS -o /dev/null https://localhost:5443/search/app/check-implementation?iname=Demo 2>/dev/null && break; sleep 1; done
dotnet test pelvelia.slnx @stubs/stand-in.rsp --no-build -nologo
