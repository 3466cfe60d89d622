#!/bin/sh
# Stand-in for an office printer's SNMP agent: Debian's snmpd with snmpd.conf only, on
# udp:127.0.0.5:161. Run as root. "start.sh" starts it, "start.sh stop" stops it.
cd "$(dirname "$0")"
pid=/tmp/rosterscan-snmpd.pid
[ -f $pid ] && kill "$(cat $pid)" 2>/dev/null && sleep 0.3
rm -f $pid
[ "$1" = stop ] && exit 0
# -C: no default config files, so nothing else is bound.
snmpd -C -c "$PWD/snmpd.conf" -m "" -Lf /tmp/rosterscan-snmpd.log -p $pid || exit 1
for i in 1 2 3 4 5 6 7 8 9 10; do
  snmpget -v2c -c public-print -t 0.5 -r 0 127.0.0.5 1.3.6.1.2.1.1.5.0 >/dev/null 2>&1 && exit 0
  sleep 0.3
done
echo "snmpd did not answer on 127.0.0.5:161; see /tmp/rosterscan-snmpd.log" >&2; exit 1
