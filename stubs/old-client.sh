#!/bin/sh
# Lays out a stand-in old client: under $HOME its out-of-browser install and its isolated store
# with the given registration key and IDs, and in the working folder the stand-in launcher where
# the program looks for it under Mono (a folder "Microsoft Silverlight" and a link whose name holds
# the backslash).
# Usage: old-client.sh KEY COMPANY_ID LOCATION_ID TERMINAL_ID
set -e
[ $# -eq 4 ] || { echo "usage: $0 KEY COMPANY_ID LOCATION_ID TERMINAL_ID" >&2; exit 2; }
origin=https://register.vendor.example/ClientBin/Client.xap
app="$HOME/.local/share/Microsoft/Silverlight/OutOfBrowser/1234.register.vendor.example"
store="$HOME/.local/shareLow/Microsoft/Silverlight/is/old/client"
mkdir -p "$app" "$store/s" "Microsoft Silverlight"
printf 'OriginalSourceUri=%s\r\n' "$origin" | iconv -t UTF-16 > "$app/metadata"
printf '%s' "$origin" > "$store/id.dat"
printf '<Key>RegistrationKey</Key><Value i:type="d:string">%s</Value>' "$1" > "$store/s/__LocalSettings"
printf '{"Company":{"ID":%s},"Location":{"ID":%s},"Terminal":{"ID":%s}}' "$2" "$3" "$4" > "$store/s/Inc.Blagajna.Web.Client.Library.Settings.json"
cp "$(dirname "$0")/sllauncher" "Microsoft Silverlight/sllauncher.exe"
ln -sf "Microsoft Silverlight/sllauncher.exe" 'Microsoft Silverlight\sllauncher.exe'
