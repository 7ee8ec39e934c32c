#!/usr/bin/env bash
# Builds the plugin, the stand-ins and the tests: the C keyboard and microphone stand-ins with gcc,
# everything else for net48 with the dotnet SDK (run under Mono).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/native/libwinmm.so stubs/native/winmm.c -lpthread
gcc -shared -fPIC -O2 -Wall -o stubs/native/libuser32.so stubs/native/user32.c -lpthread
dotnet build tests/AIDispatch.Tests/AIDispatch.Tests.csproj -c Release -nologo -v quiet "$@"
