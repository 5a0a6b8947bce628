#!/usr/bin/env bash
# Installs what the project needs (Debian packages), starts MariaDB with the database user that
# src/Web.config names, makes the folders that its settings name and starts the SMTP stand-in.
set -e
need=""
for package in mono-complete mono-fastcgi-server4 nginx mariadb-server; do
    dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for host in localhost %; do
    mysql -uroot -e "CREATE USER IF NOT EXISTS 'lorviren'@'$host' IDENTIFIED BY 'lorviren'; GRANT ALL PRIVILEGES ON \`lorviren\`.* TO 'lorviren'@'$host';"
done
mkdir -p /tmp/lorviren/mail /tmp/lorviren/push /tmp/lorviren/files
# The SMTP stand-in keeps each e-mail as an .eml file in /tmp/lorviren/mail.
if ! (echo > /dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    nohup python3 "$(dirname "$0")/../stubs/smtp/smtp_sink.py" /tmp/lorviren/mail 2525 >/dev/null 2>&1 &
    sleep 1
fi
