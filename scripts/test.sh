#!/usr/bin/env bash
# Installs what a new machine lacks, builds the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb)
ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1 || need+=(postgresql)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

export MONO_IOMAP=all
bash stubs/Andromeda/start.sh
dotnet build CMLEventSource.slnx
xvfb-run -a dotnet test CMLEventSource.slnx --no-build
