#!/usr/bin/env bash
# ./run.sh start: builds the Mandate page and the stand-ins in stubs/ and leaves them running, the page at
# http://127.0.0.1:8080/Mandate.aspx. ./run.sh test: the same, then runs the tests and stops what it started.
# Installs the Debian packages it needs first where they are missing.
set -eu
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
packages="mono-devel mono-fastcgi-server4 nginx-light libjs-jquery openssl curl"
if ! dpkg -s $packages >/dev/null 2>&1; then
  $sudo apt-get update
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi

stop() {
  if [ -f run/pids ]; then kill $(cat run/pids) 2>/dev/null || true; rm run/pids; sleep 1; fi
}
stop
if [ "${1:-start}" = test ]; then trap stop EXIT; fi
mkdir -p run

# The gateway's key pair, and its certificate in Mono's LocalMachine/My store under the serial in Web.config.
subject="CN=Mandate gateway stand-in"
serial=$(sed -n 's/.*key="public" value="\([^"]*\)".*/\1/p' src/Web.config)
for hash in $(certmgr -list -c -m My | awk -v s="Subject Name: *$subject\$" '$0 ~ s {f=1} f && /Unique Hash/ {print $3; f=0}'); do
  $sudo certmgr -del -c -m My "$hash" >/dev/null
done
openssl req -x509 -newkey rsa:2048 -nodes -keyout run/gateway.key -out run/gateway.cer -outform DER \
  -days 365 -subj "/$subject" -set_serial "0x$serial" 2>/dev/null
$sudo certmgr -add -c -m My run/gateway.cer >/dev/null

dotnet build src --nologo -v q
dotnet build stubs --nologo -v q -o run/stubs
dotnet run/stubs/Stubs.dll > run/stubs.log 2>&1 & echo $! >> run/pids
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 & echo $! >> run/pids
nginx -p "$PWD" -c nginx.conf -g 'daemon off;' > /dev/null 2>&1 & echo $! >> run/pids
timeout 120 bash -c 'until curl -so /dev/null 127.0.0.1:8081 && curl -sfo /dev/null 127.0.0.1:8080/Mandate.aspx; do sleep 1; done'

if [ "${1:-start}" = test ]; then
  dotnet test tests --nologo
else
  echo 'Mandate page at http://127.0.0.1:8080/Mandate.aspx; gateway log in run/stubs.log; stop with: kill $(cat run/pids)'
fi
