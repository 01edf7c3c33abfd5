#!/usr/bin/env bash
# Installs (when missing) and starts the local MariaDB, then creates the database and user
# that the example host and the tests use (see example/appsettings.json).
set -euo pipefail
if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
for _ in $(seq 1 30); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS calnelia CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'calnelia'@'127.0.0.1' IDENTIFIED BY 'calnelia';
CREATE USER IF NOT EXISTS 'calnelia'@'localhost' IDENTIFIED BY 'calnelia';
GRANT ALL ON calnelia.* TO 'calnelia'@'127.0.0.1';
GRANT ALL ON calnelia.* TO 'calnelia'@'localhost';
FLUSH PRIVILEGES;
SQL
