#!/usr/bin/env bash
# Starts the Bing stand-in on a folder of pictures, then the app on the stand-in phone,
# which reads console commands from standard input (see README.md).
# Usage: ./start.sh PICTURES_FOLDER   (PHONE_DATA: where the phone keeps its files, default ./phone-data;
#        BING_LOG: where the Bing stand-in logs each request, default ./bing.log)
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/Images.sln" -nologo -v q > /dev/null
log=${BING_LOG:-./bing.log}
dotnet "$here/stubs/BingSearch/bin/Debug/net10.0/BingSearch.dll" "${1:?usage: ./start.sh PICTURES_FOLDER}" 0 > "$log" &
bing=$!
trap 'kill $bing 2>/dev/null' EXIT
until grep -q "^listening on" "$log" 2>/dev/null; do kill -0 $bing 2>/dev/null || exit 1; sleep 0.1; done
port=$(sed -n 's/^listening on 127.0.0.1:\([0-9]*\).*/\1/p' "$log")
http_proxy=http://127.0.0.1:$port dotnet "$here/stubs/Phone/bin/Debug/net10.0/Phone.dll" "$here/src/bin/Debug/net10.0/Images.dll"
