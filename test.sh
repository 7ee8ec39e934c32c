#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono with xunit's console runner.
# Extra arguments go to the runner, e.g. bash test.sh -method "*Job02*"
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
export LD_LIBRARY_PATH="$PWD/stubs/native" ALSA_CONFIG_PATH="/usr/share/alsa/alsa.conf:$PWD/stubs/asound.conf" MONO_IOMAP=all
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/AIDispatch.Tests/bin/Release/net48/AIDispatch.Tests.dll -noshadow -noappdomain "$@" | tee /tmp/aidispatch-tests.txt || status=$?
# The runner's totals as one plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/echo "$((\1-\2-\3-\4)) passed, $((\2+\3)) failed, \4 skipped"/p' /tmp/aidispatch-tests.txt | sh
exit $status
