#!/bin/bash
# ./run.sh start: builds the form block and serves it at http://127.0.0.1:8080/ until Ctrl-C (mail lands in .run/mail/new)
# ./run.sh test: builds and starts it the same way, runs the tests against it, then stops it
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
rm -rf .run && mkdir -p .run/tmp
trap 'kill $(jobs -p) 2>/dev/null' EXIT
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Mailbox .run/mail &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > .run/mono.log 2>&1 &
cat > .run/nginx.conf <<EOF
daemon off; pid nginx.pid; error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path tmp; fastcgi_temp_path tmp; proxy_temp_path tmp; uwsgi_temp_path tmp; scgi_temp_path tmp;
    server {
        listen 127.0.0.1:8080;
        root $PWD/src;
        location /App_Data/ { return 404; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
EOF
nginx -p "$PWD/.run/" -c nginx.conf &
for i in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break; sleep 1; done
if [ "$1" = test ]; then dotnet test tests -nologo; else echo "Serving http://127.0.0.1:8080/"; wait; fi
