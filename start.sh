#!/usr/bin/env bash
# Starts TelviNix as its users run it: builds it and the stand-ins, sets up the MYCS database,
# starts the connection-server stand-in on https://localhost:7443 (after trusting its
# certificate), then runs the Azure Functions host stand-in with the TelviNix worker and the settings the
# program requires, in the foreground until Ctrl+C; nothing is left running. Arguments are added
# to the program's settings (a later --Name value wins). PORT (default 7071) is the HTTP port and
# CONFIGKEY the configuration key the program requires outside Azure.
set -euo pipefail
cd "$(dirname "$0")"
port="${PORT:-7071}"

bash src/Database/setup.sh
bash stubs/GARNODEXConns/setup-cert.sh
dotnet build -v q -nologo -c Release src/TelviNix.csproj >/dev/null
dotnet build -v q -nologo -c Release stubs/FunctionsHost >/dev/null
dotnet build -v q -nologo -c Release stubs/GARNODEXConns >/dev/null

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; wait; }
trap cleanup EXIT
trap 'exit 130' INT TERM

dotnet stubs/GARNODEXConns/bin/Release/net10.0/GARNODEXConns.dll --port 7443 --telvinix "http://127.0.0.1:$port" &
pids+=($!)

dotnet stubs/FunctionsHost/bin/Release/net10.0/FunctionsHost.dll --port "$port" --worker-dir src/bin/Release/net10.0 -- \
    --GatewayDomain localhost --GatewayPort "$port" --ConnsEndPoint localhost:7443 \
    --CONFIGKEY "${CONFIGKEY:-local-config-key}" "$@" &
pids+=($!)
wait "${pids[-1]}"
