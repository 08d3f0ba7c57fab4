#!/usr/bin/env bash
# Packs the updates example with Velopack's own packer (vpk, from the repo's tool manifest), versions 1.0.0 and 1.0.1, for
# this machine's Linux runtime, into a local feed folder: pack.sh [FEED] (default .tmp/updates/feed). The 1.0.0 AppImage is
# kept beside the feed as BrameMexUpdatesExample-1.0.0.AppImage, the copy to install. Nothing packed is committed.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
feed="$(realpath -m "${1:-$root/.tmp/updates/feed}")"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
rid="$(dotnet --info | awk '/RID:/ {print $2; exit}')"
cd "$root"
# vpk builds the AppImage's file system with mksquashfs
command -v mksquashfs >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq squashfs-tools >/dev/null; }
dotnet tool restore >/dev/null
rm -rf "$feed"
for version in 1.0.0 1.0.1; do
  dotnet publish "$here/Updates.csproj" -c Release -r "$rid" --self-contained -p:Version=$version -o "$work/$version" >/dev/null
  dotnet vpk pack --packId BrameMexUpdatesExample --packVersion $version --packDir "$work/$version" \
    --mainExe UpdatesExample --runtime "$rid" --outputDir "$feed" >/dev/null
  [ "$version" = 1.0.0 ] && cp "$feed/BrameMexUpdatesExample.AppImage" "$(dirname "$feed")/BrameMexUpdatesExample-1.0.0.AppImage"
done
echo "$feed"
