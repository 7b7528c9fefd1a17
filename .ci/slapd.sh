#!/bin/sh
# Starts OpenLDAP's slapd (Debian packages slapd + ldap-utils) as the directory for the AD user/role sync tests:
# 127.0.0.1:${LDAP_PORT:-3389}, suffix dc=lorlerex,dc=test, anonymous read, writes as
# cn=admin,dc=lorlerex,dc=test / secret. Data and config live in ${LDAP_DIR:-/tmp/slapd-lorlerex}, made anew
# on each call. Tests read the address from LORLEREX_LDAP (default 127.0.0.1:3389).
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${LDAP_PORT:-3389}
dir=${LDAP_DIR:-/tmp/slapd-lorlerex}
if [ -f "$dir/slapd.pid" ]; then kill "$(cat "$dir/slapd.pid")" 2>/dev/null || true; sleep 1; fi
rm -rf "$dir"
mkdir -p "$dir/data"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ldap/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $dir/slapd.pid
argsfile $dir/slapd.args
database mdb
maxsize 104857600
suffix "dc=lorlerex,dc=test"
rootdn "cn=admin,dc=lorlerex,dc=test"
rootpw secret
directory $dir/data
index objectClass eq
access to * by * read
CONF
slapadd -f "$dir/slapd.conf" -l "$here/ldap/base.ldif" >/dev/null
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in 1 2 3 4 5 6 7 8 9 10; do
  ldapsearch -x -H "ldap://127.0.0.1:$port/" -b dc=lorlerex,dc=test -s base dn >/dev/null 2>&1 && exit 0
  sleep 1
done
echo "slapd did not answer on 127.0.0.1:$port" >&2
exit 1
