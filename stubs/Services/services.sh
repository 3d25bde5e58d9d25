#!/usr/bin/env bash
# Starts the stand-in services at https://localhost:5443 with a localhost certificate, made with openssl when
# missing (in .local/, which git ignores). Sourced by test.sh and run.sh for start_services and stop_services, which
# also export SSL_CERT_FILE so that the processes calling the services trust that certificate. Run directly, it
# builds the services and runs them in the foreground until Ctrl+C.

SERVICES_ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
SERVICES_URL="https://localhost:5443"
LOCAL_DIR="$SERVICES_ROOT/.local"

make_certificate() {
  if [ -s "$LOCAL_DIR/localhost.crt" ] && [ -s "$LOCAL_DIR/localhost.key" ]; then
    return
  fi
  mkdir -p "$LOCAL_DIR"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$LOCAL_DIR/localhost.key" -out "$LOCAL_DIR/localhost.crt" 2>/dev/null
}

SERVICES_COMMAND=(dotnet "$SERVICES_ROOT/stubs/Services/bin/Debug/net10.0/StandInServices.dll" --urls "$SERVICES_URL"
  --contentRoot "$SERVICES_ROOT/stubs/Services"
  --Kestrel:Certificates:Default:Path="$LOCAL_DIR/localhost.crt"
  --Kestrel:Certificates:Default:KeyPath="$LOCAL_DIR/localhost.key")

# Starts the built services in the background and waits until they answer.
start_services() {
  make_certificate
  export SSL_CERT_FILE="$LOCAL_DIR/localhost.crt"
  "${SERVICES_COMMAND[@]}" >"$LOCAL_DIR/services.log" 2>&1 &
  SERVICES_PID=$!
  if ! python3 - "$SERVICES_URL/myaccount/.well-known/openid-configuration" "$SSL_CERT_FILE" <<'PY'
import ssl, sys, time, urllib.request
context = ssl.create_default_context(cafile=sys.argv[2])
for _ in range(120):
    try:
        urllib.request.urlopen(sys.argv[1], context=context, timeout=2)
        sys.exit(0)
    except Exception:
        time.sleep(0.5)
sys.exit(1)
PY
  then
    echo "The stand-in services did not answer at $SERVICES_URL:" >&2
    cat "$LOCAL_DIR/services.log" >&2
    stop_services
    return 1
  fi
  echo "Stand-in services answer at $SERVICES_URL (pid $SERVICES_PID, log .local/services.log)" >&2
}

stop_services() {
  if [ -n "${SERVICES_PID:-}" ]; then
    kill "$SERVICES_PID" 2>/dev/null || true
    wait "$SERVICES_PID" 2>/dev/null || true
    SERVICES_PID=
  fi
}

if [ "${BASH_SOURCE[0]}" = "$0" ]; then
  set -euo pipefail
  dotnet build "$SERVICES_ROOT/stubs/Services" -clp:ErrorsOnly
  make_certificate
  echo "Stand-in services at $SERVICES_URL; trust $LOCAL_DIR/localhost.crt (e.g. curl --cacert, SSL_CERT_FILE)" >&2
  exec "${SERVICES_COMMAND[@]}"
fi
