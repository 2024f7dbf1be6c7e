#!/usr/bin/env bash
# Installs and starts what the build, the tests and the stand-ins need: Mono, CUPS, the stand-in printers
# "Receipt" (each job a PDF in $HOME/PDF of the user who printed it) and "Drawer" (each job appended to /var/spool/drawer/Drawer.bin)
# and the spooler stand-in library. Run as root; safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
packages="mono-devel libgdiplus cups printer-driver-cups-pdf libcups2-dev gcc poppler-utils"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
lpstat -r 2>/dev/null | grep -q "scheduler is running" || cupsd
for _ in $(seq 20); do lpstat -r 2>/dev/null | grep -q "scheduler is running" && break; sleep 0.5; done
install -m 755 "$here/drawer-backend" /usr/lib/cups/backend/drawer
install -d -m 777 /var/spool/drawer
# Each PDF gets its job number in front of its name, so one job does not overwrite another.
sed -i 's/^#Label 0$/Label 1/' /etc/cups/cups-pdf.conf
lpadmin -p Receipt -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_noopt.ppd 2>/dev/null
lpadmin -p Drawer -E -v drawer:/var/spool/drawer/Drawer.bin 2>/dev/null
gcc -shared -fPIC -o /usr/local/lib/libwinspool.so "$here/winspool.c" -lcups
ldconfig
