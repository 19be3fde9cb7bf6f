#!/usr/bin/env bash
# Starts or stops the data-sync service on this machine: Azurite and the stand-in data-sync API
# (scripts/services.sh), the build, then mono-service on the built service exe in the background.
# Its event log is Mono's local one, in .run/eventlog; its lock file (the service's pid) is .run/service.lock.
# Usage: scripts/service.sh start|stop
set -eu
cd "$(dirname "$0")/.."
bin="$PWD/BrariVo.Infrastructure.FileWatcher.WinService/bin/Debug/net48"
lock="$PWD/.run/service.lock"

case "${1:-start}" in
start)
    scripts/services.sh start
    dotnet build BrariVo.slnx -nologo -v quiet
    MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$PWD/.run/eventlog" \
        mono-service -l:"$lock" -d:"$bin" "$bin/BrariVo.Infrastructure.FileWatcher.WinService.exe"
    ;;
stop)
    [ -f "$lock" ] && kill "$(cat "$lock")" 2>/dev/null || true
    for _ in $(seq 1 20); do [ -f "$lock" ] || break; sleep 0.5; done
    scripts/services.sh stop
    ;;
*)
    echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
