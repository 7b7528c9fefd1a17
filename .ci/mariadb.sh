#!/bin/sh
# Starts MariaDB (Debian packages mariadb-server + odbc-mariadb, ODBC driver "MariaDB Unicode") for the import and
# catalog tests: 127.0.0.1:${MARIADB_PORT:-3306}, user lorlerex / lorlerex with all rights (tests create their own
# databases). Data lives in ${MARIADB_DIR:-/tmp/mariadb-lorlerex}, made anew on each call.
set -e
port=${MARIADB_PORT:-3306}
dir=${MARIADB_DIR:-/tmp/mariadb-lorlerex}
if [ -f "$dir/mariadb.pid" ]; then kill "$(cat "$dir/mariadb.pid")" 2>/dev/null || true; sleep 2; fi
rm -rf "$dir"
mkdir -p "$dir/data"
mariadb-install-db --no-defaults --user=root --datadir="$dir/data" --auth-root-authentication-method=normal >/dev/null
mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$dir/mariadb.sock" --pid-file="$dir/mariadb.pid" \
  --bind-address=127.0.0.1 --port="$port" --skip-name-resolve --log-error="$dir/error.log" >/dev/null 2>&1 &
for i in $(seq 1 30); do
  if mariadb --no-defaults -uroot --socket="$dir/mariadb.sock" -e "select 1" >/dev/null 2>&1; then
    mariadb --no-defaults -uroot --socket="$dir/mariadb.sock" -e "CREATE USER IF NOT EXISTS 'lorlerex'@'127.0.0.1' IDENTIFIED BY 'lorlerex'; GRANT ALL PRIVILEGES ON *.* TO 'lorlerex'@'127.0.0.1' WITH GRANT OPTION; FLUSH PRIVILEGES;"
    exit 0
  fi
  sleep 1
done
echo "MariaDB did not answer on 127.0.0.1:$port (see $dir/error.log)" >&2
exit 1
