#!/usr/bin/env bash
# Stops the servers that serve.sh started, by their process ids.
run="$(cd "$(dirname "$0")" && pwd)/run"
for pidfile in "$run/nginx.pid" "$run/fastcgi.pid"; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null
    rm -f "$pidfile"
done
exit 0
