#!/usr/bin/env bash
# Stand-in for the monitoring centre's database host (stubs/Andromeda): starts PostgreSQL as the
# postgres user on 127.0.0.1:$ANDROMEDA_PG_PORT when nothing answers there, creates the database
# afresh from andromeda.sql, and writes Andromeda.ini and the Mono registry value InstallDir that
# point the programs at it.
set -euo pipefail
export PGOPTIONS="-c client_min_messages=warning"
here="$(cd "$(dirname "$0")" && pwd)"
port="${ANDROMEDA_PG_PORT:-54329}"
data="${ANDROMEDA_PG_DATA:-/tmp/cml-andromeda/pgdata}"
installDir="${ANDROMEDA_INSTALL_DIR:-/tmp/cml-andromeda/install}"
evManPort="${ANDROMEDA_EVMAN_PORT:-18500}"

if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
bin="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)"
as_postgres() { runuser -u postgres -- "$@"; }

mkdir -p "$data" "$installDir"
chown postgres "$data"
chmod 700 "$data"
if [ ! -f "$data/PG_VERSION" ]; then
    as_postgres "$bin/initdb" -D "$data" -A trust -U postgres -E UTF8 >/dev/null
fi
if ! "$bin/pg_isready" -q -h 127.0.0.1 -p "$port"; then
    # A server that was killed, not stopped, leaves its postmaster.pid, whose number a live process
    # may have taken since.
    rm -f "$data/postmaster.pid"
    as_postgres "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
        -o "-p $port -c listen_addresses=127.0.0.1 -k /tmp" start >/dev/null
fi

psql=(psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U postgres)
"${psql[@]}" -d postgres -c "DROP DATABASE IF EXISTS andromeda WITH (FORCE)" -c "CREATE DATABASE andromeda"
"${psql[@]}" -d andromeda -f "$here/andromeda.sql" >/dev/null

cat > "$installDir/Andromeda.ini" <<INI
[SQLServer]
Provider=PostgreSQL
ServerName=127.0.0.1,$port
CoreDSName=andromeda
UserName=postgres
UserPassword=postgres
NetworkLibrary=tcp

[Network Parameters]
Event Server Host=127.0.0.1
Event Server Port=$evManPort
Server Host=127.0.0.1
Server Port=10003
CML Master Key=CML_Protocol_Default_Crypt_Password
INI

home="${HOME:-$(getent passwd "$(id -u)" | cut -d: -f6)}"
reg="$home/.mono/registry/CurrentUser/software/quariro/andromeda"
mkdir -p "$reg"
printf '<values><value name="InstallDir" type="string">%s</value></values>\n' "$installDir" > "$reg/values.xml"

echo "Andromeda database on 127.0.0.1:$port, Andromeda.ini in $installDir"
