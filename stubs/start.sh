#!/usr/bin/env bash
# Runs LimitsWidget against the stand-in usage server (UsageServer.cs) with the sample profile.
# Usage: stubs/start.sh [LimitsWidget arguments]   (none: the tray program, on $DISPLAY)
# STUB_DATA: the server's data folder (default stubs/server); TOKEN_HOURS: the Claude token's
# expiry from now (default 4; negative: expired). Port: STUB_PORT (default 8765).
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe=$here/../src/bin/Debug/net48/LimitsWidget.exe server=$here/bin/Debug/net48/UsageServer.exe
dotnet build "$here/../src" -v q -nologo >/dev/null && dotnet build "$here" -v q -nologo >/dev/null
port=${STUB_PORT:-8765}
mono "$server" "$port" "${STUB_DATA:-$here/server}" & pid=$!
trap 'kill $pid' EXIT
export HOME=$(mktemp -d)
echo "profile and log folder under $HOME"
cp -r "$here/profile/." "$HOME"
sed -i "s/\"expiresAt\": [0-9]*/\"expiresAt\": $(( ($(date +%s) + ${TOKEN_HOURS:-4} * 3600) * 1000 ))/" "$HOME/.claude/.credentials.json"
export LIMITSWIDGET_CLAUDE_API=http://127.0.0.1:$port LIMITSWIDGET_CODEX_API=http://127.0.0.1:$port/backend-api
sleep 1
mono "$exe" "$@"
