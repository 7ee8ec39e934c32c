#!/usr/bin/env bash
# Starts the plugin in the host stand-in with the Gemini Live stand-in answering from a replies file.
# Usage: bash start.sh [REPLIES] [COMMANDS]   (defaults: examples/replies.txt, commands typed at the prompt)
# The game folder is ./game; the plugin's log is mirrored to the console as [Log] lines.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
replies="$(realpath "${1:-$root/examples/replies.txt}")"
commands="${2:+$(realpath "$2")}"
port="${GEMINI_PORT:-8765}"
bash "$root/build.sh"

game="$root/game"
mkdir -p "$game/plugins/LSPDFR/AIDispatch"
cp "$root/bin/Release/net48/AIDispatch.dll" "$root/bin/Release/net48/Newtonsoft.Json.dll" "$game/plugins/LSPDFR/"
sed -e "s|^ApiKey=.*|ApiKey=local-stand-in-key|" \
    -e "s|^LiveEndpoint=.*|LiveEndpoint=ws://127.0.0.1:$port/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent|" \
    "$root/AIDispatch.ini" > "$game/plugins/LSPDFR/AIDispatch.ini"
log="$game/plugins/LSPDFR/AIDispatch/AIDispatch.log"
: > "$log"

mono "$root/stubs/GeminiLive/bin/Release/net48/GeminiLive.exe" --port "$port" --replies "$replies" &
tail -n0 -F "$log" 2>/dev/null | sed -u 's/^[0-9-]* [0-9:.]* /[Log] /' &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sleep 1

cd "$game"
export LD_LIBRARY_PATH="$root/stubs/native" ALSA_CONFIG_PATH="/usr/share/alsa/alsa.conf:$root/stubs/asound.conf" MONO_IOMAP=all
mono "$root/stubs/Host/bin/Release/net48/Host.exe" $commands
sleep 0.5
