#!/usr/bin/env bash
# Stand-in for the ABE installation's set-up of the Basic Engineering folder: creates the
# WorkspaceLibraries folders the service uses and copies the sample workspace's datasheet templates.
# Usage: stubs/prepare-folders.sh [BasicEngineeringFolder]   (default $HOME/ABE/BasicEngineering)
set -euo pipefail
be="${1:-$HOME/ABE/BasicEngineering}"
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
libs="$be/WorkspaceLibraries"
mkdir -p "$libs/webdownload" "$libs/Templates" "$libs/AdditionalFiles" "$libs/Packages"
cp -f "$here"/AZClientTools/Templates/* "$libs/Templates/"
echo "$libs"
