#!/usr/bin/env bash
# Starts the web service (RequestListenerService.asmx) under fastcgi-mono-server4 behind nginx, both on
# 127.0.0.1, from the build output (dotnet build first); prints its URL. Run again to restart, "stop" to stop.
# Variables (defaults): JALRINIA_WEB_PORT (8012, nginx), JALRINIA_FASTCGI_PORT (9012), JALRINIA_WEB_ROOT
# (/tmp/jalrinia-web), JALRINIA_CONFIG_PATH (<web root>/config, a copy of 008's sample made once),
# JALRINIA_MSMQ_ROOT (/tmp/jalrinia-msmq; the queues of the config are created there),
# JALRINIA_EXE_LOCATION (a file in the folder whose binaries GetJALVOROVersionNumber reports; <web root>/bin/...).
set -euo pipefail
part=$(cd "$(dirname "$0")/.." && pwd)
web=${JALRINIA_WEB_ROOT:-/tmp/jalrinia-web}
port=${JALRINIA_WEB_PORT:-8012}
fport=${JALRINIA_FASTCGI_PORT:-9012}
cfg=${JALRINIA_CONFIG_PATH:-$web/config}
msmq=${JALRINIA_MSMQ_ROOT:-/tmp/jalrinia-msmq}
exe=${JALRINIA_EXE_LOCATION:-$web/bin/JalriNia.JALVORORequestListener.dll}

for p in "$web/fastcgi.pid" "$web/nginx.pid"; do
  if [ -s "$p" ]; then
    pid=$(cat "$p"); kill "$pid" 2>/dev/null && while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done; rm -f "$p"
  fi
done
[ "${1:-}" = stop ] && exit 0

mkdir -p "$web/nginx"
rm -rf "$web/bin"
cp -r "$part/bin" "$web/bin"
cp "$part/RequestListenerService.asmx" "$part/Global.asax" "$web/"
sed -e "s|key=\"FrameworkPath\" value=\"\"|key=\"FrameworkPath\" value=\"$cfg\"|" \
    -e "s|key=\"EXELocation\" value=\"\"|key=\"EXELocation\" value=\"$exe\"|" "$part/Web.config" > "$web/Web.config"
[ -d "$cfg" ] || cp -r "$part/../008_JalriNiaSettings/config" "$cfg"
mkdir -p "$cfg/Input"
for key in InQueueName ProcessingQueueName; do
  q=$(sed -n "s|.*<$key>\(.*\)</$key>.*|\1|p" "$cfg/JALVOROGlobalConfiguration.xml")
  mkdir -p "$msmq/$(echo "${q##*\\}" | tr '[:upper:]' '[:lower:]')"
done

cat > "$web/nginx.conf" <<CONF
pid $web/nginx.pid;
error_log $web/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $web/nginx/body;
  fastcgi_temp_path $web/nginx/fastcgi;
  proxy_temp_path $web/nginx/proxy;
  uwsgi_temp_path $web/nginx/uwsgi;
  scgi_temp_path $web/nginx/scgi;
  server {
    listen 127.0.0.1:$port;
    root $web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$fport;
    }
  }
}
CONF

MONO_IOMAP=all JALRINIA_MSMQ_ROOT="$msmq" nohup fastcgi-mono-server4 /applications=/:"$web" \
  /socket=tcp:127.0.0.1:$fport > "$web/fastcgi.log" 2>&1 &
echo $! > "$web/fastcgi.pid"
nginx -c "$web/nginx.conf"

# The first request starts the application; wait until the service page answers.
url=http://127.0.0.1:$port/RequestListenerService.asmx
for i in $(seq 120); do
  if exec 3<>/dev/tcp/127.0.0.1/$port 2>/dev/null; then
    printf 'GET /RequestListenerService.asmx HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n' >&3
    status=$(head -1 <&3 || true); exec 3<&-
    case "$status" in *" 200 "*) echo "$url"; exit 0;; esac
  fi
  sleep 0.5
done
echo "web service did not answer at $url (see $web/fastcgi.log)" >&2
exit 1
