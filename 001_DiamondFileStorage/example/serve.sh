#!/usr/bin/env bash
# Serves the example site on 127.0.0.1:$DIAMOND_PORT (default 8080) with
# fastcgi-mono-server4 (on 127.0.0.1:$DIAMOND_FASTCGI_PORT, default 9000)
# behind nginx. stop.sh stops both.
set -euo pipefail
site="$(cd "$(dirname "$0")" && pwd)"
port="${DIAMOND_PORT:-8080}"
fastcgi_port="${DIAMOND_FASTCGI_PORT:-9000}"
run="$site/run"
mkdir -p "$run" "$site/bin"

dotnet build "$site/../src/Diamond.FileStorage.csproj" -nologo -v q
cp "$site/../src/bin/Debug/net48/Diamond.FileStorage.dll" "$site/bin/"

cd "$site"
fastcgi-mono-server4 --applications=/:"$site" \
    --socket=tcp:127.0.0.1:"$fastcgi_port" > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

sed -e "s|@RUN@|$run|g" -e "s|@SITE@|$site|g" -e "s|@PORT@|$port|g" \
    -e "s|@FASTCGI_PORT@|$fastcgi_port|g" nginx.conf > "$run/nginx.conf"
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf"

# The first request compiles Files.ashx: wait for its answer.
for _ in $(seq 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/Files.ashx" || true)
    case "$code" in 404) echo "serving on http://127.0.0.1:$port/Files.ashx"; exit 0;; esac
    sleep 1
done
echo "the site did not answer; see $run" >&2
exit 1
