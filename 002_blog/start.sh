#!/usr/bin/env bash
# Starts the blog website on 127.0.0.1: the SQL Server stand-in (stubs/SqlServer), then
# fastcgi-mono-server4 serving a deployed copy of the site root, then nginx in front of it.
# Runs until Ctrl-C or TERM, then stops what it started by process id.
# Settings (environment): SITE_PORT (8088), SQL_PORT (14330), FCGI_PORT (9088),
# DEPLOY (002_blog/site: the git-ignored copy the site runs from), DATA (002_blog/sqldata: the stand-in's files).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
SITE_PORT="${SITE_PORT:-8088}"; SQL_PORT="${SQL_PORT:-14330}"; FCGI_PORT="${FCGI_PORT:-9088}"
DEPLOY="${DEPLOY:-$here/site}"; DATA="${DATA:-$here/sqldata}"
mkdir -p "$DEPLOY" "$DATA"; DEPLOY="$(cd "$DEPLOY" && pwd)"; DATA="$(cd "$DATA" && pwd)"
export MONO_IOMAP=all

# Build when needed: npm packages, the site assembly (which copies jquery, tinymce and layer into the site root), the stand-in.
[ -d "$here/node_modules/jquery" ] || (cd "$here" && npm install --no-audit --no-fund >/dev/null)
dotnet build "$here/Blog.csproj" -nologo -v q >/dev/null
dotnet build "$here/../stubs/SqlServer" -nologo -v q -o "$here/obj/sqlserver" >/dev/null

# Deploy: everything of the site root but code; web.config and about.txt, once the site has them, are its own.
(cd "$here/src/blog" && find . -type f ! -name '*.cs' ! -path './obj/*' -print0) | while IFS= read -r -d '' f; do
  case "$f" in ./web.config|./app_data/about.txt) [ -f "$DEPLOY/$f" ] && continue ;; esac
  mkdir -p "$DEPLOY/$(dirname "$f")"; cp -p "$here/src/blog/$f" "$DEPLOY/$f"
done
sed -i "s/127\.0\.0\.1,[0-9]*/127.0.0.1,$SQL_PORT/" "$DEPLOY/web.config"

pids=()
stop() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 0' INT TERM

wait_port() { for _ in $(seq 1 120); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; exit 1; }

dotnet "$here/obj/sqlserver/SqlServer.dll" --port "$SQL_PORT" --data "$DATA" & pids+=($!)
wait_port "$SQL_PORT"
fastcgi-mono-server4 /applications=/:"$DEPLOY" /socket=tcp:127.0.0.1:"$FCGI_PORT" & pids+=($!)
wait_port "$FCGI_PORT"

conf="$DEPLOY/../.nginx-$SITE_PORT"; mkdir -p "$conf"
cat > "$conf/nginx.conf" <<NGINX
daemon off;
pid $conf/nginx.pid;
error_log $conf/error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log off;
  client_max_body_size 20m;
  client_body_temp_path $conf/body; fastcgi_temp_path $conf/fastcgi; proxy_temp_path $conf/proxy;
  uwsgi_temp_path $conf/uwsgi; scgi_temp_path $conf/scgi;
  server {
    listen 127.0.0.1:$SITE_PORT;
    root $DEPLOY;
    index default.aspx;
    location ~* ^/(app_data|dbback)/ { deny all; }
    location ~* \.(js|css|png|jpe?g|gif|bmp|ico|svg|woff2?|zip|txt)$ { try_files \$uri @mono; }
    location / { try_files /__never__ @mono; }
    location @mono {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
NGINX
nginx -p "$conf" -c "$conf/nginx.conf" & pids+=($!)
wait_port "$SITE_PORT"
echo "blog site on http://127.0.0.1:$SITE_PORT/ (install: http://127.0.0.1:$SITE_PORT/install/default.aspx, server 127.0.0.1,$SQL_PORT)"
wait
