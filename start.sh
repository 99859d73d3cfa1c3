#!/usr/bin/env bash
# Builds the site and serves ASP with fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT
# (8080 by default); Ctrl-C stops them. SITE_DIR serves another copy of the site; SKIP_BUILD=1 skips the build.
# While Mono unloads the application (after a change to web.config or bin/) it drops every request, the
# one Global's Application_End makes to start the site again included. nginx then retries that request,
# after fastcgi_read_timeout, on a standby server that does not watch the files, so it is answered.
set -eu
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=$((PORT + 1000))
[ -n "${SKIP_BUILD:-}" ] || dotnet build ims.web.csproj -nologo -v q
SITE_DIR=$(cd "${SITE_DIR:-ASP}" && pwd)
RUN=$(mktemp -d)
chmod 755 "$RUN" # nginx workers write request bodies below it
cat > "$RUN/nginx.conf" <<EOF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi;
  scgi_temp_path $RUN/scgi;
  upstream site {
    server 127.0.0.1:$FCGI_PORT;
    server 127.0.0.1:$((FCGI_PORT + 1)) backup;
  }
  server {
    listen 127.0.0.1:$PORT;
    location / {
      fastcgi_pass site;
      fastcgi_read_timeout 20s;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $SITE_DIR\$fastcgi_script_name;
    }
  }
}
EOF
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /applications=/:"$SITE_DIR" /socket=tcp:127.0.0.1:$FCGI_PORT &
MONO_MANAGED_WATCHER=disabled fastcgi-mono-server4 /applications=/:"$SITE_DIR" /socket=tcp:127.0.0.1:$((FCGI_PORT + 1)) &
nginx -c "$RUN/nginx.conf" &
echo "Site: http://127.0.0.1:$PORT/"
wait
