#!/usr/bin/env bash
# Builds the project into src/bin and serves an application root (src/ unless another is given)
# with fastcgi-mono-server4 behind nginx on 127.0.0.1 (port 8080 unless another is given), so the
# AuthenticationProcessor module runs on every request. Runs setup.sh first (MariaDB, SMTP).
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
root=$(cd "${1:-$top/src}" && pwd)
port=${2:-8080}
run=/tmp/lorviren/host-$port
bash "$top/scripts/setup.sh"
dotnet build "$top/src/RalreRa.Server.csproj" -nologo -v q >/dev/null
mkdir -p "$run"
for pid in "$run"/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
done
cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location / {
            fastcgi_pass 127.0.0.1:$((port + 1000));
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
EOF
nohup fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$((port + 1000)) >"$run/mono.log" 2>&1 &
echo $! >"$run/mono.pid"
sleep 1
nginx -c "$run/nginx.conf" >/dev/null
echo "Serving $root on http://127.0.0.1:$port/"
