#!/usr/bin/env bash
# Runs the example on a fresh SoftHSM2 token (the stand-in for the smart card) in a temporary token folder,
# with that token's reader in the stubs/HSWinSCard setting. The CSR goes to standard output.
set -euo pipefail
cd "$(dirname "$0")"
dir=$(mktemp -d)
mkdir "$dir/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
slot=$(softhsm2-util --init-token --free --label EXAMPLE --so-pin 5678 --pin 1234 | sed -n 's/.*reassigned to slot \([0-9]*\).*/\1/p')
export HSWINSCARD_READERS="$(printf 'SoftHSM slot ID 0x%x' "$slot")=3B07536F667448534D"
dotnet build Example.csproj -nologo -v q >&2
dotnet run --no-build --project Example.csproj -- 1234
