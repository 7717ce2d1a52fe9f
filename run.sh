#!/usr/bin/env bash
# ./run.sh        builds and starts the program, with the SQL Server stand-in and the CUPS-PDF printer
# ./run.sh test   builds and runs the tests under Xvfb, against a new stand-in database
set -euo pipefail
cd "$(dirname "$0")"
login=sa password='Mukatabat;2026'
dotnet build stubs/SqlServerStandIn -nologo -v q
dotnet build tests -nologo -v q
if [ "${1:-}" = test ]; then data=$(mktemp -d); else data=${SQL_DATA:-$HOME/.mukatabat-sql}; fi
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll "$data" $login "$password" &
standin=$!
trap 'kill $standin' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
# The printer: CUPS with cups-pdf's printer PDF, which writes each print to ~/PDF.
pgrep -x cupsd > /dev/null || cupsd
lpstat -p PDF > /dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
if [ "${1:-}" = test ]; then
  timeout 900 xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/MukatabatApp.Tests.dll
else
  echo "Server settings for the program: server 127.0.0.1, user $login, password $password"
  mono src/bin/Debug/net48/MukatabatApp.exe
fi
