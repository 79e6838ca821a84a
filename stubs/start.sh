#!/usr/bin/env bash
# Starts the sender app against the stand-ins: the stub server on 127.0.0.1:5180 (account API,
# the P2P /send page and the receivers "Office PC" and "Laptop"), then the app, pointed at it by
# api.json in the app folder. Run it again from the same terminal for a second launch: with paths
# it hands them to the running app, without it shows the app's window.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
run="$repo/stubs/run"
base="http://127.0.0.1:5180"
app_folder="${XDG_DATA_HOME:-$HOME/.local/share}/ZendeLia.Sender"

stub_is_up() { (exec 3<>/dev/tcp/127.0.0.1/5180) 2>/dev/null; }

if ! stub_is_up; then
    dotnet build "$repo/ZendeLia.Sender.slnx" -nologo -v q
    mkdir -p "$run/receivers/Office PC" "$run/receivers/Laptop" "$app_folder"
    [ -p "$run/chat" ] || mkfifo "$run/chat"
    # Standard input is the FIFO stubs/run/chat, opened read-write so it stays open between writers.
    dotnet "$repo/stubs/StubServer/bin/Debug/net10.0/StubServer.dll" \
        --user alice --password secret --email alice@example.test \
        --receiver "Office PC=$run/receivers/Office PC" --receiver "Laptop=$run/receivers/Laptop" \
        --urls "$base" <>"$run/chat" >"$run/stub.log" 2>&1 &
    echo $! >"$run/stub.pid"
    until stub_is_up; do sleep 0.3; done
    printf '{ "apiBaseUrl": "%s/api/", "p2pFrontendUrl": "%s" }\n' "$base" "$base" >"$app_folder/api.json"
    echo "Stub server on $base (log: stubs/run/stub.log). Sign in as alice / secret."
fi

dotnet "$repo/ZendeLia.Sender.App/bin/Debug/net10.0/ZendeLia.Sender.App.dll" "$@" >>"$run/app.log" 2>&1 &
