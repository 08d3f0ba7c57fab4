#!/usr/bin/env bash
# Installs what this machine lacks (Debian packages; NuGet packages come with the restore), sets up the stand-ins the tests
# speak to, then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

need=()
for p in espeak-ng sox pulseaudio pulseaudio-utils libopenal1; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# the speech engine: the Vosk stand-in, laid out where VoiceInstaller looks
bash stubs/vosk/install.sh

# the microphone: a PulseAudio null sink, whose monitor is the capture device and the default place paplay plays to
pulseaudio --check 2>/dev/null || pulseaudio --start --exit-idle-time=-1 2>/dev/null
pactl list short sinks | grep -q teleprompter || pactl load-module module-null-sink sink_name=teleprompter >/dev/null
pactl set-default-sink teleprompter

log="$(mktemp)"
set +e
dotnet test BrameMex.sln 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
set -e
passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{ n += $2 } END { print n + 0 }')
failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{ n += $2 } END { print n + 0 }')
rm -f "$log"
echo "$passed passed, $failed failed"
exit "$status"
