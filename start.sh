#!/usr/bin/env bash
# Starts the service with what it needs: RabbitMQ and the workspace server's broker stand-in (if
# not running), the ABE folders, then ServiceAdapter.exe. Lines written to /tmp/abeserver.in
# ("error <text>", "warning <text>", "status <text>") are pushed by the broker to the sessions.
#   ./start.sh            the service in MU mode (process name ServiceAdapter)
#   ./start.sh solo       the same program run as ServiceAdapterSolo.exe, which is SOLO mode
#   ./start.sh rabbitmq   only RabbitMQ
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached
    for i in $(seq 1 60); do
        rabbitmqctl -q status >/dev/null 2>&1 && break
        sleep 1
    done
    rabbitmqctl -q await_startup
fi
rabbitmq-plugins -q enable rabbitmq_management >/dev/null
[ "${1:-}" = rabbitmq ] && exit 0

bin=src/bin/Debug/net48
[ -f "$bin/ServiceAdapter.exe" ] || dotnet build ServiceAdapter.slnx
stubs/prepare-folders.sh
if ! (exec 3<>"/dev/tcp/$(hostname)/2231") 2>/dev/null; then
    [ -p /tmp/abeserver.in ] || mkfifo /tmp/abeserver.in
    (sleep infinity > /tmp/abeserver.in &)
    (mono stubs/AbeServer/bin/Debug/net48/AbeServer.exe < /tmp/abeserver.in > /tmp/abeserver.log 2>&1 &)
    sleep 2
fi

exe=ServiceAdapter
if [ "${1:-}" = solo ]; then
    exe=ServiceAdapterSolo
    cp "$bin/ServiceAdapter.exe" "$bin/$exe.exe"
    cp "$bin/ServiceAdapter.exe.config" "$bin/$exe.exe.config"
fi
exec mono "$bin/$exe.exe"
