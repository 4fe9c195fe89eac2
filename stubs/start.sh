#!/bin/sh
# Builds and starts the stand-ins in the background (options: --no-email, --ahead-minutes N, --data DIR).
cd "$(dirname "$0")/.." || exit 1
dotnet run --project stubs -c Release -- "$@" &
pid=$!
for _ in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8001/api/v2/ && { echo "stand-ins running, PID $pid"; exit 0; }
    kill -0 $pid 2>/dev/null || break
    sleep 1
done
echo "stand-ins did not start" >&2
exit 1
