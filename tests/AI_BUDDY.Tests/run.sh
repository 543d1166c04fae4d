#!/usr/bin/env bash
# Builds the program and runs its tests under Mono, with the stand-ins of stubs/ and in a home
# folder of their own, so nothing they write reaches the user's settings.
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
export HOME="${HOME:-$(getent passwd "$(id -u)" | cut -d: -f6)}"
bash "$root/stubs/build.sh"
export LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}"
HOME=$(mktemp -d)
export HOME XDG_CONFIG_HOME="$HOME/.config" XDG_DATA_HOME="$HOME/.local/share"
trap 'rm -rf "$HOME"' EXIT
xvfb-run -a dotnet test "$root/tests/AI_BUDDY.Tests" "$@"
