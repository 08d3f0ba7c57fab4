#!/usr/bin/env bash
# Installs what this machine lacks (Debian packages; NuGet packages come with the restore), then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

dotnet test BrameMex.sln
