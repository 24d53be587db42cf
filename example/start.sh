#!/usr/bin/env bash
# Starts the example host: builds the web part into example/bin and serves example/ with
# fastcgi-mono-server4 behind nginx on 127.0.0.1 (PORT, default 8080). Stop it with: example/start.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
run=/tmp/aecc-example
if [ "${1:-}" = stop ]; then
  [ -f $run/nginx.pid ] && kill "$(cat $run/nginx.pid)" || true
  pkill -f "fastcgi-mono-server4.*$run/fcgi.sock" || true
  exit 0
fi
mkdir -p $run "$here/_layouts"
dotnet build "$here/../src/AEColorCalendarWebpart.csproj" -nologo -v q -o "$here/bin"
cat > $run/nginx.conf <<CONF
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run; fastcgi_temp_path $run; proxy_temp_path $run; uwsgi_temp_path $run; scgi_temp_path $run;
  server {
    listen 127.0.0.1:$port;
    root $here;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass unix:$run/fcgi.sock;
    }
  }
}
CONF
rm -f $run/fcgi.sock
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$here" /socket=unix:$run/fcgi.sock > $run/fastcgi.log 2>&1 &
for i in $(seq 50); do [ -S $run/fcgi.sock ] && break; sleep 0.2; done
chmod 666 $run/fcgi.sock
nginx -c $run/nginx.conf
echo "http://127.0.0.1:$port/Default.aspx"
