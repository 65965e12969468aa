#!/usr/bin/env bash
# Builds the History page, lays out a web root with the SharePoint stand-in (stubs/site) and serves it
# with fastcgi-mono-server4 behind nginx on http://127.0.0.1:$PORT until stopped.
# PORT defaults to 8080; SITE_ROOT, the web root, to a new temporary folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
page=$here/src/fenlaRix.WFHistory
port=${PORT:-8080}
root=${SITE_ROOT:-$(mktemp -d)}

dotnet build -c Release -nologo -v q "$page" >&2
mkdir -p "$root/bin" "$root/_layouts/DSHIFTWFHistory"
cp -r "$here/stubs/site/." "$root/"
cp "$page"/bin/Release/net48/*.dll "$root/bin/"
cp "$page/HistoryPage.aspx" "$root/_layouts/DSHIFTWFHistory/"
cat > "$root/nginx.conf" <<CONF
daemon off;
master_process off;
pid $root/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$root/fastcgi.sock;
        }
    }
}
CONF

rm -f "$root/fastcgi.sock"
fastcgi-mono-server4 /applications=/:"$root" /socket=unix:"$root/fastcgi.sock" &
trap 'kill $! 2>/dev/null' EXIT
echo "Serving on http://127.0.0.1:$port/_layouts/DSHIFTWFHistory/HistoryPage.aspx from $root" >&2
nginx -p "$root" -c "$root/nginx.conf"
