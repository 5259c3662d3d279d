#!/bin/bash
# 构建全部项目并在Mono下运行全部测试，最后一行为 "N passed, N failed"
cd "$(dirname "$0")/.."
dotnet build Security.slnx -nologo -v q -clp:ErrorsOnly || exit 1
cp "$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')"xunit.runner.console/2.9.3/tools/net472/* bin/
if [ -z "$DISPLAY" ]; then
    n=90; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
    export DISPLAY=:$n
    Xvfb $DISPLAY -screen 0 1280x1024x24 >/dev/null 2>&1 &
    xvfb=$!
    trap 'kill $xvfb' EXIT
    sleep 1
fi
log=$(mktemp)
mono bin/xunit.console.exe bin/Security.Tests.dll -noappdomain -parallel none 2>&1 | tee "$log"
count() { grep -o "$1: [0-9]*" "$log" | tail -1 | grep -o '[0-9]*'; }
total=$(count Total); failed=$(( $(count Failed || echo 0) + $(count Errors || echo 1) ))
echo "$(( ${total:-0} - failed )) passed, $failed failed"
[ -n "$total" ] && [ "$failed" -eq 0 ]
