#!/usr/bin/env bash
# Starts the assistant the way a user does, with the stand-ins in stubs/ (see README.md).
set -e
kok=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$kok/src/SysaVo/SysaVo.csproj" -nologo -v q
# No display: a virtual one, with a system tray at its top right for the tray icon.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
  trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
fi
# Windows always has the Run key that "Windows açılınca başlat" writes; Mono needs its folder.
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
export PATH="$kok/stubs/bin:$PATH"
# The card: the akisp11 stand-in (built where missing) and its card folder (made where missing).
a="$kok/stubs/akisp11"
make -s -C "$a"
export AKISP11_KART="${AKISP11_KART:-$a/kart}" LD_LIBRARY_PATH="$a${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
[ -d "$AKISP11_KART" ] || "$a/kart-yap.sh" "$AKISP11_KART"
# The cloud: the panel server's stand-in on 127.0.0.1:8099 (kept running if it already is), and
# settings that point at it where the data folder has none yet, with a token of the form that
# Ayarlar.UretBelirtec makes (24 random bytes, URL-safe base64), so it stays the same across starts.
if ! (exec 3<>/dev/tcp/127.0.0.1/8099) 2>/dev/null; then
  python3 "$kok/stubs/bulut/bulut.py" 8099 "$kok/stubs/bulut/durum.json" 2>"$kok/stubs/bulut/bulut.log" &
fi
klasor="${QUADANOR_KLASOR:-${XDG_CONFIG_HOME:-$HOME/.config}/SysaVo}"
if [ ! -f "$klasor/ayarlar.json" ]; then
  mkdir -p "$klasor"
  echo '{"sunucu":"http://127.0.0.1:8099","belirtec":"'"$(openssl rand -base64 24 | tr '+/' '-_')"'"}' > "$klasor/ayarlar.json"
fi
exec mono "$kok/src/SysaVo/bin/Debug/net48/SysaVo.exe"
