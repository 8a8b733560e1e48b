#!/usr/bin/env bash
# Starts the stand-in SRU server (Zebra from Debian's packages, configured in this folder as a
# catalogue's SRU server): indexes records.xml anew and runs zebrasrv in the background on
# http://127.0.0.1:8210/Default. `bash start.sh stop` stops it.
set -eu
cd "$(dirname "$0")"
if [ -f db/zebrasrv.pid ]; then kill "$(cat db/zebrasrv.pid)" 2>/dev/null || true; rm -f db/zebrasrv.pid; fi
[ "${1:-}" = stop ] && exit 0
rm -rf db && mkdir db
zebraidx -c zebra.cfg -l db/zebraidx.log update records.xml
zebrasrv -f yazgfs.xml -l db/zebrasrv.log -p db/zebrasrv.pid -D
for _ in $(seq 50); do (: <>/dev/tcp/127.0.0.1/8210) 2>/dev/null && exit 0; sleep 0.1; done
echo "zebrasrv did not start; see stubs/sru-server/db/zebrasrv.log" >&2; exit 1
