#!/usr/bin/env bash
# MariaDB for the runs and the tests: its own data folder under $BACKEND_RUN, on 127.0.0.1:${MARIADB_PORT:-13306},
# database quatefendb (user quatefen/quatefen) loaded from db/*.sql.
set -euo pipefail
cd "$(dirname "$0")/.."
strRun="${BACKEND_RUN:-$PWD/.run}"
nPort="${MARIADB_PORT:-13306}"
strData="$strRun/mariadb"
strSocket="$strRun/mariadb.sock"
mkdir -p "$strRun"
if ! [ -f "$strRun/mariadb.pid" ] || ! kill -0 "$(cat "$strRun/mariadb.pid")" 2>/dev/null; then
    if ! [ -d "$strData/mysql" ]; then
        mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$strData" --auth-root-authentication-method=normal >"$strRun/mariadb-install.log" 2>&1
    fi
    mariadbd --no-defaults --user="$(id -un)" --datadir="$strData" --bind-address=127.0.0.1 --port="$nPort" \
        --socket="$strSocket" --pid-file="$strRun/mariadb.pid" --log-error="$strRun/mariadb.log" \
        --sql-mode=NO_ENGINE_SUBSTITUTION --character-set-server=utf8mb4 --skip-log-bin >/dev/null 2>&1 &
    for i in $(seq 1 60); do
        mariadb --no-defaults -uroot --socket="$strSocket" -e "select 1" >/dev/null 2>&1 && break
        sleep 0.5
    done
fi
mariadb --no-defaults -uroot --socket="$strSocket" <<SQL
CREATE DATABASE IF NOT EXISTS quatefendb CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'quatefen'@'127.0.0.1' IDENTIFIED BY 'quatefen';
CREATE USER IF NOT EXISTS 'quatefen'@'localhost' IDENTIFIED BY 'quatefen';
GRANT ALL ON *.* TO 'quatefen'@'127.0.0.1';
GRANT ALL ON *.* TO 'quatefen'@'localhost';
SQL
for strSql in db/*.sql; do
    [ -e "$strSql" ] && mariadb --no-defaults -uroot --socket="$strSocket" quatefendb < "$strSql"
done
echo "MariaDB on 127.0.0.1:$nPort"
