#!/usr/bin/env bash
# Starts the example host against the stand-ins: installs what is missing, builds if needed, makes and
# trusts the Bot API stand-in's certificate, writes proxy.ini under a temporary settings folder, starts
# the stand-in on 127.0.0.1:$PORT (8443) with the bot token $TOKEN, and runs the example, under Xvfb when
# there is no display. Commands are read from standard input; see README.md.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${PORT:-8443}"
TOKEN="${TOKEN:-123456:EXAMPLE-TOKEN}"
bash install.sh >&2
[ -f example/bin/Release/net48/Example.exe ] || dotnet build Telegram.slnx -c Release -nologo -v q >&2
export XDG_CONFIG_HOME="$(mktemp -d)"
cert="$(bash stubs/BotApiServer/make-cert.sh "$XDG_CONFIG_HOME/botapi")"
settings="$XDG_CONFIG_HOME/Contoso Automation Data/Setting"
mkdir -p "$settings"
printf '[Main]\nManualProxy=1\nType=0\nAddress=127.0.0.1\nPort=%s\n' "$PORT" > "$settings/proxy.ini"
mono stubs/BotApiServer/bin/Release/net48/BotApiServer.exe "$PORT" "$cert" "$TOKEN" >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
if [ -n "${DISPLAY:-}" ]; then
  mono example/bin/Release/net48/Example.exe
else
  xvfb-run -a mono example/bin/Release/net48/Example.exe
fi
