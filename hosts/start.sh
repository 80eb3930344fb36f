#!/usr/bin/env bash
# Starts, on 127.0.0.1 only, the hosts the program talks to: dovecot (IMAP 993 SSL / 143 STARTTLS, LMTP), postfix
# (SMTP 465 SSL / 587 STARTTLS, AUTH through dovecot, delivery by LMTP), dnsmasq (TXT records of posta.test), the
# Microsoft sign-in stand-in (stubs/accesso_microsoft.py), a local CA trusted by the system and by Mono, and seeded
# mailboxes. Run as root. Prints the environment a run needs; hosts/stop.sh stops them.
set -euo pipefail
QUI="$(cd "$(dirname "$0")/.." && pwd)"
STATO="${PRILERIX_HOSTS:-/var/tmp/prilerix-hosts}"
DOMINIO=posta.test
PORTA_LOGIN=8765
export DEBIAN_FRONTEND=noninteractive

need=""
for p in dovecot-imapd dovecot-lmtpd postfix dnsmasq-base openssl ca-certificates ca-certificates-mono python3 curl; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends $need >/dev/null
fi

bash "$QUI/hosts/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$STATO"
grep -q "imap.$DOMINIO" /etc/hosts || echo "127.0.0.1 $DOMINIO imap.$DOMINIO smtp.$DOMINIO login.$DOMINIO" >> /etc/hosts
# The servers the program knows for Microsoft addresses (outlook.com, hotmail.com...) are played here too.
MICROSOFT="outlook.office365.com smtp-mail.outlook.com"
grep -q "outlook.office365.com" /etc/hosts || echo "127.0.0.1 $MICROSOFT" >> /etc/hosts

