#!/usr/bin/env bash
# Makes this Debian machine ready to build, run and test both programs under Mono: installs the
# packages, builds the programs and the stand-ins, maps the Windows DLL names to the native
# stand-ins in Mono's per-user config, puts the stand-in C runtime where checkCRuntime looks, and
# makes the stand-in server's certificate and has Mono trust it for this user.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"

packages="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth xdotool trayer iproute2 gcc pkg-config openssl ca-certificates-mono python3-xlib"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

gcc -shared -fPIC -O2 -Wall -o stubs/winapi/libwinapi.so stubs/winapi/winapi.c $(pkg-config --cflags mono-2) -lpthread
gcc -shared -fPIC -O2 -Wall -o stubs/libivn/libivn.so stubs/libivn/libivn.c -lpthread
gcc -shared -fPIC -O2 -Wall -o stubs/shell/libshell.so stubs/shell/shell.c -ldl
dotnet build stubs/server/server.csproj -o stubs/server/bin -nologo -v:q
dotnet build AlwaysHome/AlwaysHome.csproj -nologo -v:q

winapi="$top/stubs/winapi/libwinapi.so"
mkdir -p "$HOME/.mono"
cat > "$HOME/.mono/config" <<CONFIG
<configuration>
  <dllmap dll="i:user32.dll" target="$winapi"/>
  <dllmap dll="i:user32" target="$winapi"/>
  <dllmap dll="i:wininet.dll" target="$winapi"/>
  <dllmap dll="i:msi.dll" target="$winapi"/>
  <dllmap dll="i:kernel32.dll" target="$winapi"/>
  <dllmap dll="i:iphlpapi.dll" target="$winapi"/>
  <dllmap dll="i:libivn.dll" target="$top/stubs/libivn/libivn.so"/>
</configuration>
CONFIG

# The client's launcher: Mono itself under the program's name, so that the running client is a
# process named AlwaysHome, as AlwaysHome.exe is on Windows (Program.Main looks for it by name).
cp "$(readlink -f "$(command -v mono)")" bin/AlwaysHome

# Under Mono the System folders are "", so checkCRuntime looks for \api-ms-win-crt-runtime-l1-1-0.dll.
cp "$winapi" /api-ms-win-crt-runtime-l1-1-0.dll

# The server's certificate, for the host name the client checks ("AlwaysHome"), made once. Its
# subject is its own, so that Mono does not take another checkout's certificate for its issuer.
cert="$top/stubs/server/bin/AlwaysHome"
if [ ! -f "$cert.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AlwaysHome/serialNumber=$(date +%s%N)" -addext subjectAltName=DNS:AlwaysHome \
        -keyout "$cert.key" -out "$cert.crt" 2>/dev/null
    openssl pkcs12 -export -passout pass: -inkey "$cert.key" -in "$cert.crt" -out "$cert.pfx"
fi
cert-sync --quiet --user "$cert.crt"
