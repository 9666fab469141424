#!/usr/bin/env bash
# Starts the local PostgreSQL cluster and makes Korp90TimePasport's database: role asutp
# (password asutp), database ceh32 and the table from schema.sql. Run as root; safe to repeat.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
until su postgres -c "pg_isready -q"; do sleep 1; done
su postgres -c "psql -tAc \"select 1 from pg_roles where rolname='asutp'\"" | grep -q 1 \
  || su postgres -c "psql -q -c \"create role asutp login password 'asutp'\""
su postgres -c "psql -tAc \"select 1 from pg_database where datname='ceh32'\"" | grep -q 1 \
  || su postgres -c "createdb -O asutp ceh32"
PGPASSWORD=asutp psql -h 127.0.0.1 -U asutp -d ceh32 -q -f "$here/schema.sql"
