#!/usr/bin/env bash
# Starts the stand-in services and the example host with the device details given, for example
#   bash run.sh Consumer ST12345 reg-001 SIT
# and stops the services when the example ends. The build's output goes to .local/build.log and the plugin's log
# to .local/plugin.log.
set -euo pipefail
cd "$(dirname "$0")"
if [ $# -ne 4 ]; then
  echo "usage: bash run.sh <Consumer|Commercial> <serviceTag> <registrationId> <SIT|UAT|PROD>" >&2
  exit 2
fi
mkdir -p .local
echo "Building the example and the stand-in services..." >&2
if ! { dotnet build example && dotnet build stubs/Services; } >.local/build.log 2>&1; then
  cat .local/build.log >&2
  exit 1
fi
source stubs/Services/services.sh
trap stop_services EXIT
start_services
dotnet example/bin/Debug/net10.0/Example.dll "$@" 2>"$LOCAL_DIR/plugin.log"
