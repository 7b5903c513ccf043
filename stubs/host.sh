#!/usr/bin/env bash
# Host set-up off Windows: installs from Debian's packages what EvvaNo needs here (Mono, Xvfb, a system tray,
# CUPS with the cups-pdf printer "PDF" as default), starts cupsd and adds the printer when missing.
set -e
packages="mono-complete libgdiplus xvfb xauth trayer cups printer-driver-cups-pdf openssl gcc"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
    for i in $(seq 50); do lpstat -r | grep -q "is running" && break; sleep 0.2; done
fi
if ! lpstat -v PDF >/dev/null 2>&1; then
    lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
fi
lpadmin -d PDF
