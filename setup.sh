#!/usr/bin/env bash
# Installs what the build, the tests and the service host need: Debian packages and NuGet restores.
set -eu
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq --no-install-recommends mono-complete xvfb xauth libsqlite3-0 gcc libc6-dev openssl sqlite3 firebird3.0-server-core libfbclient2 > /dev/null
dotnet restore Enterprise.sln -nologo -v q
# The certificate the WCF services look up (LANDETROZalriNia in LocalMachine\My, with its key), made here, never committed.
certmgr -list -c -m My | grep LANDETROZalriNia > /dev/null || (
  cd "$(mktemp -d)" &&
  openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 3650 -subj "/CN=LANDETROZalriNia" 2>/dev/null &&
  openssl pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:LANDETROZalriNia \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 &&
  certmgr -add -c -m -p LANDETROZalriNia My cert.pfx > /dev/null )
# The product's short name, which the product's installer writes under the suite key of registrykey.ini and reporting's
# administrator mails read: written into Mono's LocalMachine registry.
csharp -e 'using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANDETRO\ZalriNia\StandardSchema\CSEC\ProductName")) key.SetValue("Short", "LANDETRO ZalriNia");'
