#!/usr/bin/env bash
# Installs what a new machine lacks (Debian: Mono, PostgreSQL 15, nginx, fastcgi-mono-server4;
# NuGet and npm packages), builds the site into src/bin, copies the client libraries into
# src/Scripts and src/Css, and prepares the database (db/setup.sh). Then:
#   ./build.sh test    runs the tests
#   ./build.sh start   serves the site on http://127.0.0.1:$PORT/App/ (PORT defaults to 8080)
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
pkgs=""
for p in mono-complete postgresql nginx-light mono-fastcgi-server4; do
  dpkg -s "$p" >/dev/null 2>&1 || pkgs="$pkgs $p"
done
if [ -n "$pkgs" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $pkgs >/dev/null
fi
npm ci --no-audit --no-fund --silent
cp node_modules/jquery/dist/jquery.min.js src/Scripts/jquery-core.min.js
cp node_modules/jquery-ui/dist/jquery-ui.min.js src/Scripts/jquery-ui.min.js
theme=src/Css/JQueryUI/Blue-Effie
mkdir -p $theme
cp node_modules/jquery-ui/dist/themes/base/jquery-ui.css $theme/jquery-ui-official.custom.css
cp node_modules/jquery-ui/dist/themes/base/jquery-ui.min.css $theme/jquery-ui-official.custom.min.css
cp -r node_modules/jquery-ui/dist/themes/base/images $theme/
cat src/Scripts/jquery-core.min.js src/Scripts/jquery-ui.min.js src/Scripts/jquery.ui.custom.js > src/Scripts/script.js
dotnet build src/Site.csproj -nologo -v q
bash db/setup.sh

case "${1:-}" in
  test)
    dotnet test tests/Site.Tests/Site.Tests.csproj -nologo | tee /tmp/site-tests.log
    sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' /tmp/site-tests.log
    ;;
  start)
    port=${PORT:-8080}
    sed "s/@PORT@/$port/; s#@SITE@#$PWD/src#" nginx.conf > /tmp/site-nginx.conf
    nginx -c /tmp/site-nginx.conf
    echo "Serving http://127.0.0.1:$port/App/ (sign in as admin / admin123)"
    exec fastcgi-mono-server4 --applications=/App:"$PWD/src" --socket=tcp:127.0.0.1:9000 --printlog
    ;;
esac
