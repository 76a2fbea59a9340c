#!/usr/bin/env bash
# Builds everything and runs the tests under Mono (Windows Forms needs a display: Xvfb).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Oblevan.slnx -nologo -v q || exit 1
results=$(mktemp -d)
export MONO_ENV_OPTIONS=--debug DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
mkdir -p "$results/home"
HOME="$results/home" xvfb-run -a dotnet test tests/Oblevan.Tests --no-build -nologo \
  --logger "trx;LogFileName=results.trx" --results-directory "$results"
status=$?
counters=$(grep -o '<Counters [^>]*>' "$results/results.trx" 2>/dev/null || true)
passed=$(echo "$counters" | sed -n 's/.* passed="\([0-9]*\)".*/\1/p')
failed=$(echo "$counters" | sed -n 's/.* failed="\([0-9]*\)".*/\1/p')
echo "${passed:-0} passed, ${failed:-0} failed"
if [ -z "$passed" ] || [ "$passed" = 0 ]; then exit 1; fi
exit $status
