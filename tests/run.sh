#!/usr/bin/env bash
# Builds the program, then starts it under Mono as the store app does, each case in a fresh folder
# with its own HOME, and compares what it leaves behind.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/MelneLia.csproj" -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
exe=$root/src/bin/Debug/net48/MelneLia.exe
export MONO_IOMAP=all
passed=0 failed=0
json='{"ID":0,"CompanyID":7,"TerminalID":9,"LocationID":8,"RegistrationKey":"K-123","Error":null,"Warning":null,"IsConfirmed":false}'

# setup [client]: a fresh working folder, HOME and local cache folder; with "client", an old client.
setup() {
  cd "$(mktemp -d)" && mkdir home cache || exit 1
  export HOME=$PWD/home LOCAL_CACHE_FOLDER=$PWD/cache
  app=$HOME/.local/share/Microsoft/Silverlight/OutOfBrowser
  store=$HOME/.local/shareLow/Microsoft/Silverlight/is/old/client
  [ "${1:-}" != client ] || "$root/stubs/old-client.sh" K-123 7 8 9
}

# expect NAME ACTUAL EXPECTED
expect() {
  if [ "$2" = "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); printf 'FAIL: %s\n got: %s\n want: %s\n' "$1" "$2" "$3"; fi
}

setup client
echo '[{"ID":1}]' > "$store/s/Inc.Blagajna.Web.Client.Library.DirtyList.json"
echo '[{"ID":2}]' > "$store/s/Inc.Blagajna.Web.Client.Library.Invoices.json"
mono "$exe" migration-check
expect "check gives the registration and both warnings" "$(cat cache/migration-task.result)" "1|$json
Blagajna na staroj aplikaciji ima nesinkronizirane račune.
VAŽNO: nesinkronizirani računi NEĆE biti preneseni na ovu aplikaciju!
Zatvaranje blagajne na staroj aplikaciji nije obavljeno."

setup client
mono "$exe" migration-possiblecheck
expect "possible with an old client" "$(cat cache/migration-task.result)" "1"
setup
mono "$exe" migration-possiblecheck
expect "not possible without one" "$(cat cache/migration-task.result)" "0"

setup client
mono "$exe" migration-uninstallsl
expect "uninstall succeeds" "$(cat cache/migration-task.result)" "1"
expect "uninstall removes the install folder" "$(ls -A "$app")" ""

setup
printf '<PrintOptions xmlns="http://schemas.datacontract.org/2004/07/MelneLia"><Filename>receipt.bin</Filename></PrintOptions>' > cache/print-task.job
printf 'receipt' > cache/receipt.bin
mono "$exe"
expect "print reads and removes the job and writes a result" "$(ls cache)" "print-task.result
receipt.bin"
setup
mono "$exe" 2>/dev/null
expect "print without a job writes a failure result" "$(head -1 cache/print-task.result)" "1"

setup client
cp /bin/sleep sllauncher
./sllauncher 30 &
sleep 1
mono "$exe" migration-check
kill $! && wait $!
expect "check refuses while the old program runs" "$(cat cache/migration-task.result)" "0
Molimo ugasite stari ALLAVIK.HR program prije nastavka postupka nadogradnje."
printf '<Key>Other</Key><Value i:type="d:string">x</Value>' > "$store/s/__LocalSettings"
mono "$exe" migration-check
expect "check refuses without a registration key" "$(cat cache/migration-task.result)" "0
Nadogradnja nije moguća. Valjana instalacija stare aplikacije nije pronađena."

setup client
tr a-z A-Z < "$store/id.dat" > id.dat && mv id.dat "$store/id.dat"
echo '[]' > "$store/s/Inc.Blagajna.Web.Client.Library.DirtyList.json"
mono "$exe" migration-check
expect "store found whatever the case; no warnings for an empty dirty list and no invoices" "$(cat cache/migration-task.result)" "1|$json"

setup client
env -u LOCAL_CACHE_FOLDER mono "$exe" migration-possiblecheck
expect "without a package context the result goes to the working folder" "$(cat migration-task.result)" "1"
env -u LOCAL_CACHE_FOLDER mono "$exe" 2>/dev/null
expect "print without a package context fails and writes no result" "$? $(ls cache) $(ls *.result)" "1  migration-task.result"

setup
"$root/stubs/old-client.sh" K-123 7 8 9 && rm -r "$app"
mono "$exe" migration-uninstallsl
expect "uninstall with nothing installed" "$(cat cache/migration-task.result)" "0"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
