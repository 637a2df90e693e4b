#!/usr/bin/env bash
# Installs what the build, the tests and the service host need: Debian packages and NuGet restores.
set -eu
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq --no-install-recommends mono-complete xvfb xauth libsqlite3-0 gcc libc6-dev > /dev/null
dotnet restore Enterprise.sln -nologo -v q
