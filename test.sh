#!/usr/bin/env bash
# Builds the program and its stand-ins and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
  apt-get update && apt-get install -y mono-devel
fi
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
dotnet test tests/Paprika.Tests/Paprika.Tests.csproj -e HOME="$home" -e XDG_DATA_HOME="$home/.local/share"
