#!/usr/bin/env bash
# Installs, builds, tests and starts the programs and the stand-ins under Mono (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
export LD_LIBRARY_PATH="$PWD/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
export BRIVINIA_SERVER="${BRIVINIA_SERVER:-127.0.0.1:7070}"
command="${1:-}"; shift || true
case "$command" in
  install)
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel libmono-system-windows-forms4.0-cil \
      libmono-system-net-http4.0-cil libgdiplus xvfb openbox gcc libx11-dev ;;
  build)
    gcc -shared -fPIC -O2 -o stubs/win32/libuser32.so stubs/win32/user32.c -lX11
    gcc -shared -fPIC -O2 -o stubs/win32/libkernel32.so stubs/win32/kernel32.c
    for project in src support tests stubs/relay stubs/updates; do dotnet build "$project" -nologo -v q; done ;;
  test)
    log=$(mktemp)
    status=0
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/tests.dll \
      -noappdomain -parallel none 2>&1 | tee "$log" || status=$?
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
      { read -r total errors failed skipped && echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
    exit $status ;;
  client) exec mono src/bin/Debug/net48/remote.exe "$@" ;;
  support) exec mono support/bin/Debug/net48/suporte.exe "$@" ;;
  relay) exec dotnet stubs/relay/bin/Debug/net10.0/relay.dll "${@:-${BRIVINIA_SERVER##*:}}" ;;
  updates) exec dotnet stubs/updates/bin/Debug/net10.0/updates.dll "$@" ;;
  *) echo "usage: ./run.sh install|build|test|client|support|relay [port]|updates PORT FILE..." >&2; exit 2 ;;
esac
