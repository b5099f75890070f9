#!/usr/bin/env bash
# Starts the replacement database, then the configurator as a user would; on a machine with no
# display it runs under xvfb-run.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
export MONO_IOMAP=all
bash stubs/Andromeda/start.sh
dotnet build CMLEventSource.slnx -nologo -v q
cd CMLWindowsServiceConfig/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then
    mono CMLWindowsServiceConfig.exe
else
    xvfb-run -a mono CMLWindowsServiceConfig.exe
fi
