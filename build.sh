#!/usr/bin/env bash
# Builds everything (native stand-ins, stand-in and project assemblies, example, tests) and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
cmake -S stubs -B build/cmake -DCMAKE_BUILD_TYPE=Release > /dev/null
cmake --build build/cmake -j 2
dotnet build tests/Dalnedex.Tests.csproj -nologo -v q
dotnet test tests/Dalnedex.Tests.csproj --no-build -nologo "$@"
