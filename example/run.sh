#!/usr/bin/env bash
# Starts the example the way a user would: installs first when there is no install yet (or
# starts MariaDB when it is not running), builds it and runs it under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ ! -f "${TV_DATA_DIR:-/var/lib/tvservices}/settings.xml" ]; then
  ./install.sh
elif ! mysqladmin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
dotnet build example -nologo -v q >/dev/null
MONO_IOMAP=all mono example/bin/Debug/net48/Example.exe
