#!/usr/bin/env bash
# Starts the API stand-in (127.0.0.1:5080) and the web app (http://127.0.0.1:5000) together;
# Ctrl+C stops both.
set -e
cd "$(dirname "$0")"
(cd Fenrilin.Web && [ -d node_modules ] || npm install --no-audit --no-fund)
dotnet run --project stubs/FenrilinApiStub &
stub=$!
trap 'kill $stub' EXIT
dotnet run --project Fenrilin.Web -- --urls http://127.0.0.1:5000
