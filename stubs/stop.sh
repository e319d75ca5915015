#!/usr/bin/env bash
# Stops the stand-in server that stubs/start.sh started, by the PID it wrote (stubs/run/server.pid).
# The certificates, Mono's trust and the /etc/hosts block stay for the next start.
set -uo pipefail
pidfile=$(cd "$(dirname "$0")" && pwd)/run/server.pid
pid=$(cat "$pidfile" 2>/dev/null) || exit 0
# Only our server: a PID from an earlier boot may now belong to something else.
if [ -n "$pid" ] && grep -qaF Server.dll "/proc/$pid/cmdline" 2>/dev/null; then
  kill "$pid" 2>/dev/null
  for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  kill -0 "$pid" 2>/dev/null && kill -9 "$pid" 2>/dev/null
fi
rm -f "$pidfile"
exit 0
