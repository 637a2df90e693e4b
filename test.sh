#!/usr/bin/env bash
# Builds everything, then runs every test assembly under Mono with xunit.runner.console.
# Closes with the plain line "N passed, N failed" from the totals; exits non-zero on any failure.
set -u
cd "$(dirname "$0")"
dotnet build Enterprise.sln -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_REGISTRY_PATH="$PWD/tests/bin/registry"
mkdir -p "$MONO_REGISTRY_PATH"
passed=0; failed=0; status=0
for dll in tests/bin/*/*.Tests.dll; do
  xml="${dll%.dll}.results.xml"
  rm -f "$xml"
  # WinForms (the Outlook add-in) needs an X display: every run gets its own Xvfb.
  # Mono's WinForms on X11 now and then crashes natively (SIGSEGV in XFilterEvent) before the runner writes its
  # results; Mono's AppDomain.Unload now and then hangs when a test tears its nodes down. Such a run (no results), and
  # only such a run, is made once more. A failed test is never run again.
  timeout 900 xvfb-run -a mono "$runner" "$dll" -noshadow -nologo -xml "$xml" ||
    [ -f "$xml" ] || { echo "no results from $dll (the runtime crashed or hung): running it once more";
                       timeout 900 xvfb-run -a mono "$runner" "$dll" -noshadow -nologo -xml "$xml"; } || status=1
  [ -f "$xml" ] || { status=1; continue; }
  p=$(grep -o '<assembly [^>]*' "$xml" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
  f=$(grep -o '<assembly [^>]*' "$xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ] && exit $status
exit 1
