#!/usr/bin/env bash
# Installs Mono and Xvfb where they are missing, then sets up the device stand-in for Mono: builds
# stubs/device, sends kernel32's GetSystemFirmwareTable to it with a dllmap in ~/.mono/config, and
# gives Mono's registry a MachineGuid once, as Windows setup does.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb >/dev/null
fi
gcc -shared -fPIC -O2 -o "$here/device/libfirmware.so" "$here/device/firmware.c"
mkdir -p ~/.mono
cat > ~/.mono/config <<END
<configuration><dllmap dll="i:kernel32.dll"><dllentry dll="$here/device/libfirmware.so" name="GetSystemFirmwareTable" target="GetSystemFirmwareTable"/></dllmap></configuration>
END
registry=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if [ ! -f "$registry/values.xml" ]; then
  mkdir -p "$registry"
  echo "<values><value name=\"MachineGuid\" type=\"string\">$(cat /proc/sys/kernel/random/uuid)</value></values>" > "$registry/values.xml"
fi
