#!/usr/bin/env bash
# Builds WSUS_Cleanup_CL.exe and runs each of its jobs under mono, each in a new temporary working
# directory that holds a copy of the example server state and service file (stubs/example/).
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/WSUS_Cleanup_CL.csproj" -c Release -nologo -v q || exit 1
exe=$root/src/bin/Release/net48/WSUS_Cleanup_CL.exe
work=$(mktemp -d)
. "$root/stubs/sqlhost.sh" "$work/sqlhost" || exit 1
trap 'stop_sqlhost; rm -rf "$work"' EXIT
failures=0

# new NAME: a fresh working directory for the test NAME
new() {
  name=$1 dir=$(mktemp -d -p "$work")
  cp "$root"/stubs/example/* "$dir"
  echo "computer PC-NEW lastcontact=$(date +%F)" >> "$dir/localhost.wsus"
}
# run ARGS...: runs the tool in the working directory, standard input from the caller
run() {
  (cd "$dir" && MONO_EVENTLOG_TYPE=local:$dir/events timeout 60 mono "$exe" "$@") > "$dir/output" 2>&1
  cat "$dir"/events/Application/*.log > "$dir/events.txt" 2>/dev/null
}
fail() {
  echo "FAIL $name: $*"
  failures=$((failures + 1))
}
# has FILE TEXT... / lacks FILE TEXT...: every TEXT is (is not) a line, or part of one, in FILE
has() {
  local file=$1; shift
  for text; do grep -qF -- "$text" "$dir/$file" 2>/dev/null || fail "$file lacks '$text'"; done
}
lacks() {
  local file=$1; shift
  for text; do ! grep -qF -- "$text" "$dir/$file" 2>/dev/null || fail "$file has '$text'"; done
}

new "help with too few arguments"
run localhost f
has output "Help menu." "WSUS_Cleanup_CL.exe SomeServer t 8530 all" "WSUS_Cleanup_CL.exe SomeServer f 80 computers superseded"
new "help with ? after the server name, before connecting"
rm "$dir/localhost.wsus"
run localhost f 8530 superseded ?
has output "Help menu." "Using Port: 8530"
lacks output "Could Not Connect"

new "command-line run of chosen tasks"
run localhost f 8530 superseded computers files
counts=("1572864byte(s) removed" "0 expired update(s)" "2 computer(s) were removed" "0 obsolete update(s)"
  "2 superseded update(s) were declined" "0 Unneeded revision(s)")
has cleanup_history.txt "${counts[@]}" "WSUS Cleanup Finished."
has events.txt "InstanceID: 996" "Source: WSUS Cleanup" "${counts[@]}"
has localhost.wsus "update KB5001 superseded declined" "update KB5004 expired" "update KB5007 revisions=2" "computer PC-NEW" "file 40/40B7.cab"
lacks localhost.wsus "PC-OLD1" "PC-OLD2" "3FA1.cab" "3FA2.cab"
has wsusservice.service "Running"
lacks output "was not found"

new "interactive run of every task, service already stopped, no DB_maint.sql"
echo Stopped > "$dir/wsusservice.service"
printf 'localhost\nn\n8530\n' | run
has cleanup_history.txt "1572864byte(s) removed" "1 expired update(s)" "2 computer(s) were removed" "3 obsolete update(s)" \
  "2 superseded update(s) were declined" "5 Unneeded revision(s)" "DB_maint.sql) was not found" "WSUS Cleanup Finished."
has output "Ok, stopped" "The wsusservice is now Running" "DB_maint.sql) was not found" "Done."
lacks localhost.wsus "KB5004" "KB5005" "KB5006" "revisions="

new "bad SSL word"
run localhost x 8530 all
has output "Not a valid SSL option.  Use 't' or 'f'."
new "non-integer port"
run localhost f 85x30 all
has output "The third parameter is not a integer!"
new "non-digit port typed interactively"
printf 'localhost\ny\neighty\n' | run
has output "Input string is not a sequence of digits."
lacks output "Could Not Connect" "Stopping"

new "server that cannot be reached: no server state"
rm "$dir/localhost.wsus"
run localhost f 8530 all
has cleanup_history.txt "Could Not Connect to the WSUS server!"
has events.txt "InstanceID: 886" "Could Not Connect to the WSUS server!"
lacks output "Stopping the wsusservice"
has wsusservice.service "Running"
new "server that cannot be reached: wrong port"
run localhost f 80 all
has cleanup_history.txt "Could Not Connect to the WSUS server!"
lacks output "Stopping the wsusservice"

new "service that cannot be stopped"
echo "Running unstoppable" > "$dir/wsusservice.service"
run localhost f 8530 all
has cleanup_history.txt "Could not stop the wsusservice!"
has events.txt "InstanceID: 886" "Could not stop the wsusservice!"
lacks localhost.wsus "KB5001 superseded declined"
new "service that is not installed"
rm "$dir/wsusservice.service"
run localhost f 8530 all
has cleanup_history.txt "Could not stop the wsusservice!"
has events.txt "InstanceID: 886" "Could not stop the wsusservice!"

new "DB maintenance through full SQL"
cp "$root/src/DB_maint.sql" "$dir"
run localhost f 8530 DB
cmp -s "$sqlhost/batches.sql" "$root/src/DB_maint.sql" || fail "the SQL Server stand-in did not receive DB_maint.sql as it is"
has output "SQL server name is: localhost,14330" "Using full SQL"
has cleanup_history.txt "Running the SQL maintenance script now..." "WSUS Cleanup Finished."

new "DB maintenance through the Windows Internal Database"
cp "$root/src/DB_maint.sql" "$dir"
sql_server_name "$(hostname)\\MICROSOFT##SSEE"
run localhost f 8530 DB
has output "Using the Windows Internal Database" "The name of a pipe on this platform"
has cleanup_history.txt "Running the SQL maintenance script now..." "The name of a pipe on this platform"
lacks cleanup_history.txt "WSUS Cleanup Finished."

echo "$failures failure(s)"
[ "$failures" -eq 0 ]
