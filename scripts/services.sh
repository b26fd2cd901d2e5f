#!/usr/bin/env bash
# Starts the local services ZALRAZO talks to (README: "Services"): MariaDB, Redis,
# and the stand-in for the target systems (stubs/standin.py). Safe to run twice.
set -e
cd "$(dirname "$0")/.."
if ! mysqladmin ping --silent 2>/dev/null; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null || true
  (mysqld_safe >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
# MySql.Data 8.0 reads the collation id of every column; MariaDB 10.11 sends none unless told.
mysql -uroot <<'SQL'
SET GLOBAL old_mode='UTF8_IS_UTF8MB3,NO_NULL_COLLATION_IDS';
CREATE DATABASE IF NOT EXISTS zalrazo;
CREATE USER IF NOT EXISTS 'zalrazo'@'localhost' IDENTIFIED BY 'zalrazo';
CREATE USER IF NOT EXISTS 'zalrazo'@'127.0.0.1' IDENTIFIED BY 'zalrazo';
GRANT ALL PRIVILEGES ON *.* TO 'zalrazo'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'zalrazo'@'127.0.0.1';
SQL
mysql -uroot zalrazo < 009_ZALRAZO/Sql/schema.mysql.sql
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --bind 127.0.0.1 >/dev/null
