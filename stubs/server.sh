#!/usr/bin/env bash
# Stands in for the update server: builds the launcher stand-in, packs release/PrileVanAutoUpdate-main
# with it into main.zip, puts that release's version.txt and exe.txt beside it under modautoupdate/
# and serves that folder on 127.0.0.1 at the port given. Usage: stubs/server.sh PORT
set -e
cd "$(dirname "$0")"
dotnet build PrileVan.csproj -o bin/launcher >&2
rm -rf bin/pack bin/www
mkdir -p bin/pack bin/www/modautoupdate
cp -r release/PrileVanAutoUpdate-main bin/pack/
cp bin/launcher/PrileVan.exe bin/pack/PrileVanAutoUpdate-main/
(cd bin/pack && python3 -m zipfile -c ../www/modautoupdate/main.zip PrileVanAutoUpdate-main)
cp release/PrileVanAutoUpdate-main/version.txt release/PrileVanAutoUpdate-main/exe.txt bin/www/modautoupdate/
exec python3 -m http.server --bind 127.0.0.1 --directory bin/www "$1"
