#!/usr/bin/env bash
# Starts the stand-ins of SQL Server and of the directory service in the background, after the
# README's build, and writes __DBCS__/DBC.xml pointing at both when there is none.
# Usage: stubs/start.sh [OPERATIONS_FILE]    (default: stubs/operations.txt)
# Settings: OUT (the output folder, default out/), SQL_PORT (default 14330), DNS_PORT (default 8443).
# Logs: $OUT/sqlserver.log and $OUT/directory.log; stop both with: kill $(cat $OUT/*.pid)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$(cd "${OUT:-$here/../out}" && pwd)
sql_port=${SQL_PORT:-14330}
dns_port=${DNS_PORT:-8443}
operations=$(realpath "${1:-$here/operations.txt}")
export MONO_IOMAP=all

# The directory stand-in's certificate (CN localhost), for Mono's HttpListener on $dns_port,
# trusted by Mono's clients.
certs=~/.config/.mono/httplistener
mkdir -p "$certs"
if [ ! -f "$certs/localhost.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 3650 \
        -keyout "$certs/localhost.key" -out "$certs/localhost.pem" 2>/dev/null
    cert-sync --user "$certs/localhost.pem" >/dev/null
fi
openssl x509 -in "$certs/localhost.pem" -outform DER -out "$certs/$dns_port.cer"
openssl rsa -in "$certs/localhost.key" -outform PVK -pvk-none -out "$certs/$dns_port.pvk" 2>/dev/null

if [ ! -f "$out/__DBCS__/DBC.xml" ]; then
    mkdir -p "$out/__DBCS__"
    cat > "$out/__DBCS__/DBC.xml" <<DBC
<?xml version="1.0" encoding="utf-8"?>
<TDBCRec xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
  <Identifier>SITE-1</Identifier>
  <SourceIdent>SHOP-1</SourceIdent>
  <SourceType>WP</SourceType>
  <UserName>ibusiness</UserName>
  <Password>stand-in</Password>
  <ServerName>localhost,$sql_port</ServerName>
  <DataBaseName>shop</DataBaseName>
  <AdminEmail>admin@localhost</AdminEmail>
  <IISUrl>https://localhost:$dns_port/_mivivia_DNS.svc?DBC=DNS</IISUrl>
</TDBCRec>
DBC
fi

nohup mono "$out/SqlServerStandIn.exe" "$sql_port" "$out/standin.db" > "$out/sqlserver.log" 2>&1 &
echo $! > "$out/sqlserver.pid"
nohup mono "$out/DirectoryServiceStandIn.exe" "$dns_port" "$operations" > "$out/directory.log" 2>&1 &
echo $! > "$out/directory.pid"
for i in $(seq 100); do
    if grep -q listening "$out/sqlserver.log" && grep -q listening "$out/directory.log"; then exit 0; fi
    sleep 0.1
done
echo "The stand-ins did not start: see $out/sqlserver.log and $out/directory.log" >&2
exit 1
