#!/usr/bin/env bash
# Runs CMD beside the stand-in radio (see README): a pseudo-terminal pair made by socat, the
# stand-in serving one end with the image $RADIO_IMAGE (a blank one when unset), and CMD given the
# other end as RADIO_PORT. Usage: bash stubs/radio.sh CMD...
set -u
here=$(cd "$(dirname "$0")" && pwd)
radio="$here/Radio/bin/Release/net48/Radio.exe"
[ -f "$here/ptymodem.so" ] || gcc -shared -fPIC -o "$here/ptymodem.so" "$here/ptymodem.c" -ldl || exit 1
[ -f "$radio" ] || dotnet build -c Release "$here/Radio/Radio.csproj" >&2 || exit 1
dir=$(mktemp -d)
socat pty,raw,echo=0,ignoreeof,link="$dir/radio" pty,raw,echo=0,ignoreeof,link="$dir/port" &
socat_pid=$!
until [ -e "$dir/radio" ] && [ -e "$dir/port" ]; do sleep 0.1; done
export RADIO_PORT="$dir/port" RADIO_IMAGE="${RADIO_IMAGE:-$dir/image.bin}" LD_PRELOAD="$here/ptymodem.so"
mono "$radio" "$dir/radio" "$RADIO_IMAGE" &
radio_pid=$!
echo "port: $RADIO_PORT"
"$@"
status=$?
kill "$radio_pid" "$socat_pid"
exit $status
