#!/bin/bash
# Builds the installer and daemon stand-ins, makes and trusts the store's self-signed certificate,
# and starts the download API and Sentry store stand-ins at the addresses in src/settings.json.
set -e
cd "$(dirname "$0")"
mkdir -p run
setting() { python3 -c "import json,sys; print(json.load(open('../src/settings.json'))[sys.argv[1]])" "$1"; }
api=$(setting ApiBaseUrl)
dsn=$(setting SentryDsn)
mcs -out:run/csdaemon.exe csdaemon.cs
head -c 65536 /dev/urandom > run/app.bin
mcs -out:run/SolsaVikInstaller.exe -resource:run/csdaemon.exe,csdaemon.exe -resource:run/app.bin,app.bin Setup.cs
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 \
  -addext subjectAltName=IP:127.0.0.1 -keyout run/key.pem -out run/cert.pem 2>/dev/null
cp run/cert.pem /usr/local/share/ca-certificates/tornetor-sentry-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
: > run/events.jsonl
python3 download_api.py "$api" run/SolsaVikInstaller.exe > run/download_api.log 2>&1 & echo $! > run/pids
python3 sentry_store.py "$dsn" run/cert.pem run/key.pem run/events.jsonl > run/sentry_store.log 2>&1 & echo $! >> run/pids
for port in $(python3 -c "from urllib.parse import urlparse as u; print(u('$api').port, u('$dsn').port)"); do
  for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
