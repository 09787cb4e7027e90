#!/usr/bin/env bash
# Starts the service here as mono-service runs it: the lanleVo stand-in server on 127.0.0.1:8025,
# a scratch copy of the sample settings (stubs/registry) as the registry, the event log in files.
# Ctrl-C or SIGTERM to this script stops the service with SIGTERM, which runs OnStop.
set -e
cd "$(dirname "$0")"
dotnet build -v q -nologo zalvero.slnx
run=$(mktemp -d)
cp -r stubs/registry "$run/registry"
echo "event log: $run/eventlog/Application; DNS settings: $run/registry/LocalMachine/system/currentcontrolset/services/tcpip/parameters/interfaces; server: $run/server.log"
mono stubs/lanleVoServer/bin/Debug/net48/lanleVoServer.exe 8025 sample-key >"$run/server.log" 2>&1 &
server=$!
sleep 1
MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog" \
	mono-service --no-daemon -l:"$run/zalvero.lock" src/bin/Debug/net48/zalvero.exe &
service=$!
trap 'kill -TERM $service' TERM INT
while kill -0 $service 2>/dev/null; do wait $service || true; done
kill $server
