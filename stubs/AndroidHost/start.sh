#!/usr/bin/env bash
# Starts the app as on a device, with the shop: sets up and starts the shop server stand-in (on a copy
# of its data in the host's data folder), runs the Android host in the foreground with the given
# arguments ([--data DIR] [wow-download link]) and stops the server when the host ends.
# Run as root (the server's setup and port 443).
set -euo pipefail
cd "$(dirname "$0")/../.."
data="$HOME/.alvirel-host"
[ "${1:-}" != "--data" ] || data="$2"
bash stubs/ShopServer/setup.sh >/dev/null </dev/null
bash AlviRel.Droid/setup.sh </dev/null
dotnet build stubs/ShopServer -nologo -v q "-clp:NoSummary;ErrorsOnly" </dev/null
dotnet build stubs/AndroidHost -nologo -v q "-clp:NoSummary;ErrorsOnly" </dev/null
[ -d "$data/shop" ] || { mkdir -p "$data" && cp -r stubs/ShopServer/data "$data/shop"; }
dotnet stubs/ShopServer/bin/Debug/net10.0/ShopServer.dll "$data/shop" </dev/null &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do
    kill -0 $server 2>/dev/null || exit 1
    sleep 0.2
done
dotnet stubs/AndroidHost/bin/Debug/net10.0/AndroidHost.dll --data "$data" "$@"
