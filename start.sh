#!/usr/bin/env bash
# Builds the site, creates its database from the shipped schema when there is none, and serves it
# with fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT (default 8080) until stopped.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
RUN_DIR=$PWD/.run
mkdir -p "$RUN_DIR"

dotnet build src/RalvaRa.csproj -nologo -v q
[ -f src/App_Data/ralvara.db ] || sqlite3 src/App_Data/ralvara.db < src/App_Data/schema.sql

sed -e "s|RUN_DIR|$RUN_DIR|g" -e "s|FCGI_PORT|$FCGI_PORT|g" -e "s|PORT|$PORT|g" deploy/nginx.conf > "$RUN_DIR/nginx.conf"
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:"$FCGI_PORT" &
trap 'kill $! 2>/dev/null' EXIT
echo "RalvaRa on http://127.0.0.1:$PORT/"
nginx -c "$RUN_DIR/nginx.conf" -g 'daemon off;'
