#!/usr/bin/env bash
# Builds (Release) and starts the server stand-in in ./server with the plugin; console lines are read
# from standard input. DLLs of other plugins put into server/Plugins/ are loaded too.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/ZBPerfWatchdog.csproj -c Release -nologo -v quiet >&2
mkdir -p server/Plugins server/Libraries
cp stubs/Rocket/bin/Release/net48/Rocket.exe stubs/Rocket/bin/Release/net48/Game.dll server/
cp src/bin/Release/net48/ZBPerfWatchdog.dll server/Plugins/
cp src/bin/Release/net48/0Harmony.dll server/Libraries/
cd server
exec mono Rocket.exe
