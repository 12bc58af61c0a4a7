#!/usr/bin/env bash
# ./run.sh test   builds everything, starts MariaDB, the stand-ins of stubs/, fastcgi-mono-server4 and nginx on a
#                 fresh database with the test rows, runs the tests, and stops what it started.
# ./run.sh start  builds and starts the service on http://127.0.0.1:8080/OpenAPIV1.asmx until Ctrl-C.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
mode=${1:-start}
mkdir -p run
pids=()
stop() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    if [ -n "${started_db:-}" ]; then mysqladmin shutdown 2>/dev/null || true; fi
}
trap stop EXIT

dotnet build src/CFTool -nologo -v q
dotnet build src/CFBLL -nologo -v q
dotnet build stubs -o run/stubs -nologo -v q

if ! mysqladmin ping > /dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    mysqld_safe > run/mysqld.log 2>&1 &
    started_db=1
    for _ in $(seq 60); do mysqladmin ping > /dev/null 2>&1 && break; sleep 1; done
fi
if [ "$mode" = test ]; then mysql -e "DROP DATABASE IF EXISTS cmall"; fi
mysql -e "CREATE DATABASE IF NOT EXISTS cmall CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS cmall@localhost IDENTIFIED BY 'cmall'; GRANT ALL ON cmall.* TO cmall@localhost;"
mysql cmall < src/cmallapi/cmall.sql
if [ "$mode" = test ]; then mysql cmall < tests/testdata.sql; fi

dotnet run/stubs/stubs.dll src/cmallapi/Web.config stubs/kuaidi100.json > run/stubs.log 2>&1 &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$root"/src/cmallapi/ /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 &
pids+=($!)
nginx -p "$root"/ -c nginx.conf &
pids+=($!)
for _ in $(seq 120); do
    curl -sf -d '' http://127.0.0.1:8080/OpenAPIV1.asmx/HelloWorld > /dev/null && break
    sleep 1
done

if [ "$mode" = test ]; then
    dotnet test tests -nologo
else
    echo "Serving http://127.0.0.1:8080/OpenAPIV1.asmx (Ctrl-C stops)"
    wait
fi
