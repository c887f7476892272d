#!/usr/bin/env bash
# Starts the add-in as its users run it: the SQL Server stand-in, then SSMS's stand-in, which loads it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SsmsVirtualFolders.slnx -nologo -v quiet
(cd stubs/SqlServer/bin/Debug/net48 && exec mono SqlServer.exe) &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 2
cd stubs/Ssms/bin/Debug/net48
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a -s "-screen 0 1280x1024x24" mono Ssms.exe
else
    mono Ssms.exe
fi
