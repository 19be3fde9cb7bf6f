#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, against Azurite and the stub data-sync API
# (started here when they are not already running). Ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
scripts/services.sh start
dotnet build BrariVo.slnx -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')
export MONO_EVENTLOG_TYPE="local:$PWD/.run/eventlog-tests"
status=0
mono "$packages/nunit.consolerunner/3.22.0/tools/nunit3-console.exe" tests/BrariVo.Tests/bin/Debug/net48/BrariVo.Tests.dll \
    --inprocess --result=.run/TestResult.xml | tee .run/tests.log || status=$?
summary=$(grep -m1 'Test Count:' .run/tests.log || true)
passed=$(echo "$summary" | sed -n 's/.*Passed: \([0-9]*\).*/\1/p')
failed=$(echo "$summary" | sed -n 's/.*Failed: \([0-9]*\).*/\1/p')
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$status" -eq 0 ] && [ -n "$passed" ] && [ "$passed" -gt 0 ]
