#!/usr/bin/env bash
# STAND-IN: starts the local stand-in release server (stubs/ReleaseServer) and the launcher pointed
# at it. Not part of the product; for trying the launcher on one machine.
#
# It builds the server and the launcher, starts the server on 127.0.0.1:$PORT in the background
# with the release root $RELEASE_ROOT, writes manifestUrl, configUrl and disableUrlMigration into
# the launcher's own settings ($XDG_DATA_HOME/LorvoTix/config.json, other keys kept), then runs the
# launcher with that XDG_DATA_HOME. Extra arguments go to the launcher (e.g. --ui-dev).
# The server is stopped when the launcher exits.
#
# Environment (all optional):
#   PORT=5080  RELEASE_ROOT=<temp dir>  XDG_DATA_HOME=<temp dir>  GAME_VERSION=1.0.0  GAME_BUILD=1
#   GAME_EXIT_CODE=0 (read by the stand-in game; try 42)
#   HOSTS=on|off  (off: the server publishes no hosts entries). On Linux the launcher's
#   HostsService edits /etc/hosts itself, so as root this script runs in a private mount namespace
#   with a throwaway copy of /etc bound over /etc; the machine's real hosts file is not touched.
# Publishing a newer build while the launcher runs: in another shell, restart only the server on
# the same root with a higher build, e.g.
#   kill <server pid printed below>
#   dotnet stubs/ReleaseServer/bin/Debug/net10.0/ReleaseServer.dll --port $PORT --root $RELEASE_ROOT --version 1.0.1 --build 2
set -euo pipefail

if [ "${PRIVATE_ETC:-}" != 1 ] && [ "$(id -u)" = 0 ]; then
  exec env PRIVATE_ETC=1 unshare -m --propagation private bash "$0" "$@"
fi
if [ "${PRIVATE_ETC:-}" = 1 ]; then
  etc_copy=$(mktemp -d)
  cp -a /etc/. "$etc_copy/"
  mount --bind "$etc_copy" /etc
fi

repo="$(cd "$(dirname "$0")/.." && pwd)"
PORT="${PORT:-5080}"
RELEASE_ROOT="${RELEASE_ROOT:-$(mktemp -d "${TMPDIR:-/tmp}/lorvotix-release.XXXXXX")}"
export XDG_DATA_HOME="${XDG_DATA_HOME:-$(mktemp -d "${TMPDIR:-/tmp}/lorvotix-data.XXXXXX")}"

dotnet build "$repo/stubs/ReleaseServer" -v q -nologo
dotnet build "$repo/EvneVio" -v q -nologo

server_log="$RELEASE_ROOT.server.log"
dotnet "$repo/stubs/ReleaseServer/bin/Debug/net10.0/ReleaseServer.dll" \
  --port "$PORT" --root "$RELEASE_ROOT" --game "$repo/stubs/game" \
  --version "${GAME_VERSION:-1.0.0}" --build "${GAME_BUILD:-1}" --hosts "${HOSTS:-on}" \
  --launcher-config "$XDG_DATA_HOME/LorvoTix/config.json" > "$server_log" 2>&1 &
server_pid=$!
trap 'kill "$server_pid" 2>/dev/null || true' EXIT

for _ in $(seq 100); do
  grep -q "^Listening on" "$server_log" 2>/dev/null && break
  kill -0 "$server_pid" 2>/dev/null || { cat "$server_log"; exit 1; }
  sleep 0.2
done
cat "$server_log"
echo "Server pid: $server_pid (log $server_log)"
echo "Release root: $RELEASE_ROOT"
echo "Launcher data folder: $XDG_DATA_HOME/LorvoTix"

dotnet run --no-build --project "$repo/EvneVio" -- "$@"
