#!/usr/bin/env bash
# Builds the Vosk stand-in (vosk.c over Debian's pocketsphinx) and lays it out where VoiceInstaller looks:
# the engine library and its helper in the BrameMex folder's Vosk/vosk-win64-0.3.45, the model folder in
# Models/vosk-model-small-en-us-0.15 (am/final.mdl, and conf/model.conf naming pocketsphinx's English model).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
need=()
for p in gcc pkg-config libpocketsphinx-dev libsphinxbase-dev pocketsphinx-en-us; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

root="${XDG_DATA_HOME:-$HOME/.local/share}/BrameMex"
engine="$root/Vosk/vosk-win64-0.3.45"
model="$root/Models/vosk-model-small-en-us-0.15"
mkdir -p "$engine" "$model/am" "$model/conf"
gcc -shared -fPIC -O2 "$here/vosk.c" $(pkg-config --cflags --libs pocketsphinx sphinxbase) -o "$engine/libvosk.dll"
ln -sf "$(gcc -print-file-name=libstdc++.so.6)" "$engine/libstdc++-6.dll"

en=/usr/share/pocketsphinx/model/en-us
echo "Stand-in model: recognition is pocketsphinx's US English acoustic model, named in conf/model.conf." > "$model/am/final.mdl"
printf -- "--hmm %s\n--lm %s\n--dict %s\n" "$en/en-us" "$en/en-us.lm.bin" "$en/cmudict-en-us.dict" > "$model/conf/model.conf"
echo "Vosk stand-in installed in $root"
