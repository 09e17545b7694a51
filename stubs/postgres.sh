#!/usr/bin/env bash
# Stand-in for the Oracle server: starts this machine's PostgreSQL, recreates the database dravonex
# (role dravonex, password dravonex) from src/schema.sql with one row in tablesver, for
# stubs/OracleClient to hand the SQL of src/lib.cs on to. It can be run again and again.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v pg_ctlcluster >/dev/null; then
	apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
service postgresql start
for i in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
drop database if exists dravonex with (force);
drop role if exists dravonex;
create role dravonex login password 'dravonex';
create database dravonex owner dravonex;
SQL
PGPASSWORD=dravonex psql -q -v ON_ERROR_STOP=1 -h localhost -U dravonex -d dravonex -f src/schema.sql \
	-c "insert into tablesver (MajVersion, MinVersion, Wersja) values (1, 0, 'Stacja')"
