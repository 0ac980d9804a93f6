#!/usr/bin/env bash
# Serves the site in EldaFen.NET_Framework/ with fastcgi-mono-server4 behind nginx on 127.0.0.1:$SITE_PORT (default 8080),
# in the foreground; fastcgi listens on 127.0.0.1:$FASTCGI_PORT (default SITE_PORT + 1).
# Ctrl-C or SIGTERM stops both servers. Build the site first (dotnet build EldaFen.NET_Framework).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${SITE_PORT:-8080}
fastcgi_port=${FASTCGI_PORT:-$((port + 1))}
run=$(mktemp -d)
sed -e "s|@RUN@|$run|g; s|@PORT@|$port|g; s|@FASTCGI_PORT@|$fastcgi_port|g; s|@SITE@|$here/EldaFen.NET_Framework|g" \
  "$here/nginx.conf" > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$here/EldaFen.NET_Framework" /socket=tcp:127.0.0.1:"$fastcgi_port" &
fastcgi=$!
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $fastcgi $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$port/"
wait -n
