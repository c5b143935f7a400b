#!/usr/bin/env bash
# The example host: builds SolleLia, lays the site out in site/out and serves it with Debian's
# fastcgi-mono-server4 behind nginx: the content web application on http://127.0.0.1:8090/ and
# Central Administration on http://127.0.0.1:8091/ (one ASP.NET application). Ctrl-C stops both.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
if ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null || ! command -v mono >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq mono-devel nginx mono-fastcgi-server4 >/dev/null
fi

dotnet build "$here/../src/SolleLia.csproj" -c Release -o "$out/build" -v q -nologo
"$here/layout.sh" "$out/www" "$out/build"
mkdir -p "$out/logs" "$out/tmp"

cat > "$out/nginx.conf" <<CONF
daemon off;
pid $out/nginx.pid;
error_log $out/logs/error.log;
events {}
http {
  access_log $out/logs/access.log;
  client_body_temp_path $out/tmp;
  fastcgi_temp_path $out/tmp;
  proxy_temp_path $out/tmp;
  uwsgi_temp_path $out/tmp;
  scgi_temp_path $out/tmp;
  server {
    listen 127.0.0.1:8090;
    listen 127.0.0.1:8091;
    root $out/www;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:8099;
    }
  }
}
CONF

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$out/www" /socket=tcp:127.0.0.1:8099 \
  /logfile="$out/logs/fastcgi.log" /printlog=true &
mono_pid=$!
trap 'kill $mono_pid 2>/dev/null || true' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8099) 2>/dev/null && break; sleep 0.2; done
echo "SolleLia: http://127.0.0.1:8090/ (content), http://127.0.0.1:8091/ (Central Administration)"
nginx -c "$out/nginx.conf"
