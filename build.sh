#!/usr/bin/env bash
# ./build.sh test : install what is missing, build the program, the stand-ins and the tests, run the tests under Xvfb.
# ./build.sh run  : build and start the program, paired with the stand-in emulator when no emulator is set yet.
# ./build.sh build: build only.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
OUT=$ROOT/src/bin/Debug
EMU=$ROOT/stubs/emulator/bin/emulator.exe
export MONO_IOMAP=all

install_missing() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-complete)
    command -v xvfb-run >/dev/null || missing+=(xvfb)
    command -v xauth >/dev/null || missing+=(xauth)
    ls /usr/lib/libgdiplus.so* >/dev/null 2>&1 || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || missing+=(libgdiplus)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

build() {
    # One build at a time in this tree.
    exec 9>"$ROOT/.build.lock"
    flock 9
    local rc=0
    dotnet build "$ROOT/stubs/emulator/emulator.csproj" -nologo -v q -clp:ErrorsOnly || rc=1
    dotnet build "$ROOT/src/IV_Play.csproj" -nologo -v q -clp:ErrorsOnly || rc=1
    if [ "${1:-}" = tests ] && [ $rc -eq 0 ]; then
        dotnet build "$ROOT/tests/IV_Play.Tests.csproj" -nologo -v q -clp:ErrorsOnly || rc=1
    fi
    flock -u 9
    return $rc
}

run_xvfb() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi
}

case "${1:-}" in
    build)
        build tests
        ;;
    test)
        install_missing
        build tests
        runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
        set +e
        xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" "$ROOT/tests/bin/Debug/IV_Play.Tests.dll" -parallel none -noshadow "${@:2}" 2>&1 | tee "$ROOT/tests/bin/last-run.txt"
        set -e
        summary=$(grep -aE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$ROOT/tests/bin/last-run.txt" | tail -1)
        total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
        errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
        failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
        skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
        total=${total:-0}; errors=${errors:-1}; failed=${failed:-0}; skipped=${skipped:-0}
        passed=$((total - failed - skipped))
        echo "$passed passed, $((failed + errors)) failed"
        [ "$total" -gt 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
        ;;
    run)
        install_missing
        build
        cfg=$OUT/IV-Play.cfg
        if ! grep -qs '^MAME_EXE=..*' "$cfg"; then
            echo "MAME_EXE=$EMU" >> "$cfg"
        fi
        run_xvfb mono "$OUT/IV_Play.exe"
        ;;
    *)
        echo "usage: ./build.sh test | run | build" >&2
        exit 2
        ;;
esac
