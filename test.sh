#!/usr/bin/env bash
# Builds every part of the solution and runs the xunit tests under Mono (inside Xvfb, for the
# Windows Forms message boxes; without shadow copies, so the native stand-ins stand beside the
# assemblies that load them; in the runner's own domain, as Mono can hang unloading a test domain);
# ends with a line "N passed, N failed".
set -eo pipefail
cd "$(dirname "$0")"
dotnet build SupportTools.slnx -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
log=$(mktemp)
set +e
(cd tests/bin/Debug/net48 && xvfb-run -a mono xunit.console.exe Tests.dll -parallel none -noshadow -noappdomain) 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
read -r total errors failed skipped < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -n 1)
total=${total:-0}
echo "$((total - ${errors:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${errors:-0} + ${failed:-0})) failed"
[ "$rc" -eq 0 ] && [ "$total" -gt 0 ] && [ "$((${errors:-0} + ${failed:-0}))" -eq 0 ]
