#!/usr/bin/env bash
# ./run.sh test   build, start everything on a fresh database, run all tests, stop
# ./run.sh start  build and start everything (keeps the database), print the URL
# ./run.sh stop   stop what start started
set -euo pipefail
shopt -s nullglob
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/.run
PGBIN=/usr/lib/postgresql/15/bin
PG_PORT=${PG_PORT:-55432} REDIS_PORT=${REDIS_PORT:-56379} OUTSIDE_PORT=${OUTSIDE_PORT:-8090} FCGI_PORT=${FCGI_PORT:-59000} SITE_PORT=${SITE_PORT:-8080}
SITE_URL=http://127.0.0.1:$SITE_PORT/

install_deps() {
  local need=()
  for p in mono-complete mono-fastcgi-server4 nginx-light postgresql redis-server; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
  done
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
  fi
}

build() {
  dotnet build "$ROOT/web/Site.csproj" -nologo -v q
  dotnet build "$ROOT/stubs/outside/OutsideStandIn.csproj" -nologo -v q
}

psqlc() { "$PGBIN/psql" -h "$RUN" -p $PG_PORT -U postgres -v ON_ERROR_STOP=1 -q "$@"; }

load_db() { # name, schema folder
  psqlc -c "create database $1" postgres
  cat "$ROOT/stubs/sqlserver/compat.sql" "$ROOT"/db/"$2"/*.sql | psqlc -d "$1" >/dev/null
  python3 "$ROOT/stubs/sqlserver/names.py" "$ROOT"/db/"$2"/*.sql | psqlc -d "$1" >/dev/null
}

start_db() { # fresh=1 drops the databases first
  mkdir -p "$RUN"
  if [ ! -d "$RUN/pg" ]; then
    install -d -o postgres "$RUN/pg"
    runuser -u postgres -- "$PGBIN/initdb" -D "$RUN/pg" -A trust -U postgres -E UTF8 >/dev/null
  fi
  chown postgres "$RUN"
  runuser -u postgres -- "$PGBIN/pg_ctl" -D "$RUN/pg" -o "-p $PG_PORT -k $RUN -c listen_addresses=127.0.0.1 -c datestyle=iso,mdy" -l "$RUN/pg.log" -w start >/dev/null 2>&1
  for db in erp_main:main erp_gps:erp; do
    if [ "${1:-0}" = 1 ]; then psqlc -c "drop database if exists ${db%%:*}" postgres; fi
    psqlc -d postgres -tAc "select 1 from pg_database where datname='${db%%:*}'" | grep -q 1 || load_db "${db%%:*}" "${db##*:}"
  done
}

start() {
  start_db "${1:-0}"
  if [ "${1:-0}" = 1 ]; then psqlc -d erp_main -f "$ROOT/tests/shops.sql" >/dev/null; fi
  redis-server --port $REDIS_PORT --bind 127.0.0.1 --daemonize yes --dir "$RUN" --pidfile "$RUN/redis.pid" --save '' --logfile "$RUN/redis.log"
  until redis-cli -p $REDIS_PORT ping >/dev/null 2>&1; do sleep 0.2; done
  if [ "${1:-0}" = 1 ]; then redis-cli -p $REDIS_PORT flushall >/dev/null; fi
  (cd "$RUN" && nohup mono "$ROOT/stubs/outside/bin/Debug/OutsideStandIn.exe" $OUTSIDE_PORT >"$RUN/outside.log" 2>&1 & echo $! >"$RUN/outside.pid")
  (cd "$ROOT/web" && LANG=zh_CN.UTF-8 nohup fastcgi-mono-server4 /applications=/:"$ROOT/web/" /socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/fastcgi.log" 2>&1 & echo $! >"$RUN/fastcgi.pid")
  cat >"$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx_error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/nginx_body;
  server {
    listen 127.0.0.1:$SITE_PORT;
    root $ROOT/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
  nginx -c "$RUN/nginx.conf" -p "$RUN"
  for _ in $(seq 1 120); do
    curl -sf -o /dev/null "${SITE_URL}st.ashx" && return 0
    sleep 1
  done
  echo "site did not answer; see $RUN/fastcgi.log" >&2; return 1
}

stop() {
  [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -p "$RUN" -s stop 2>/dev/null || true
  for p in fastcgi outside; do
    [ -f "$RUN/$p.pid" ] && { pkill -P "$(cat "$RUN/$p.pid")" 2>/dev/null; kill "$(cat "$RUN/$p.pid")" 2>/dev/null; rm -f "$RUN/$p.pid"; } || true
  done
  redis-cli -p $REDIS_PORT shutdown nosave >/dev/null 2>&1 || true
  [ -d "$RUN/pg" ] && runuser -u postgres -- "$PGBIN/pg_ctl" -D "$RUN/pg" -m fast stop >/dev/null 2>&1 || true
}

case "${1:-}" in
  test)
    install_deps; build; stop
    trap stop EXIT
    start 1
    LANG=zh_CN.UTF-8 DOTNET_CLI_UI_LANGUAGE=en SITE_URL=$SITE_URL OUTSIDE_URL=http://127.0.0.1:$OUTSIDE_PORT/ PG_PORT=$PG_PORT REDIS_PORT=$REDIS_PORT dotnet test "$ROOT/tests/Tests.csproj" -nologo
    ;;
  start) install_deps; build; stop; start 0; echo "site: $SITE_URL" ;;
  stop) stop ;;
  *) echo "usage: $0 test|start|stop" >&2; exit 2 ;;
esac
