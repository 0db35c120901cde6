#!/usr/bin/env bash
# Starts E-Imza on the SoftHSM2 token stand-in: builds src, fills the token in .token/ (git ignores
# it), links SoftHSM2 as Drivers/Linux/libakisp11.so beside the executable, where ProviderDiscovery
# looks, and runs the executable itself, which the worker client starts again with --pkcs11-worker.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out="$root/src/bin/Release/net10.0"
dotnet build "$root/src/E-Imza.csproj" -c Release -v q -nologo
bash "$root/stubs/make-token.sh" "$root/.token"
mkdir -p "$out/Drivers/Linux"
ln -sf /usr/lib/softhsm/libsofthsm2.so "$out/Drivers/Linux/libakisp11.so"
export SOFTHSM2_CONF="$root/.token/softhsm2.conf"
exec "$out/E-Imza" "$@"
