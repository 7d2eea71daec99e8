#!/usr/bin/env bash
# Installs what the machine lacks, builds everything and runs every test:
# BlogModels, the NorreRo plugin in its host stand-in, the blog site through start.sh, the editor scripts in Chromium.
set -uo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")"
root="$(pwd)"

need=()
for p in mono-devel mono-fastcgi-server4 nginx libgdiplus libmono-system-web-mvc3.0-cil chromium; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || exit 1
fi
(cd 002_blog && npm ci --no-audit --no-fund >/dev/null) || exit 1

passed=0; failed=0; status=0
count() {  # runs a test command, then adds the counts its runner printed
  local log; log=$(mktemp)
  "$@" 2>&1 | tee "$log"; local rc=${PIPESTATUS[0]}
  local p f
  p=$( { grep -oE 'Passed: +[0-9]+' "$log" | grep -oE '[0-9]+'; grep -oE '^# pass [0-9]+' "$log" | grep -oE '[0-9]+'; } | awk '{s+=$1} END {print s+0}')
  f=$( { grep -oE 'Failed: +[0-9]+' "$log" | grep -oE '[0-9]+'; grep -oE '^# fail [0-9]+' "$log" | grep -oE '[0-9]+'; } | awk '{s+=$1} END {print s+0}')
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
  [ "$rc" -eq 0 ] || status=1
  rm -f "$log"
}

count dotnet test 001_BlogModels/tests -nologo
count dotnet test 002_blog/tests/Plugin.Tests -nologo

# The site, started fresh in a temporary folder on its own ports; stopped by process id.
tmp=$(mktemp -d)
export SITE_PORT=18088 SQL_PORT=11433 FCGI_PORT=19088 DEPLOY="$tmp/site" DATA="$tmp/data"
002_blog/start.sh > "$tmp/site.log" 2>&1 &
site=$!
for _ in $(seq 1 300); do grep -q '^blog site on' "$tmp/site.log" && break; kill -0 $site 2>/dev/null || break; sleep 1; done
if grep -q '^blog site on' "$tmp/site.log"; then
  SITE_URL="http://127.0.0.1:$SITE_PORT" SITE_DIR="$DEPLOY" SQL_SERVER="127.0.0.1,$SQL_PORT" count dotnet test 002_blog/tests/Site.Tests -nologo
else
  cat "$tmp/site.log"; echo "the site did not start"; status=1; failed=$((failed + 1))
fi
kill $site 2>/dev/null; wait $site 2>/dev/null

count node --test 002_blog/tests/editor/

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] || status=1
exit $status
