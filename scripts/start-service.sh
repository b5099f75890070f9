#!/usr/bin/env bash
# Starts the replacement database and the event manager stand-in, then the CML service in this
# terminal as a user would (mono CMLWindowsService.exe /console); a key press stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
export MONO_IOMAP=all
bash stubs/Andromeda/start.sh
dotnet build CMLEventSource.slnx -nologo -v q
mono stubs/EventManager/bin/Debug/net48/EventManager.exe &
evman=$!
trap 'kill $evman' EXIT
cd CMLWindowsService/bin/Debug/net48
mono CMLWindowsService.exe /console
