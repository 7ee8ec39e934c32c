#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono with xunit's console runner.
# Extra arguments go to the runner, e.g. bash test.sh -method "*Job02*"
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
export LD_LIBRARY_PATH="$PWD/stubs/native" ALSA_CONFIG_PATH="/usr/share/alsa/alsa.conf:$PWD/stubs/asound.conf" MONO_IOMAP=all
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/AIDispatch.Tests/bin/Release/net48/AIDispatch.Tests.dll -noshadow -noappdomain "$@"
