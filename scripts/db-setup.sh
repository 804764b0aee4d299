#!/usr/bin/env bash
# Creates the database that src/appsettings.json names (local PostgreSQL, user postgres) when missing.
set -e
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='bsdev'\"" | grep -q 1 || su postgres -c "createdb bsdev"
PGPASSWORD=postgres psql -q -h 127.0.0.1 -U postgres -d bsdev -f "$(dirname "$0")/../src/Config/Schema/bo_operation_common.sql"
