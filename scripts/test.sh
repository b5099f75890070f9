#!/usr/bin/env bash
# Installs what a new machine lacks, starts the replacement database, builds the solution and runs
# every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
export MONO_IOMAP=all
bash stubs/Andromeda/start.sh
dotnet build CMLEventSource.slnx
xvfb-run -a dotnet test CMLEventSource.slnx --no-build
