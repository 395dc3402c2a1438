# Sourced by test.sh and start.sh: starts what the service needs on this machine and stops, on
# exit, what it started. PostgreSQL is real; moto_server stands in for DynamoDB.
set -e
cd "$(dirname "${BASH_SOURCE[0]}")/.."

export AWS_REGION=us-east-1 AWS_DEFAULT_REGION=us-east-1 AWS_ACCESS_KEY_ID=local AWS_SECRET_ACCESS_KEY=local
export AWS_ENDPOINT_URL_DYNAMODB=http://127.0.0.1:5000
STARTED=()
cleanup() {
    for pid in "${STARTED[@]}"; do kill "$pid" 2>/dev/null || true; done
    if [ -n "$PG_STARTED" ]; then pg_ctlcluster 15 main stop || true; fi
}
trap cleanup EXIT

psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"; }

# PostgreSQL with the role and database of NpgsqlBaseRepository's connection string.
# $1 = fresh: the database is dropped and made anew before the schema is loaded.
start_postgres() {
    if ! pg_lsclusters -h | grep -q '^15 *main .* online'; then
        pg_ctlcluster 15 main start
        PG_STARTED=1
    fi
    if [ -z "$(psql_admin -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'lorveno'")" ]; then
        psql_admin -c "CREATE ROLE lorveno LOGIN PASSWORD '<password>'"
    fi
    if [ "$1" = fresh ]; then
        psql_admin -c "DROP DATABASE IF EXISTS lorveno WITH (FORCE)"
    fi
    if [ -z "$(psql_admin -tAc "SELECT 1 FROM pg_database WHERE datname = 'lorveno'")" ]; then
        psql_admin -c "CREATE DATABASE lorveno OWNER lorveno"
        PGPASSWORD='<password>' psql -h localhost -U lorveno -d lorveno -v ON_ERROR_STOP=1 -q -f db/schema.sql
    fi
}

# moto_server serving DynamoDB on 127.0.0.1:5000, with the "Uplinks" table; one already
# running there (from another start) is used as it is.
start_dynamo() {
    if curl -s -o /dev/null http://127.0.0.1:5000; then return; fi
    moto_server -H 127.0.0.1 -p 5000 > /tmp/moto_server.log 2>&1 &
    STARTED+=($!)
    for _ in $(seq 1 50); do
        curl -s -o /dev/null http://127.0.0.1:5000 && break
        sleep 0.2
    done
    aws dynamodb create-table --table-name Uplinks \
        --attribute-definitions AttributeName=EUI,AttributeType=S AttributeName=ts,AttributeType=S \
        --key-schema AttributeName=EUI,KeyType=HASH AttributeName=ts,KeyType=RANGE \
        --billing-mode PAY_PER_REQUEST > /dev/null
}
