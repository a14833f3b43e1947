#!/usr/bin/env bash
# Starts what the program needs on this machine, when it is not running yet: Icecast (Debian's
# icecast2, with stubs/icecast.xml) and the now-playing API stand-in (stubs/nowplaying_api.py).
# Installs the Debian packages that are missing first. Then runs the command given, if any, with
# SSL_CERT_FILE set to the system's CA certificates plus the stand-in's certificate.
#   bash services.sh [command ...]
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
# Shared by every checkout, as the services themselves are.
state=/tmp/mitador-services
mkdir -p "$state"

need=()
for pkg in icecast2 libmp3lame0 openssl ca-certificates python3; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() {
  for _ in $(seq 50); do up "$1" && return 0; sleep 0.2; done
  echo "services.sh: nothing answers on port $1" >&2; return 1
}

if ! up 8000; then
  install -d -o icecast2 -g icecast /var/log/icecast2
  icecast2 -b -c "$root/stubs/icecast.xml" >/dev/null
  wait_up 8000
fi
if ! up 8443; then
  nohup python3 "$root/stubs/nowplaying_api.py" 8443 "$state" >"$state/nowplaying_api.out" 2>&1 &
  wait_up 8443
fi

cat /etc/ssl/certs/ca-certificates.crt "$state/cert.pem" >"$state/ca-bundle.pem"
export SSL_CERT_FILE="$state/ca-bundle.pem"
export NOWPLAYING_RECORD="$state/nowplaying.log"
if [ $# -gt 0 ]; then
  exec "$@"
fi
