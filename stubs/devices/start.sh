#!/bin/sh
# Stand-in devices for a try: TCP listeners that accept and close, for the Windows computer
# (127.0.0.3 ports 135, 445) and the printer (127.0.0.5 port 9100). `start.sh stop` ends them.
pidfile=${TMPDIR:-/tmp}/rosterscan-devices.pid
if [ "$1" = stop ]; then
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" && rm -f "$pidfile"
  exit 0
fi
python3 -c '
import select, socket, sys
ls = []
for a in sys.argv[1:]:
    host, port = a.split(":")
    s = socket.socket(); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind((host, int(port))); s.listen(16); ls.append(s)
while True:
    for s in select.select(ls, [], [])[0]: s.accept()[0].close()
' 127.0.0.3:135 127.0.0.3:445 127.0.0.5:9100 >/dev/null 2>"${pidfile%.pid}.log" &
echo $! > "$pidfile"
echo "export ROSTERSCAN_WMI_HOSTS=$(cd "$(dirname "$0")/../System.Management/hosts" && pwd)"
