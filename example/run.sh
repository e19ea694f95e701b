#!/bin/bash
# Builds the example and starts it on the model file given: bash example/run.sh example/frame.model
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null
fi
dotnet build example/ZenviNia.Example.csproj -c Release -nologo -v q >/dev/null
cd - >/dev/null
MONO_IOMAP=all xvfb-run -a mono "$(dirname "$0")/bin/Release/net48/ZenviNia.Example.exe" "$@"
