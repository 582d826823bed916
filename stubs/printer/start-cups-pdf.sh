#!/usr/bin/env bash
# Stand-in for a printer: a printer is a device and is not rebuilt. This starts Debian's CUPS
# with the cups-pdf driver and a queue named PDF (the machine's default printer), which writes each
# printed job as a PDF into $HOME/PDF of the job's user. Installs the packages when missing.
set -euo pipefail
need=()
command -v cupsd >/dev/null || need+=(cups)
[ -e /usr/lib/cups/backend/cups-pdf ] || need+=(printer-driver-cups-pdf)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
lpstat -r 2>/dev/null | grep -qx 'scheduler is running' || cupsd
until lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; do sleep 0.2; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
