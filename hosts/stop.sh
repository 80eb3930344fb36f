#!/usr/bin/env bash
# Stops the hosts that hosts/start.sh started.
STATO="${PRILERIX_HOSTS:-/var/tmp/prilerix-hosts}"
[ -f "$STATO/dovecot.conf" ] && doveadm -c "$STATO/dovecot.conf" stop 2>/dev/null
postfix stop 2>/dev/null
for servizio in dnsmasq accesso; do
  [ -f "$STATO/run/$servizio.pid" ] && kill "$(cat "$STATO/run/$servizio.pid")" 2>/dev/null
done
exit 0
