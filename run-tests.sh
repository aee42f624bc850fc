#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono. MariaDB is started when it isn't running
# (with the tests' database and user), and the MongoDB and SMS gateway stand-ins are started on
# 127.0.0.1 for the run and stopped after it.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all
export LANG=en_IN.UTF-8

dotnet build BackEnd.sln -c Release -nologo -v quiet

if ! mysqladmin ping --silent 2>/dev/null; then
    service mariadb start >/dev/null
fi
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS backend_test;
CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
CREATE USER IF NOT EXISTS 'backend'@'127.0.0.1' IDENTIFIED BY 'backend';
GRANT ALL ON backend_test.* TO 'backend'@'localhost';
GRANT ALL ON backend_test.* TO 'backend'@'127.0.0.1';
SQL

mono stubs/MongoServer/bin/Release/net48/MongoServer.exe 27017 &
mongo_pid=$!
mono stubs/SmsGateway/bin/Release/net48/SmsGateway.exe 5080 &
sms_pid=$!
trap 'kill $mongo_pid $sms_pid 2>/dev/null' EXIT
for port in 27017 5080; do
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
done

dotnet test tests/BackEnd.Tests/BackEnd.Tests.csproj -c Release --no-build -nologo
