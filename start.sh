#!/usr/bin/env bash
# Starts the launcher against the stand-ins in stubs/: builds it and the Windows stand-ins, builds
# the sample site, brings up nginx (the website) and the realm echo (socat), writes launcher.ini
# beside the exe, then starts the launcher on $DISPLAY (under xvfb-run where there is none),
# passing on its own arguments.
#   SITE_ARGS="--maintenance" or "--newer-launcher" change the site; GAME_DIR sets the game folder.
set -euo pipefail
cd "$(dirname "$0")"
top=$PWD
run=$top/.run
port=${SITE_PORT:-8088}
missing=""
for p in $(cat .ci/packages); do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build src -v q -nologo
bin=$top/src/bin/Debug/net48
mkdir -p "$run/nginx"

# Windows' kernel32 and user32: the stand-in library beside the exe, mapped in the exe's config
gcc -shared -fPIC -o "$bin/libwinstub.so" stubs/winstub.c -lX11
cat > "$bin/LanroLio-Launcher.exe.config" <<CONF
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <startup><supportedRuntime version="v4.0" sku=".NETFramework,Version=v4.8" /></startup>
  <dllmap dll="kernel32.dll" target="$bin/libwinstub.so" />
  <dllmap dll="user32.dll" target="$bin/libwinstub.so" />
</configuration>
CONF
# Windows' notepad.exe and cmd.exe
export PATH=$top/stubs/bin:$PATH

# the game client stand-in, then the site that serves it
mcs -nologo -out:"$run/LanroLio.exe" stubs/LanroLio.cs
site_args=${SITE_ARGS:-}
site_args=${site_args/--newer-launcher/--newer-launcher $bin/LanroLio-Launcher.exe}
python3 stubs/site.py "$run/site" "http://127.0.0.1:$port/" "$run/LanroLio.exe" $site_args

alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
if ! alive "$run/nginx.pid"; then
  cat > "$run/nginx/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx;
  types { application/json json; text/html html; application/zip zip; }
  default_type application/octet-stream;
  server { listen 127.0.0.1:$port; root $run/site; }
}
CONF
  nginx -c "$run/nginx/nginx.conf" -p "$run/nginx"
fi
# the realm server: an echo on 127.0.0.2 at the auth and realm ports
for p in 3724 8085; do
  if ! alive "$run/echo-$p.pid"; then
    setsid socat TCP-LISTEN:$p,bind=127.0.0.2,reuseaddr,fork EXEC:cat >/dev/null 2>&1 &
    echo $! > "$run/echo-$p.pid"
  fi
done

# launcher.ini's installdir= wins over launcher.json, so it is written only for $GAME_DIR or while
# launcher.json holds no installDir yet (Mono has no Program Files folder to offer); a folder the
# player chose with "Game folder…" is kept.
printf 'server=http://127.0.0.1:%s/\n' "$port" > "$bin/launcher.ini"
saved=${XDG_DATA_HOME:-$HOME/.local/share}/LanroLio/launcher.json
if [ -n "${GAME_DIR:-}" ] || ! grep -q '"installDir":"[^"]' "$saved" 2>/dev/null; then
  game=${GAME_DIR:-$run/game}
  mkdir -p "$game"
  printf 'installdir=%s\n' "$game" >> "$bin/launcher.ini"
fi
cd "$bin"
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono LanroLio-Launcher.exe "$@"; fi
exec xvfb-run -a mono LanroLio-Launcher.exe "$@"
