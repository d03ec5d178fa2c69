#!/usr/bin/env bash
# Installs MariaDB when missing, sets lower_case_table_names=1, starts it and creates database
# dbo and the user that src/appsettings.json names. Safe to run twice.
set -e
cd "$(dirname "$0")/.."
read -r DB_USER DB_PASS < <(python3 -c '
import json
c = json.load(open("src/appsettings.json"))["ConnectionStrings"]["Default"]
d = dict(p.strip().split("=", 1) for p in c.split(";") if p.strip())
print(d["User ID"], d["Password"])')
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
conf=/etc/mysql/mariadb.conf.d/99-server.cnf
if [ ! -f "$conf" ]; then
  printf '[mysqld]\nlower_case_table_names=1\n' > "$conf"
  service mariadb stop >/dev/null 2>&1 || true
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS dbo;
CREATE USER IF NOT EXISTS '$DB_USER'@'%' IDENTIFIED BY '$DB_PASS';
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
GRANT ALL ON dbo.* TO '$DB_USER'@'%';
GRANT ALL ON dbo.* TO '$DB_USER'@'localhost';"
