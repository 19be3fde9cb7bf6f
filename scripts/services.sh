#!/usr/bin/env bash
# Starts or stops, on loopback, what the service and its tests need on this machine:
# Azurite blob storage (in memory, thrown away on stop) on port 10000 and the stand-in
# data-sync API (stubs/datasync_api.py) on port 5080. A service already listening is left as it is.
# Usage: scripts/services.sh start|stop
set -eu
cd "$(dirname "$0")/.."
mkdir -p .run

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start() { # name port command...
    local name=$1 port=$2; shift 2
    listening "$port" && return 0
    nohup "$@" > ".run/$name.log" 2>&1 &
    echo $! > ".run/$name.pid"
    for _ in $(seq 1 60); do listening "$port" && return 0; sleep 0.5; done
    echo "$name did not start on port $port: see .run/$name.log" >&2
    return 1
}

case "${1:-start}" in
start)
    start azurite 10000 node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --skipApiVersionCheck
    start datasync-api 5080 python3 stubs/datasync_api.py 5080
    ;;
stop)
    for name in azurite datasync-api; do
        [ -f ".run/$name.pid" ] && kill "$(cat ".run/$name.pid")" 2>/dev/null || true
        rm -f ".run/$name.pid"
    done
    ;;
*)
    echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
