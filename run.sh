#!/usr/bin/env bash
# Builds, tests and starts the project (see README.md):
#   ./run.sh test               PostgreSQL, RabbitMQ and the stand-ins, then all tests
#   ./run.sh routing-engine     RoutingEngine with the Mireo stand-in
#   ./run.sh workflow-manager   WorkflowManager with all it needs
#   ./run.sh example            the TrafficEventManagerClient example against its stand-in
set -euo pipefail
cd "$(dirname "$0")"
out() { echo "$1/bin/Release/net10.0/$2.dll"; }
RE=$(out src/Braroro.Elvovia.TC.Omnia.RoutingEngine Braroro.Elvovia.TC.Omnia.RoutingEngine)
WM=$(out src/Braroro.Elvovia.TC.WorkflowManager Braroro.Elvovia.TC.WorkflowManager)
MIREO=$(out stubs/Mireo Mireo)
TEM=$(out stubs/TrafficEventManager TrafficEventManager)
EXAMPLE=$(out examples/TrafficEventManagerExample TrafficEventManagerExample)

# PostgreSQL with role omnia and, for each database named, the schema; RabbitMQ with its
# management plugin (installed with apt-get where missing).
infra() {
    pg_ctlcluster 15 main start >/dev/null 2>&1 || true
    psql_postgres() { runuser -u postgres -- psql -qtAc "$1"; }
    [ "$(psql_postgres "SELECT 1 FROM pg_roles WHERE rolname = 'omnia'")" = 1 ] || psql_postgres "CREATE ROLE omnia LOGIN PASSWORD 'omnia'"
    for db in "$@"; do
        [ "$(psql_postgres "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] || runuser -u postgres -- createdb -O omnia "$db"
        PGPASSWORD=omnia PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U omnia -d "$db" -f libs/Braroro.Elvovia.Libs/DataLayer/schema.sql
    done
    if ! command -v rabbitmq-server >/dev/null; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server >/dev/null
    fi
    rabbitmqctl -q status >/dev/null 2>&1 || rabbitmq-server -detached
    for _ in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 2; done
    rabbitmq-plugins -q enable rabbitmq_management >/dev/null
}

# Starts a program in the background (stopped when this script ends) and waits for its URL.
background() {
    local url=$1; shift
    dotnet "$@" > "/tmp/$(basename "$1" .dll).log" 2>&1 &
    PIDS+=($!)
    for _ in $(seq 60); do curl -s -o /dev/null "$url" && return; sleep 1; done
    echo "$1 did not start; see /tmp/$(basename "$1" .dll).log" >&2; exit 1
}
PIDS=()
trap 'kill ${PIDS[@]+"${PIDS[@]}"} 2>/dev/null || true' EXIT

dotnet build TrafficControl.slnx -c Release -v q -nologo
case "${1:-}" in
    test)
        infra omnia_test
        background http://127.0.0.1:5181/ "$MIREO" --urls http://127.0.0.1:5181
        background http://127.0.0.1:5182/ "$TEM" --urls http://127.0.0.1:5182
        dotnet test TrafficControl.slnx -c Release --no-build -v q -nologo
        ;;
    routing-engine)
        background http://127.0.0.1:5081/ "$MIREO"
        dotnet "$RE"
        ;;
    workflow-manager)
        infra omnia
        background http://127.0.0.1:5081/ "$MIREO"
        background http://127.0.0.1:5082/ "$TEM"
        background http://127.0.0.1:5080/ "$RE"
        dotnet "$WM"
        ;;
    example)
        background http://127.0.0.1:5082/ "$TEM"
        dotnet "$EXAMPLE" "${@:2}"
        ;;
    *)
        echo "usage: $0 test | routing-engine | workflow-manager | example [settings.json]" >&2; exit 2
        ;;
esac
