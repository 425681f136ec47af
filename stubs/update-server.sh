#!/usr/bin/env bash
# Stand-in for the MonsterStorage download server behind updateUrl: builds an update package for
# VERSION, writes update.json for it (sha256 computed from the zip served) and serves both on
# http://127.0.0.1:PORT/ until stopped.
# Usage: stubs/update-server.sh VERSION [PORT, default 8080]
set -euo pipefail
version=${1:?usage: stubs/update-server.sh VERSION [PORT]}
port=${2:-8080}
here=$(cd "$(dirname "$0")" && pwd)
site=$(mktemp -d)
package="$site/package"
zip="MonsterStorageKeeper-v$version.zip"

mkdir -p "$package/.MonsterStorage/app/windows/current"
echo "MonsterStorage Keeper $version (stand-in for the Windows app)" > "$package/.MonsterStorage/app/windows/current/MonsterStorageKeeper.exe"
updater="$here/../src/bin/Debug/net48/Updater.exe"
if [[ -f $updater ]]; then
  mkdir -p "$package/.MonsterStorage/updater/windows"
  cp "$updater" "$package/.MonsterStorage/updater/windows/Updater.exe"
fi
(cd "$package" && python3 -m zipfile -c "$site/$zip" .MonsterStorage)
rm -rf "$package"

sha256=$(sha256sum "$site/$zip" | cut -d' ' -f1)
cat > "$site/update.json" <<JSON
{
  "appId": "monsterstorage-keeper",
  "version": "$version",
  "packageUrl": "$zip",
  "sha256": "$sha256",
  "releaseNotes": "MonsterStorage Keeper $version: update served by stubs/update-server.sh."
}
JSON

echo "serving $site/update.json and $zip on http://127.0.0.1:$port/"
cd "$site"
exec python3 -m http.server "$port" --bind 127.0.0.1
