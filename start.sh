#!/usr/bin/env bash
# Builds the site, makes its database from the schema when it is missing, and serves it
# on 127.0.0.1:$PORT (8080 by default) with fastcgi-mono-server4 (on $FASTCGI_PORT, PORT + 1
# by default) behind nginx until stopped.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-$((PORT + 1))}
SITE=$PWD/site
RUN=$(mktemp -d)

dotnet build src/Security.csproj -nologo -v q
[ -f "$SITE/App_Data/security.db" ] || sqlite3 "$SITE/App_Data/security.db" < "$SITE/App_Data/schema.sql"

cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $RUN;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi.conf;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF

trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$RUN"' EXIT
trap 'exit' INT TERM
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$SITE"/ /socket=tcp:127.0.0.1:$FASTCGI_PORT &
nginx -p "$RUN" -c "$RUN/nginx.conf" &
echo "Serving on http://127.0.0.1:$PORT/"
wait -n
