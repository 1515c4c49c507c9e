#!/usr/bin/env bash
# STAND-IN setup for the relay server's HTTPS: a self-signed certificate for 127.0.0.1 in
# ~/.relay-stub, which RelayStub serves, added to Mono's machine trust store so that PrintRelay
# accepts it. Needs root, like the CUPS setup; safe to run twice.
set -e
dir=$HOME/.relay-stub
if [ ! -f "$dir/relay.pvk" ]; then
    mkdir -p "$dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
        -addext subjectAltName=IP:127.0.0.1 -keyout "$dir/key.pem" -out "$dir/relay.pem" 2>/dev/null
    openssl x509 -in "$dir/relay.pem" -outform der -out "$dir/relay.cer"
    openssl rsa -in "$dir/key.pem" -outform PVK -pvk-none -out "$dir/relay.pvk" 2>/dev/null
fi
cert-sync "$dir/relay.pem" >/dev/null
