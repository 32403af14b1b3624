#!/usr/bin/env bash
# Starts the local PostgreSQL 15 cluster, makes the role and database_single, loads db/*.sql in order,
# and makes the management database masterprofiles from db/masterprofiles/*.sql.
# Role and password are those of the sample BRIVOLIAPhoneSystem.ini (CfgServerProfile).
set -euo pipefail
cd "$(dirname "$0")"
pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main
pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h 127.0.0.1 -p 5432; do sleep 1; done
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psql_admin "-c \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname='phonesystem') THEN CREATE ROLE phonesystem LOGIN SUPERUSER PASSWORD 'phonesystem'; END IF; END\\\$\\\$;\""
psql_admin "-d postgres -c 'DROP DATABASE IF EXISTS database_single WITH (FORCE)'"
psql_admin "-d postgres -c 'CREATE DATABASE database_single OWNER phonesystem'"
for f in [0-9]*.sql; do
  [ -e "$f" ] || continue
  PGPASSWORD=phonesystem psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U phonesystem -d database_single -f "$f"
done
# the management database (masterprofiles/*.sql)
psql_admin "-d postgres -c 'DROP DATABASE IF EXISTS masterprofiles WITH (FORCE)'"
psql_admin "-d postgres -c 'CREATE DATABASE masterprofiles OWNER phonesystem'"
for f in masterprofiles/*.sql; do
  [ -e "$f" ] || continue
  PGPASSWORD=phonesystem psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U phonesystem -d masterprofiles -f "$f"
done
echo "database_single ready"
