#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb), builds the solution and runs every test under Mono and Xvfb.
# Arguments are passed on to the xunit console, e.g. -method or -class to run a part.
set -euo pipefail
cd "$(dirname "$0")/.."
bash install.sh
dotnet build Telegram.slnx -c Release -nologo -v q
# A temporary settings folder keeps the user's own proxy.ini, logs and keys untouched.
export XDG_CONFIG_HOME="$(mktemp -d)"
# The Bot API stand-in's certificate, its CA trusted for Mono in that folder.
BOTAPI_CERT="$(bash stubs/BotApiServer/make-cert.sh "$XDG_CONFIG_HOME/botapi")"
export BOTAPI_CERT
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Release/net48/Tests.dll -noshadow -noappdomain "$@"
