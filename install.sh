#!/usr/bin/env bash
# Does what the Windows installer did: the channel database, the registry values and the data
# folder. Settings come from the environment:
#   TV_DATA_DIR   data folder (settings.xml, logs/, Recordings/, broadcast.xml)   /var/lib/tvservices
#   TV_DB_NAME    MariaDB database and user                                      tvservices
#   TV_EXTEND_URL the remote channel server (stubs/extend)                       http://127.0.0.1:8089
#   MONO_REGISTRY_PATH  where Mono keeps the registry (unset: Mono's default)
# An existing database is dropped and made anew. The apt packages it lacks are installed first.
set -euo pipefail
need=""
for p in mono-complete xvfb mariadb-server gcc; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
here=$(cd "$(dirname "$0")" && pwd)
data=${TV_DATA_DIR:-/var/lib/tvservices}
db=${TV_DB_NAME:-tvservices}
extend=${TV_EXTEND_URL:-http://127.0.0.1:8089}

if ! mysqladmin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null 2>&1 || { mysqld_safe >/dev/null 2>&1 & }
  for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql <<SQL
DROP DATABASE IF EXISTS \`$db\`;
CREATE DATABASE \`$db\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$db'@'localhost' IDENTIFIED BY '$db';
GRANT ALL ON \`$db\`.* TO '$db'@'localhost';
SQL
mysql "$db" < "$here/TVServices.Core/install/schema.sql"

mkdir -p "$data/logs" "$data/Recordings"
sed -e "s|RECORDING_DIRECTORY|$data/Recordings|" -e "s|EXTEND_URL|$extend|" \
  "$here/TVServices.Core/install/settings.xml" > "$data/settings.xml"
cp "$here/stubs/TVServices.MultiMedia/broadcast.xml" "$data/broadcast.xml"

reg=$(mktemp --suffix=.cs)
cat > "$reg" <<CS
var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\\Norrinix\\WinTV7");
k.SetValue("DataDirectory", "$data");
k.Close();
k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\\ODBC\\ODBC.ini\\PRIVITIA_mdb");
k.SetValue("DBQ", "$db");
k.SetValue("ProviderFactory", "MySqlConnector.MySqlConnectorFactory");
k.SetValue("ConnectionString", "Server=localhost;Database=$db;User ID=$db;Password=$db");
k.Close();
CS
csharp "$reg"
rm -f "$reg"
echo "installed: database $db, data folder $data"
