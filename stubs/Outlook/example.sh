#!/usr/bin/env bash
# The example of Outlook's part: the client access service stand-in on localhost, then Outlook (stand-in) running
# the SpamTag add-in under Xvfb; prints what Outlook saw and what the service recorded. Run after dotnet build.
set -eu
cd "$(dirname "$0")/../../bin/Debug"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$PWD/registry}"
mkdir -p "$MONO_REGISTRY_PATH" Logs
rm -f Logs/ClientAccessService.log Logs/SpamTag.log
coproc SERVICE { exec mono ClientAccessService.exe; }
read -r started <&"${SERVICE[0]}"; echo "$started"
xvfb-run -a mono Outlook.exe http://localhost:8731/ "${1:-$PWD/spamtag-window.png}"
exec {SERVICE[1]}>&-; wait "$SERVICE_PID" || true
echo "The service recorded:"; sed 's/^/  /' Logs/ClientAccessService.log
