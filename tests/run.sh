#!/bin/bash
# Installs what is missing (Mono, xvfb), builds everything and runs the tests under Mono.
# Closes with the line "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null
fi
dotnet build ZenviNia.slnx -c Release -nologo -v q
runner=$(ls ${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Release/net48/ZenviNia.Tests.dll -noshadow -xml /tmp/zenvinia-tests.xml 2>&1 | tee /tmp/zenvinia-tests.log
status=${PIPESTATUS[0]}
set -e
total=$(grep -o '<assembly [^>]*' /tmp/zenvinia-tests.xml | grep -o ' total="[0-9]*"' | grep -o '[0-9]*' || echo 0)
failed=$(grep -o '<assembly [^>]*' /tmp/zenvinia-tests.xml | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
passed=$(grep -o '<assembly [^>]*' /tmp/zenvinia-tests.xml | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$total" -gt 0 ]
