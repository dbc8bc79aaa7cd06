#!/usr/bin/env bash
# Installs what the Android head's build uses (resource.sh): Debian's aapt and the Android
# framework resources it links against. Run as root; safe to run many times.
set -euo pipefail
if ! command -v aapt >/dev/null || [ ! -f /usr/share/android-framework-res/framework-res.apk ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends aapt android-framework-res
fi
