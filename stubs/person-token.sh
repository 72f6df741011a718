#!/usr/bin/env bash
# Signs a person in at the sign-in issuer stand-in with a device code (approved at once) and prints
# the access token, for calling the platform and share stand-ins by hand: TOKEN=$(stubs/person-token.sh)
set -euo pipefail
issuer=${ISSUER:-http://127.0.0.1:8102/realms/jalranor}/protocol/openid-connect
field() { node -pe "JSON.parse(require('fs').readFileSync(0))['$1']"; }
device=$(curl -s -XPOST "$issuer/auth/device" -d client_id=person)
curl -s "$(echo "$device" | field verification_uri_complete)&user=${PERSON:-ejer}" >/dev/null
curl -s -XPOST "$issuer/token" -d client_id=person -d grant_type=urn:ietf:params:oauth:grant-type:device_code \
  -d device_code="$(echo "$device" | field device_code)" | field access_token
