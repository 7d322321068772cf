#!/bin/sh
# Starts the launcher as a user would, against stand-ins: builds telnovo.exe into game/,
# serves the sample update folder stubs/site/updater/ from 127.0.0.1 with python3's http.server,
# writes url.txt and upver.txt beside telnovo.exe where they are missing, puts stubs/eat.exe there
# and stubs/ on PATH (rundll32.exe), and runs telnovo.exe under Mono.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
game="$(dirname "$stubs")/game"
port=${PORT:-18080}
dotnet build "$stubs/../telnovo.csproj" -o "$game" >/dev/null
cp -p "$stubs/eat.exe" "$game/"
[ -f "$game/url.txt" ] || echo "http://127.0.0.1:$port/" > "$game/url.txt"
[ -f "$game/upver.txt" ] || echo "1.0" > "$game/upver.txt"
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$stubs/site" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
cd "$game" && PATH="$stubs:$PATH" mono telnovo.exe
