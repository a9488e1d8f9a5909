#!/usr/bin/env bash
# Starts the machine's PostgreSQL 15 cluster, creates the role and the database dorrevio
# where they are missing and loads db/schema.sql. Run as root; running it twice does no harm.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v pg_ctlcluster >/dev/null || [ ! -d /etc/postgresql/15/main ]; then
    apt-get update && apt-get install -y postgresql
fi
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start

admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAq "$@"; }
admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'dorrevio'" | grep -q 1 \
    || admin -c "CREATE ROLE dorrevio LOGIN PASSWORD 'dorrevio'"
admin -c "SELECT 1 FROM pg_database WHERE datname = 'dorrevio'" | grep -q 1 \
    || admin -c "CREATE DATABASE dorrevio OWNER dorrevio"

# Loaded as dorrevio, so that the service's role owns its tables.
PGPASSWORD=dorrevio PGOPTIONS="-c client_min_messages=warning" psql -h localhost -U dorrevio -d dorrevio -v ON_ERROR_STOP=1 -q -f schema.sql
