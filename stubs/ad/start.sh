#!/bin/sh
# Stand-in for Active Directory: a throw-away Debian slapd serving DC=localhost (domain
# "localhost") on ldap://127.0.0.1:389 with computer.schema and computers.ldif, anonymous read.
# Run as root. "start.sh" starts it, "start.sh stop" stops it.
cd "$(dirname "$0")"
dir=/tmp/rosterscan-ad
[ -f $dir/slapd.pid ] && kill "$(cat $dir/slapd.pid)" 2>/dev/null && sleep 0.5
rm -rf $dir
[ "$1" = stop ] && exit 0
# The packaged slapd, started when the package installs, holds port 389.
service slapd stop >/dev/null 2>&1
mkdir -p $dir/db
cat > $dir/slapd.conf <<END
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include $PWD/computer.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "DC=localhost"
directory $dir/db
END
slapadd -q -f $dir/slapd.conf -l computers.ldif || exit 1
slapd -f $dir/slapd.conf -h ldap://127.0.0.1:389/ || exit 1
for i in 1 2 3 4 5 6 7 8 9 10; do
  ldapsearch -x -H ldap://127.0.0.1 -b DC=localhost -s base >/dev/null 2>&1 && exit 0
  sleep 0.3
done
echo "slapd did not answer on 127.0.0.1:389" >&2; exit 1
