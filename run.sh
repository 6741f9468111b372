#!/usr/bin/env bash
# ./run.sh test   설치, 서비스 시작, 빌드, 테스트 후 종료
# ./run.sh start  같은 준비 후 사이트를 http://127.0.0.1:8080/ 에 띄워 둔다
set -e
PATH=$PATH:/usr/sbin
cd "$(dirname "$0")"
W=$PWD/.run
SITE=$PWD/src/Code/GST/DZService
mkdir -p "$W"
pkill -f -- "--datadir=$W/|--location $W/|-p $W|--applications=/:$SITE" && sleep 2 || true

for c in mono fastcgi-mono-server4 nginx mariadbd; do
    command -v $c >/dev/null || MISSING=1
done
if [ -n "$MISSING" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel mono-fastcgi-server4 nginx mariadb-server
fi
[ -x "$W/node_modules/.bin/azurite-blob" ] || npm install --prefix "$W" --no-save --no-audit --no-fund azurite@3.37.0

dotnet build src/Code/GST/DZService.Tests -nologo -v q

if [ "$1" = test ]; then
    trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
fi

rm -rf "$W/db" "$W/blob"
mariadb-install-db --no-defaults --datadir="$W/db" --user=root --skip-test-db --auth-root-authentication-method=socket >/dev/null
mariadbd --no-defaults --datadir="$W/db" --socket="$W/db/s.sock" --pid-file="$W/db/m.pid" --port=3307 --bind-address=127.0.0.1 \
    --user=root --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci >"$W/db.log" 2>&1 &
"$W/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$W/blob" --disableTelemetry >"$W/blob.log" 2>&1 &
fastcgi-mono-server4 --applications=/:"$SITE" --socket=tcp:127.0.0.1:9000 >"$W/fcgi.log" 2>&1 &
cat >"$W/nginx.conf" <<CONF
daemon off; pid $W/nginx.pid; error_log $W/nginx.log;
events {}
http { access_log off; client_body_temp_path $W/body; fastcgi_temp_path $W/fcgi;
  server { listen 127.0.0.1:8080; root $SITE;
    location / { include /etc/nginx/fastcgi.conf; fastcgi_pass 127.0.0.1:9000; } } }
CONF
nginx -c "$W/nginx.conf" -p "$W" &

until mariadb -S "$W/db/s.sock" -e "" 2>/dev/null; do sleep 1; done
mariadb -S "$W/db/s.sock" -e "CREATE DATABASE dzservice; CREATE USER dz@'127.0.0.1' IDENTIFIED BY 'dz'; GRANT ALL ON dzservice.* TO dz@'127.0.0.1';"
mariadb -S "$W/db/s.sock" dzservice <"$SITE/DZService.sql"
until curl -s -o /dev/null http://127.0.0.1:10000/ && curl -s -o /dev/null http://127.0.0.1:8080/Webhard.aspx; do sleep 1; done

if [ "$1" = test ]; then
    set +e
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
        src/Code/GST/DZService.Tests/bin/Debug/net48/DZService.Tests.dll | tee "$W/test.log"
    rc=${PIPESTATUS[0]}
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/echo $((\1-\3-\4)) passed, $((\2+\3)) failed/p' "$W/test.log" | sh
    exit $rc
fi
echo "사이트: http://127.0.0.1:8080/Webhard/{guid}  (WCF: http://127.0.0.1:8080/DZService.svc)"
