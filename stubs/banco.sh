#!/usr/bin/env bash
# Banco do stand-in do SQL Server: sobe o PostgreSQL local se estiver parado, cria o papel
# e o banco que o Parconex.DBF aponta (welro / jet) e carrega jet.sql.
set -e
cd "$(dirname "$0")"
pg_lsclusters -h | grep -q online || service postgresql start
sql() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qAt "$@"; }
sql -c "SELECT 1 FROM pg_roles WHERE rolname = 'welro'" | grep -q 1 || sql -c "CREATE ROLE welro LOGIN PASSWORD 'Jet#Senha26'"
sql -c "SELECT 1 FROM pg_database WHERE datname = 'jet'" | grep -q 1 || sql -c "CREATE DATABASE jet OWNER welro"
{ echo "SET ROLE welro; SET client_min_messages = warning;"; cat jet.sql; } | sql -d jet
