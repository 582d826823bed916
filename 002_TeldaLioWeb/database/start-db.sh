#!/usr/bin/env bash
# Starts a private MariaDB on 127.0.0.1 (port DB_PORT, default 3307), then creates the database
# DB_NAME (default teldalio) afresh, with the other databases it names, and loads database/*.sql into it in name order.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${DB_PORT:-3307}
name=${DB_NAME:-teldalio}
dir=${DB_DIR:-${TMPDIR:-/tmp}/teldalio-mariadb-$port}
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
client=(mariadb -uroot --socket="$dir/sock")
if ! "${client[@]}" -e 'SELECT 1' >/dev/null 2>&1; then
  mkdir -p "$dir"
  [ -d "$dir/data/mysql" ] || mariadb-install-db --user=root --datadir="$dir/data" --auth-root-authentication-method=normal >"$dir/install.log" 2>&1
  (setsid mariadbd --user=root --datadir="$dir/data" --port="$port" --bind-address=127.0.0.1 --socket="$dir/sock" \
      --pid-file="$dir/pid" --lower-case-table-names=1 --skip-log-bin >"$dir/log" 2>&1 &)
  for _ in $(seq 60); do "${client[@]}" -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
  "${client[@]}" -e "CREATE USER IF NOT EXISTS 'root'@'127.0.0.1'; GRANT ALL ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION"
fi
# The server is private: every database the schema made last time (it names a few besides $name) goes.
for d in $("${client[@]}" -N -e "SHOW DATABASES" | grep -vxE 'mysql|information_schema|performance_schema|sys'); do
  "${client[@]}" -e "DROP DATABASE \`$d\`"
done
"${client[@]}" -e "CREATE DATABASE \`$name\` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci"
for f in "$here"/*.sql; do
  [ -e "$f" ] && "${client[@]}" "$name" < "$f"
done
echo "MariaDB on 127.0.0.1:$port, database $name"
