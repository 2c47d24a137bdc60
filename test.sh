#!/usr/bin/env bash
# Builds and runs the tests against MariaDB on this machine: starts the server if it does not
# answer, creates the test database and its user, then runs dotnet test. Run it as root.
# The tests and the example connect with $MYSQLREQUESTER_CONNECTION, by default to the user made here.
set -e
cd "$(dirname "$0")"
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS mysqlrequester_test;
CREATE USER IF NOT EXISTS 'requester'@'127.0.0.1' IDENTIFIED BY 'requester';
GRANT ALL ON mysqlrequester_test.* TO 'requester'@'127.0.0.1';
SQL
dotnet test tests/MySqlRequester.Tests
