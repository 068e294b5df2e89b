#!/bin/sh
# STAND-IN setup: lists a serial port (e.g. the pty socat links as /dev/ttyUSB0) under
# HARDWARE\DEVICEMAP\SERIALCOMM in Mono's registry store, where the port search reads the ports
# Windows knows, as a USB serial adapter.
# Usage: stubs/register-port.sh PORT [REGISTRY_DIR]   (REGISTRY_DIR: $MONO_REGISTRY_PATH)
set -e
port=${1:?usage: register-port.sh PORT [REGISTRY_DIR]}
reg=${2:-${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH or give REGISTRY_DIR}}
key="$reg/LocalMachine/hardware/devicemap/serialcomm"
mkdir -p "$key"
[ -f "$key/values.xml" ] || printf '<values>\n</values>\n' > "$key/values.xml"
if ! grep -qF ">$port<" "$key/values.xml"; then
    grep -v '</values>' "$key/values.xml" > "$key/values.new"
    printf '<value name="\\Device\\USBSER_%s" type="string">%s</value>\n</values>\n' "$(basename "$port")" "$port" >> "$key/values.new"
    mv "$key/values.new" "$key/values.xml"
fi
echo "listed $port in $key"
