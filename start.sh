#!/usr/bin/env bash
# Starts the add-in as its users run it: the SQL Server stand-in, then SSMS's stand-in, which loads it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SsmsVirtualFolders.slnx -nologo -v quiet
# The server keeps its data while it runs, so it stays up across SSMS restarts (stop: pkill -f SqlServer.exe).
if ! pgrep -f "mono SqlServer.exe" >/dev/null; then
    (cd stubs/SqlServer/bin/Debug/net48 && exec nohup mono SqlServer.exe >/dev/null 2>&1) &
    sleep 2
fi
cd stubs/Ssms/bin/Debug/net48
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a -s "-screen 0 1280x1024x24" mono Ssms.exe
else
    mono Ssms.exe
fi
