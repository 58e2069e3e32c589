#!/usr/bin/env bash
# JaltaLin on Debian under Mono, as root.
#   ./run.sh test                 build, then run the tests inside the project's network namespace
#   ./run.sh start [SelectedHost] build, then start the service (SelectedHost defaults to 127.0.0.1)
# Stop the service with: kill $(cat run/JaltaLin.lock)
set -euo pipefail
cd "$(dirname "$0")"
ns=jaltalin
run=$PWD/run
bin=$PWD/src/bin/Debug/net48

netns() {
  if ! ip netns list | grep -qw "$ns"; then
    ip netns add "$ns"
    ip -n "$ns" link set lo up
    ip -n "$ns" route add 224.0.0.0/4 dev lo
  fi
}

case "${1:-}" in
  test)
    dotnet build tests/JaltaLin.Tests
    netns
    ip netns exec "$ns" xvfb-run -a dotnet test tests/JaltaLin.Tests --no-build
    ;;
  start)
    dotnet build src
    netns
    mkdir -p "$run/registry" "$run/eventlog"
    # The client program that picks the network card writes this value on Windows.
    MONO_REGISTRY_PATH="$run/registry" csharp -e "using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Wow6432Node\TordavoSmartClientSelectedNetworkCard\")) key.SetValue(\"SelectedHost\", \"${2:-127.0.0.1}\");"
    rm -f "$run/JaltaLin.lock"
    ip netns exec "$ns" env MONO_REGISTRY_PATH="$run/registry" MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$run/eventlog" \
      xvfb-run -a mono-service --debug -d:"$bin" -l:"$run/JaltaLin.lock" "$bin/JaltaLin.exe" > "$run/service.out" 2>&1 &
    for _ in $(seq 50); do [ -s "$run/JaltaLin.lock" ] && break; sleep 0.2; done
    echo "started: pid $(cat "$run/JaltaLin.lock"); stop with: kill \$(cat run/JaltaLin.lock)"
    ;;
  *)
    sed -n '2,5p' "$0"
    exit 2
    ;;
esac
