#!/usr/bin/env bash
# Installs what the project needs (Debian packages), starts MariaDB with the database user that
# src/Web.config names, and makes the folders that its settings name.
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
