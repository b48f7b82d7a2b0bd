# Sets up this machine as the host of the update server's database for the DB maintenance job, in
# the folder given as its argument (nothing goes to /etc): a real MIT Kerberos KDC on 127.0.0.1
# (Debian's krb5-kdc) with the realm WSUS.TEST, the user wsusadmin and the principal
# MSSQLSvc/localhost:14330, a ticket for that user, the registry value SqlServerName =
# localhost,14330, and the SQL Server stand-in (stubs/SqlServer), which appends every batch it
# receives to <folder>/batches.sql. Source it, so that the variables the program needs stay set:
#   . stubs/sqlhost.sh <folder>
# It exports KRB5_CONFIG, KRB5_KDC_PROFILE, KRB5CCNAME and MONO_REGISTRY_PATH. stop_sqlhost ends
# the KDC and the stand-in; sql_server_name VALUE sets the registry value.

sqlhost=$(mkdir -p "$1" && cd "$1" && pwd) || return 1
sqlhost_stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export KRB5_CONFIG=$sqlhost/krb5.conf KRB5_KDC_PROFILE=$sqlhost/kdc.conf KRB5CCNAME=FILE:$sqlhost/ccache
export MONO_REGISTRY_PATH=$sqlhost/registry

stop_sqlhost() {
  local pid
  for pid in "$sqlhost/kdc.pid" "$sqlhost/sqlserver.pid"; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"
  done
}

sql_server_name() {
  local key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/update services/server/setup"
  mkdir -p "$key"
  echo "<values><value name=\"SqlServerName\" type=\"string\">$1</value></values>" > "$key/values.xml"
}

stop_sqlhost
rm -f "$sqlhost"/principal* "$sqlhost"/stash "$sqlhost"/ccache
cat > "$KRB5_CONFIG" <<CONF
[libdefaults]
    default_realm = WSUS.TEST
    dns_lookup_kdc = false
    rdns = false
[realms]
    WSUS.TEST = {
        kdc = 127.0.0.1:18888
    }
CONF
cat > "$KRB5_KDC_PROFILE" <<CONF
[kdcdefaults]
    kdc_listen = 127.0.0.1:18888
    kdc_tcp_listen = 127.0.0.1:18888
[realms]
    WSUS.TEST = {
        database_name = $sqlhost/principal
        key_stash_file = $sqlhost/stash
    }
CONF
{
  kdb5_util create -s -r WSUS.TEST -P wsus-master-password &&
  kadmin.local -q "addprinc -pw wsus-password wsusadmin" &&
  kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:14330" &&
  krb5kdc -P "$sqlhost/kdc.pid" &&
  echo wsus-password | kinit wsusadmin &&
  dotnet build "$sqlhost_stubs/SqlServer" -c Release -nologo -v q
} > "$sqlhost/setup.log" 2>&1 || { cat "$sqlhost/setup.log"; return 1; }
sql_server_name localhost,14330
mono "$sqlhost_stubs/SqlServer/bin/Release/net48/SqlServer.exe" "$sqlhost/batches.sql" > "$sqlhost/sqlserver.log" 2>&1 &
echo $! > "$sqlhost/sqlserver.pid"
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
