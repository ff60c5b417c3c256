#!/usr/bin/env bash
# Starts the stand-ins (an IDP network device with its FTP server, and one simulated USB device
# plugged in), then runs the example with a firmware file: the argument, or a generated one.
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait 2>/dev/null; rm -rf "$work"' EXIT

dotnet build examples/Example/Example.csproj -v q -nologo >/dev/null || exit 1

firmware=${1:-$work/firmware.bin}
[ -n "${1:-}" ] || head -c 4096 /dev/urandom > "$firmware"

/usr/bin/python3 stubs/idp_device.py "ip=127.0.0.2,mac=02:00:00:00:00:02,product=0x3100,name=NET-DEMO,user=admin,password=secret,info=Network example device" > "$work/idp.log" &
mkdir "$work/ftp"
/usr/bin/python3 -m pyftpdlib -i 127.0.0.2 -p 21 -u admin -P secret -d "$work/ftp" -w 2> "$work/ftp.log" &
export SYTAREX_USB_DEVICES=$work/usb
mkdir "$SYTAREX_USB_DEVICES" && printf 'product_id=0x2001\nname=USB-DEMO\n' > "$SYTAREX_USB_DEVICES/unit1.device"
sleep 1

mono examples/Example/bin/Debug/net48/Example.exe "$firmware"
status=$?
[ $status -eq 0 ] && ls -l "$work/ftp/FW"
exit $status