# --- CA made once, trusted by the system and by Mono; a server certificate for the made-up and Microsoft names ---
if [ ! -f "$STATO/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PrileRix CA di prova" \
    -keyout "$STATO/ca.key" -out "$STATO/ca.crt" 2>/dev/null
fi
if ! grep -q "outlook" "$STATO/san.ext" 2>/dev/null; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=imap.$DOMINIO" -keyout "$STATO/server.key" -out "$STATO/server.csr" 2>/dev/null
  printf "subjectAltName=DNS:imap.%s,DNS:smtp.%s,DNS:%s,DNS:%s\nextendedKeyUsage=serverAuth\n" \
    "$DOMINIO" "$DOMINIO" "$DOMINIO" "${MICROSOFT// /,DNS:}" > "$STATO/san.ext"
  openssl x509 -req -in "$STATO/server.csr" -CA "$STATO/ca.crt" -CAkey "$STATO/ca.key" -CAcreateserial -days 3650 \
    -extfile "$STATO/san.ext" -out "$STATO/server.crt" 2>/dev/null
  chmod 644 "$STATO/server.key"
fi
if ! cmp -s "$STATO/ca.crt" /usr/local/share/ca-certificates/prilerix-ca.crt; then
  cp "$STATO/ca.crt" /usr/local/share/ca-certificates/prilerix-ca.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi

# --- DKIM key of the selector sel1 (1024 bit, so the record fits one TXT string) --------------------------------
[ -f "$STATO/dkim.key" ] || openssl genrsa -out "$STATO/dkim.key" 1024 2>/dev/null
DKIM_P="$(openssl rsa -in "$STATO/dkim.key" -pubout -outform DER 2>/dev/null | base64 -w0)"

# --- users (passwd-file) and mail ------------------------------------------------------------------------------
rm -rf "$STATO/mail" "$STATO/run"
mkdir -p "$STATO/mail" "$STATO/run/dovecot"
chown -R mail:mail "$STATO/mail"
: > "$STATO/utenti"
for u in anna bruno carla; do echo "$u@$DOMINIO:{PLAIN}password-$u" >> "$STATO/utenti"; done
chmod 644 "$STATO/utenti"

cat > "$STATO/dovecot-oauth2.conf.ext" <<EOF
introspection_mode = post
introspection_url = http://127.0.0.1:$PORTA_LOGIN/introspect
tokeninfo_url = http://127.0.0.1:$PORTA_LOGIN/introspect?token=
username_attribute = email
active_attribute = active
active_value = true
EOF

cat > "$STATO/dovecot.conf" <<EOF
protocols = imap lmtp
listen = 127.0.0.1
base_dir = $STATO/run/dovecot
state_dir = $STATO/run/dovecot
log_path = $STATO/dovecot.log
ssl = yes
ssl_cert = <$STATO/server.crt
ssl_key = <$STATO/server.key
disable_plaintext_auth = yes
auth_mechanisms = plain login xoauth2 oauthbearer
first_valid_uid = 8
mail_uid = mail
mail_gid = mail
mail_location = maildir:$STATO/mail/%d/%n
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $STATO/utenti
}
passdb {
  driver = oauth2
  mechanisms = xoauth2 oauthbearer
  args = $STATO/dovecot-oauth2.conf.ext
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$STATO/mail/%d/%n
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Drafts {
    special_use = \\Drafts
    auto = subscribe
  }
  mailbox Trash {
    special_use = \\Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \\Junk
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 143
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service lmtp {
  inet_listener lmtp {
    address = 127.0.0.1
    port = 24
  }
}
service auth {
  inet_listener {
    address = 127.0.0.1
    port = 12345
  }
}
protocol lmtp {
  postmaster_address = postmaster@$DOMINIO
}
EOF
dovecot -c "$STATO/dovecot.conf"

# --- postfix: loopback only, nothing leaves this machine ---------------------------------------------------------
[ -f /etc/postfix/main.cf ] || cp /usr/share/postfix/main.cf.debian /etc/postfix/main.cf
postconf -e "inet_interfaces = loopback-only" "inet_protocols = ipv4" "myhostname = smtp.$DOMINIO" "mydestination =" \
  "virtual_mailbox_domains = $DOMINIO" "virtual_transport = lmtp:inet:127.0.0.1:24" "default_transport = error:offline" \
  "relay_transport = error:offline" "smtpd_sasl_type = dovecot" "smtpd_sasl_path = inet:127.0.0.1:12345" \
  "smtpd_tls_cert_file = $STATO/server.crt" "smtpd_tls_key_file = $STATO/server.key" "smtpd_tls_security_level = may" \
  "smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination" "message_size_limit = 26214400" \
  "maillog_file = $STATO/postfix.log" "compatibility_level = 3.6"
postconf -M "submission/inet=submission inet n - n - - smtpd" "smtps/inet=smtps inet n - n - - smtpd" "smtp/inet=smtp inet n - n - - smtpd"
for servizio in submission smtps; do
  postconf -P "$servizio/inet/smtpd_sasl_auth_enable=yes" "$servizio/inet/smtpd_tls_auth_only=yes" \
    "$servizio/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject"
done
postconf -P "submission/inet/smtpd_tls_security_level=encrypt" "smtps/inet/smtpd_tls_wrappermode=yes"
[ -f /etc/mailname ] || echo "smtp.$DOMINIO" > /etc/mailname
newaliases 2>/dev/null || true
postfix start >/dev/null 2>&1 || postfix reload >/dev/null 2>&1

# --- DNS: TXT records of posta.test (SPF, DKIM, DMARC); the revoked domain has an empty DKIM key ----------------
# Any other name under .test does not exist (NXDOMAIN), as a public resolver answers for a real domain.
dnsmasq --no-resolv --no-hosts --listen-address=127.0.0.1 --bind-interfaces --port=53 --pid-file="$STATO/run/dnsmasq.pid" \
  --local=/test/ \
  --txt-record="$DOMINIO,v=spf1 ip4:127.0.0.1 -all" \
  --txt-record="sel1._domainkey.$DOMINIO,v=DKIM1; k=rsa; p=$DKIM_P" \
  --txt-record="_dmarc.$DOMINIO,v=DMARC1; p=reject" \
  --txt-record="revocato.test,v=spf1 ~all" \
  --txt-record="sel1._domainkey.revocato.test,v=DKIM1; k=rsa; p="

# --- Microsoft sign-in stand-in ----------------------------------------------------------------------------------
nohup python3 "$QUI/stubs/accesso_microsoft.py" "$PORTA_LOGIN" > "$STATO/accesso.log" 2>&1 &
echo $! > "$STATO/run/accesso.pid"

for porta in 993 143 465 587 53 $PORTA_LOGIN; do
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$porta) 2>/dev/null && break; sleep 0.2; done
done

# --- seeded messages in anna's INBOX ----------------------------------------------------------------------------
python3 "$QUI/hosts/semina.py" "$STATO/dkim.key" | while IFS= read -r -d '' file; do
  doveadm -c "$STATO/dovecot.conf" save -u "anna@$DOMINIO" < "$file"
done
rm -f "$STATO"/seme-*.eml

cat <<EOF
export PRILERIX_DNS=127.0.0.1
export PRILERIX_LOGIN_MS=http://127.0.0.1:$PORTA_LOGIN
export PATH="$QUI/stubs/bin:\$PATH"
EOF
