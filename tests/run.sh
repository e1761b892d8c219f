#!/usr/bin/env bash
# Runs the updater as the README starts it, against the stub server in Xvfb, one case a job;
# each case has its own HOME (the installed app) and TMPDIR. Prints "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q || exit 1
export DISPLAY=:99 MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & xvfb=$!
stubs/server.sh 8765 >/dev/null 2>&1 & server=$!
trap 'kill $xvfb $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; do kill -0 $server || exit 1; sleep 1; done
work=$(mktemp -d)
server_up=http://127.0.0.1:8765/modautoupdate/ server_down=http://127.0.0.1:9/modautoupdate/
# a server that offers version 2 and has no main.zip
server_no_zip=http://127.0.0.1:8765/no_zip/; mkdir -p stubs/bin/www/no_zip; echo 2 > stubs/bin/www/no_zip/version.txt

# install VERSION: a case's installed app, with the launcher stand-in, exe.txt and a file of its own
install() {
    export HOME=$work/$case TMPDIR=$work/$case/tmp PRILEVAN_UPDATE_URL=$server_up
    app=$HOME/.config/prilevan/app out=$work/$case/out
    mkdir -p "$app" "$TMPDIR"
    cp stubs/bin/launcher/PrileVan.exe "$app/"
    printf '\\app\\PrileVan.exe' > "$app/exe.txt"
    printf "$1" > "$app/version.txt"
    echo old > "$app/old.dat"
}
start() { mono src/bin/Debug/net48/PrileVanAutoUpdate.exe "$@" > "$out" 2>&1 & pid=$!; }
# answer KEYS: on the dialog, Return takes the first button, Tab moves to the next; waits for it to close
answer() {
    local w; w=$(timeout 30 xdotool search --sync --onlyvisible --name "PrileVan AutoUpdate" | head -1) || return 1
    sleep 1; xdotool windowfocus --sync "$w" key "$@" || return 1
    for i in $(seq 20); do xdotool getwindowname "$w" >/dev/null 2>&1 || return 0; sleep 0.5; done; return 1
}
# finished: the updater ended without waiting on a question
finished() {
    for i in $(seq 60); do kill -0 $pid 2>/dev/null || return 0; sleep 0.5; done
    kill $pid; return 1
}
printed() { for i in $(seq 20); do grep -qF -- "$1" "$out" && return 0; sleep 0.5; done; return 1; }
launched() { printed "PrileVan launcher started"; }
installed() {
    [ "$(cat "$app/version.txt")" = 2 ] && [ -f "$app/PrileVan.exe" ] && [ ! -e "$app/old.dat" ] &&
    [ ! -e "$app/extra" ] && [ ! -e "$app/PrileVanAutoUpdate-main" ] && [ ! -e "$app/update.zip" ]
}
kept() { [ "$(cat "$app/version.txt")" = 1 ] && [ -f "$app/PrileVan.exe" ] && [ -f "$app/old.dat" ]; }
report_printed() { local r; r=$(ls "$TMPDIR"/*_prilevanautoupdate.error) && printed "$(head -1 "$r")"; }

update_on_consent() { install 1; start; answer Return && finished && installed && launched; }
update_declined() { install 1; start; answer Tab Return && finished && launched && kept; }
up_to_date() { install 2; start; finished && launched && [ -f "$app/old.dat" ]; }
forced_update() {
    install 5; cp /bin/sleep "$work/PrileVan"; "$work/PrileVan" 20 & local running=$!
    start force; finished && installed && launched && { wait $running; [ $? = 137 ]; }
}
server_exe_txt_when_local_missing() { install 2; rm "$app/exe.txt"; start; finished && launched; }
failure_abort_prints_report() { install 1; PRILEVAN_UPDATE_URL=$server_down; start; answer Return && finished && report_printed; }
failed_download_keeps_app_ignore_starts_launcher() {
    install 1; PRILEVAN_UPDATE_URL=$server_no_zip; start; answer Return && answer Tab Tab Return && finished && launched && kept
}
forced_failure_keeps_app_abort_prints_report() {
    install 1; PRILEVAN_UPDATE_URL=$server_down; start force; answer Return && finished && report_printed && kept
}

pass=0 fail=0
for case in update_on_consent update_declined up_to_date forced_update server_exe_txt_when_local_missing \
            failure_abort_prints_report failed_download_keeps_app_ignore_starts_launcher \
            forced_failure_keeps_app_abort_prints_report; do
    if ( $case ); then pass=$((pass + 1)); echo "ok $case"; else fail=$((fail + 1)); echo "FAILED $case"; fi
done
rm -rf "$work"
echo "$pass passed, $fail failed"
[ $fail = 0 ]
