#!/usr/bin/env bash
# Builds the example host and runs it: each line of standard input is a URL that the browser reached,
# the arguments are the files to upload.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/example/example.csproj" -nologo -v q </dev/null >&2
exec xvfb-run -a mono "$here/example/bin/Debug/net48/example.exe" "$@"
