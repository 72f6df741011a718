#!/usr/bin/env bash
# Makes the news target stand-in's https certificate for 127.0.0.1 (stubs/news-cert.pem and
# news-key.pem, not tracked) once, and puts it in Mono's trust store for this user, since the tray
# delivers news only over https.
set -euo pipefail
cd "$(dirname "$0")"
[ -f news-cert.pem ] && [ -f news-key.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout news-key.pem -out news-cert.pem -days 365 \
  -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 2>/dev/null
# cert-sync makes the user store equal to the list; a new certificate under an old one's name is
# dropped by the first pass, so a second pass adds it back.
cert-sync --user news-cert.pem >/dev/null
cert-sync --user news-cert.pem >/dev/null
