#!/usr/bin/env bash
# Starts the local stand-ins for the servers the library talks to (for .ci/run, the tests and the
# example), each only if it is not already answering:
# - moto's S3 server over TLS at https://127.0.0.1:5055, in place of Amazon S3, with a self-signed
#   certificate that this machine and Mono trust, and the registry entry
#   HKLM\Software\DorbeVo\AWS\Regions\us-east-1, URL = 127.0.0.1:5055, that points the library at it;
#   a second one at https://127.0.0.1:5056 enforces credentials and so refuses every key (the tests'
#   refused connection);
# - aiosmtpd's SMTP server at 127.0.0.1:2525, storing each message under /tmp/qualabex-mail/new/.
# The listing client needs AWS_ENDPOINT_URL_S3=https://127.0.0.1:5055 in the environment as well.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
# One certificate for the machine, shared by every checkout, so a running stand-in stays trusted.
state=/var/tmp/qualabex-standins
mkdir -p "$state"

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$state/key.pem" -out "$state/cert.pem" -days 30 \
    -subj /CN=127.0.0.1 -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1" 2>/dev/null
fi
if ! cmp -s "$state/cert.pem" /usr/local/share/ca-certificates/qualabex-standin.crt; then
  cp "$state/cert.pem" /usr/local/share/ca-certificates/qualabex-standin.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi

region=/etc/mono/registry/LocalMachine/software/dorbevo/aws/regions/us-east-1
mkdir -p "$region"
echo '<values><value name="URL" type="string">127.0.0.1:5055</value></values>' > "$region/values.xml"

python=python3
$python -c "import moto.server" 2>/dev/null || python=/usr/bin/python3
if ! answers 5055; then
  $python -c "import moto.server" 2>/dev/null || python=/usr/bin/python3
  nohup $python "$here/s3_standin.py" -H 127.0.0.1 -p 5055 -c "$state/cert.pem" -k "$state/key.pem" >"$state/moto.log" 2>&1 &
fi
if ! answers 5056; then
  INITIAL_NO_AUTH_ACTION_COUNT=0 nohup $python "$here/s3_standin.py" -H 127.0.0.1 -p 5056 -c "$state/cert.pem" -k "$state/key.pem" >"$state/moto-refusing.log" 2>&1 &
fi
if ! answers 2525; then
  rm -rf /tmp/qualabex-mail
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/qualabex-mail >"$state/smtp.log" 2>&1 &
fi
for i in $(seq 1 60); do
  answers 5055 && answers 5056 && answers 2525 && exit 0
  sleep 0.5
done
echo "a stand-in did not start: see $state/moto.log and $state/smtp.log" >&2
exit 1
