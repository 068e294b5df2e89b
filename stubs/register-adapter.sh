#!/bin/sh
# STAND-IN setup: registers the simulated Openport (libpassthru-car.so, built beside the exe) as
# a J2534 04.04 driver in Mono's registry store, as the Openport's installer does on Windows.
# Usage: stubs/register-adapter.sh EXE_DIR [REGISTRY_DIR]   (REGISTRY_DIR: $MONO_REGISTRY_PATH)
set -e
exe_dir=$(cd "${1:?usage: register-adapter.sh EXE_DIR [REGISTRY_DIR]}" && pwd)
reg=${2:-${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH or give REGISTRY_DIR}}
key="$reg/LocalMachine/software/passthrusupport.04.04/openport 2.0 (stand-in)"
mkdir -p "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="Name" type="string">Openport 2.0 (stand-in)</value>
<value name="FunctionLibrary" type="string">$exe_dir/libpassthru-car.so</value>
</values>
XML
echo "registered $exe_dir/libpassthru-car.so in $reg"
