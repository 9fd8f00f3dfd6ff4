#!/usr/bin/env bash
# Builds everything and runs all tests. HostsService writes /etc/hosts on Linux, so the tests run
# in a private mount namespace with a throwaway copy of /etc bound over /etc: the machine's real
# hosts file is never touched.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ "${PRIVATE_ETC:-}" != 1 ]; then
  exec env PRIVATE_ETC=1 unshare -m --propagation private bash "$0" "$@"
fi
etc_copy=$(mktemp -d)
cp -a /etc/. "$etc_copy/"
mount --bind "$etc_copy" /etc
dotnet test EvneVio.sln "$@"
