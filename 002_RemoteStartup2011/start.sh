#!/bin/bash
# Serves the web site on http://127.0.0.1:8080/Default.aspx: fastcgi-mono-server4 on the web root,
# behind nginx. Both run in the foreground and stop together (Ctrl+C).
cd "$(dirname "$0")/.."
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$PWD/registry}"
fastcgi-mono-server4 /applications=/:002_RemoteStartup2011/src/RemoteStartup2011 /socket=tcp:127.0.0.1:9000 &
trap 'kill $!' EXIT
nginx -p "$PWD/002_RemoteStartup2011" -c nginx.conf -e stderr
