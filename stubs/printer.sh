#!/usr/bin/env bash
# STAND-IN for the shop's printer: CUPS with Debian's cups-pdf as the default printer "PDF".
# Each printed page lands as a PDF in ~/PDF. A second run changes nothing.
set -e
missing=""
for p in cups printer-driver-cups-pdf; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
running() { lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
if ! running; then
    /usr/sbin/cupsd
    for i in $(seq 50); do running && break; sleep 0.2; done
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
    lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
fi
if [ "$(lpstat -d 2>/dev/null)" != "system default destination: PDF" ]; then
    lpadmin -d PDF
fi
