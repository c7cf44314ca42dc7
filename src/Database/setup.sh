#!/usr/bin/env bash
# Starts the PostgreSQL cluster if it is down, creates the role of the operating-system user (or
# PGUSER) and the MYCS database if missing, and loads MYCS.sql. Idempotent.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
user="${PGUSER:-$(id -un)}"

if ! command -v pg_lsclusters >/dev/null; then
    apt-get install -y -q postgresql >/dev/null
fi
read -r version cluster _ status _ < <(pg_lsclusters -h | head -1)
if [ "$status" != "online" ]; then
    pg_ctlcluster "$version" "$cluster" start
fi

as_postgres() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi
}
for _ in $(seq 30); do as_postgres psql -qtAc "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done

if [ -z "$(as_postgres psql -qtAc "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" ]; then
    as_postgres psql -qc "CREATE ROLE \"$user\" LOGIN"
fi
if [ -z "$(as_postgres psql -qtAc "SELECT 1 FROM pg_database WHERE datname = 'MYCS'")" ]; then
    as_postgres createdb -O "$user" MYCS
fi
if [ -n "${PGUSER:-}" ]; then
    psql -h localhost -d MYCS -q -v ON_ERROR_STOP=1 -f "$here/MYCS.sql"
else
    psql -d MYCS -q -v ON_ERROR_STOP=1 -f "$here/MYCS.sql"
fi
