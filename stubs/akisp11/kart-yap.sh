#!/usr/bin/env bash
# Makes a card folder for the akisp11 stand-in: kart-yap.sh FOLDER [PIN] (PIN 123456 by default).
# A 2048-bit RSA key, a self-signed certificate whose subject and issuer name "Kamu SM" (one of the
# e-signature markers that P11.Sertifikalar looks for), and the PIN.
set -e
mkdir -p "$1"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/C=TR/O=Kamu SM Deneme Kart/CN=Deneme İmzacı" \
  -utf8 -keyout "$1/anahtar.pem" -outform DER -out "$1/sertifika.der" 2>/dev/null
printf '%s' "${2:-123456}" > "$1/pin"
