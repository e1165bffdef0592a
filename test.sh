#!/usr/bin/env bash
# Builds every project of the solution and runs the tests. The tests start the API stand-in
# themselves, in-process on 127.0.0.1 with a free port, and stop it when they end.
set -e
cd "$(dirname "$0")"
dotnet build Fenrilin.sln
dotnet test Fenrilin.sln --no-build
