#!/usr/bin/env bash
# Starts the local services ZALRAZO talks to (README: "Services"): MariaDB, Redis,
# FTP, SFTP and SMTP (the stand-in, stubs/standin.py, is started apart). Safe to run twice.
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
mysql -uroot zalrazo < ZALRAZO/Sql/schema.mysql.sql
redis-cli ping >/dev/null 2>&1 || redis-server --daemonize yes --bind 127.0.0.1 --dir /tmp >/dev/null
# Inbound file job (9): FTP (python3-pyftpdlib, user zalrazo/zalrazo, root /tmp/zalrazo-ftp),
# SMTP (python3-aiosmtpd, each mail a file in /tmp/zalrazo-mail/new) and SFTP (a second sshd,
# scripts/sshd_zalrazo.conf, local user zalrazo/zalrazo, files in /tmp/zalrazo-sftp).
up() { (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
mkdir -p /tmp/zalrazo-ftp /tmp/zalrazo-mail/new /tmp/zalrazo-mail/cur /tmp/zalrazo-mail/tmp /tmp/zalrazo-sftp /run/sshd
up 2121 || (setsid /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d /tmp/zalrazo-ftp -u zalrazo -P zalrazo >/dev/null 2>&1 &)
up 2525 || (setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/zalrazo-mail >/dev/null 2>&1 &)
id zalrazo >/dev/null 2>&1 || useradd -M -d /tmp/zalrazo-sftp -s /usr/sbin/nologin zalrazo
echo zalrazo:zalrazo | chpasswd && chown zalrazo /tmp/zalrazo-sftp
ssh-keygen -A >/dev/null
up 2222 || /usr/sbin/sshd -f "$PWD/scripts/sshd_zalrazo.conf"
for i in $(seq 1 20); do up 2121 && up 2525 && up 2222 && break; sleep 0.5; done
