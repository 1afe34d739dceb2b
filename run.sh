#!/usr/bin/env bash
# Starts, on 127.0.0.1, every server the example and the tests use, then:
#   ./run.sh example   builds and runs the example service (Ctrl+C stops it and the servers)
#   ./run.sh test      builds and runs every test, then stops the servers
# Redis, RabbitMQ and kcat (librdkafka's mock Kafka cluster) come from Debian and are installed when
# missing; S3 and Minio are served by moto_server; MongoDB, the search servers and Keycloak are the
# plain stand-ins in stubs/. Ports can be changed through the variables below.
set -euo pipefail
cd "$(dirname "$0")"

MONGO_PORT=${MONGO_PORT:-27117}
REDIS_PORT=${REDIS_PORT:-6390}
RABBIT_PORT=${RABBIT_PORT:-5672}
MOTO_PORT=${MOTO_PORT:-5070}
SEARCH_PORT=${SEARCH_PORT:-9200}
KEYCLOAK_PORT=${KEYCLOAK_PORT:-8180}
EXAMPLE_PORT=${EXAMPLE_PORT:-5080}
RUN_DIR=${RUN_DIR:-${TMPDIR:-/tmp}/melnoren-run}

mkdir -p "$RUN_DIR"
pids=()

stop_servers() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    redis-cli -p "$REDIS_PORT" shutdown nosave >/dev/null 2>&1 || true
    rabbitmqctl stop >/dev/null 2>&1 || true
    epmd -kill >/dev/null 2>&1 || true
}

wait_port() {
    for _ in $(seq 1 120); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "nothing answers on port $1" >&2
    return 1
}

install_packages() {
    local missing=()
    command -v redis-server >/dev/null || missing+=(redis-server)
    command -v rabbitmq-server >/dev/null || missing+=(rabbitmq-server)
    command -v kcat >/dev/null || missing+=(kcat)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

start_servers() {
    install_packages
    trap stop_servers EXIT

    dotnet build Melnoren.sln -v q -nologo -clp:ErrorsOnly
    dotnet stubs/MongoServer/bin/Debug/net10.0/MongoServer.dll "$MONGO_PORT" >"$RUN_DIR/mongo.log" 2>&1 &
    pids+=($!)
    dotnet stubs/SearchServer/bin/Debug/net10.0/SearchServer.dll --urls "http://127.0.0.1:$SEARCH_PORT" >"$RUN_DIR/search.log" 2>&1 &
    pids+=($!)
    dotnet stubs/KeycloakServer/bin/Debug/net10.0/KeycloakServer.dll --urls "http://127.0.0.1:$KEYCLOAK_PORT" >"$RUN_DIR/keycloak.log" 2>&1 &
    pids+=($!)
    moto_server -H 127.0.0.1 -p "$MOTO_PORT" >"$RUN_DIR/moto.log" 2>&1 &
    pids+=($!)
    kcat -b 127.0.0.1:1 -X test.mock.num.brokers=1 -C -t keepalive >/dev/null 2>"$RUN_DIR/kafka.log" &
    pids+=($!)
    redis-server --port "$REDIS_PORT" --bind 127.0.0.1 --save '' --appendonly no --daemonize yes >/dev/null
    RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 RABBITMQ_NODE_PORT=$RABBIT_PORT rabbitmq-server >"$RUN_DIR/rabbit.log" 2>&1 &

    local kafka=""
    for _ in $(seq 1 60); do
        kafka=$(grep -o 'replaced with [0-9.:]*' "$RUN_DIR/kafka.log" | head -n 1 | cut -d' ' -f3) && [ -n "$kafka" ] && break
        sleep 0.5
    done
    for port in "$MONGO_PORT" "$SEARCH_PORT" "$KEYCLOAK_PORT" "$MOTO_PORT" "$REDIS_PORT"; do wait_port "$port"; done
    timeout 120 rabbitmqctl await_startup >/dev/null

    # The example's bucket; moto takes any access key.
    AWS_ACCESS_KEY_ID=example AWS_SECRET_ACCESS_KEY=example AWS_DEFAULT_REGION=us-east-1 \
        aws --endpoint-url "http://127.0.0.1:$MOTO_PORT" s3 mb s3://example >/dev/null

    # The example's settings, pointed at these servers (ASP.NET reads section__key variables).
    export Urls="http://127.0.0.1:$EXAMPLE_PORT"
    export http__categories__url="http://127.0.0.1:$EXAMPLE_PORT"
    export mongo__ConnectionString="mongodb://127.0.0.1:$MONGO_PORT"
    export redis__Url="127.0.0.1:$REDIS_PORT"
    export rabbit__port="$RABBIT_PORT"
    export kafka__url="$kafka"
    export s3__url="http://127.0.0.1:$MOTO_PORT"
    export minio__url="127.0.0.1:$MOTO_PORT"
    export elastic__Url="http://127.0.0.1:$SEARCH_PORT"
    export opensearch__Url="http://127.0.0.1:$SEARCH_PORT"
    export typesense__Port="$SEARCH_PORT"
    export keycloak__url="http://127.0.0.1:$KEYCLOAK_PORT"
}

case "${1:-}" in
    example)
        start_servers
        cd example && dotnet bin/Debug/net10.0/Melnoren.Example.dll
        ;;
    test)
        start_servers
        dotnet test Melnoren.sln --no-build -nologo
        ;;
    *)
        echo "usage: ./run.sh example|test" >&2
        exit 2
        ;;
esac
