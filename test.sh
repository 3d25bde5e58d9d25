#!/usr/bin/env bash
# Builds everything, starts the stand-in services, runs the tests against them and stops the services.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MyAccount.slnx -clp:ErrorsOnly
source stubs/Services/services.sh
trap stop_services EXIT
start_services
dotnet test MyAccount.slnx --no-build "$@"
