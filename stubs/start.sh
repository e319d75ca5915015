#!/usr/bin/env bash
# Starts the stand-ins for the outside servers (no machine here reaches them) and waits until they
# answer. Safe to run again. Needs root (port 443, /etc/hosts), openssl, Mono's cert-sync and the
# .NET SDK; it installs nothing. Generated files go to stubs/run/. Stop with stubs/stop.sh.
#  1. a throwaway CA (made once) and a server certificate for the names in stubs/hosts.txt;
#  2. Mono trusts the CA for this $HOME (cert-sync --user): run the app and tests with the same HOME;
#     so does Chromium (the WebView2 stand-in's browser), through the NSS store $HOME/.pki/nssdb
#     (certutil, Debian package libnss3-tools);
#  3. those names map to 127.0.0.1 in a marked block of /etc/hosts;
#  4. stubs/Server is built and started in the background; its PID goes to stubs/run/server.pid.
# Ports (environment): STUB_HTTPS_PORT 443, STUB_OLLAMA_PORT 11434, STUB_CONTROL_PORT 18080.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=$here/run
mkdir -p "$run"
export STUB_DIR=$here STUB_RUN_DIR=$run
export STUB_HTTPS_PORT=${STUB_HTTPS_PORT:-443} STUB_OLLAMA_PORT=${STUB_OLLAMA_PORT:-11434} STUB_CONTROL_PORT=${STUB_CONTROL_PORT:-18080}
hosts=$(sed 's/#.*//' "$here/hosts.txt" | awk 'NF {print $1}')
ca_name="stubs throwaway CA (loopback stand-ins)"

# 1. Certificates.
restart=0
if [ ! -s "$run/ca.pem" ] || [ ! -s "$run/ca.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$ca_name" -keyout "$run/ca.key" -out "$run/ca.pem" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  rm -f "$run/server.pem"
fi
sans="$(printf 'DNS:%s,' $hosts localhost)IP:127.0.0.1"
if [ ! -s "$run/server.pem" ] || [ "$(cat "$run/server.sans" 2>/dev/null)" != "$sans" ]; then
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$sans" >"$run/server.ext"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=stubs loopback server" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.pem" -CAkey "$run/ca.key" -CAcreateserial -days 825 -sha256 \
    -extfile "$run/server.ext" -out "$run/server.pem" 2>/dev/null
  echo "$sans" >"$run/server.sans"
  restart=1   # a running server holds the old certificate
fi

# 2. Mono's trust, once per CA and HOME; an earlier stand-in CA is taken out first.
fp=$(openssl x509 -noout -fingerprint -sha1 -in "$run/ca.pem" | cut -d= -f2)
store=$HOME/.config/.mono
if ! grep -rqsF "$fp" "$store/new-certs/Trust"; then
  { grep -rlasF "$ca_name" "$store/new-certs/Trust" "$store/certs/Trust" 2>/dev/null || true; } | xargs -r rm -f
  cert-sync --quiet --user "$run/ca.pem" >/dev/null
fi

nssdb=sql:$HOME/.pki/nssdb
if ! command -v certutil >/dev/null; then
  echo "certutil (libnss3-tools) is missing: Chromium will not trust the stand-ins' pages" >&2
elif [ "$(certutil -d "$nssdb" -L -n "$ca_name" -a 2>/dev/null | openssl x509 -noout -fingerprint -sha1 2>/dev/null | cut -d= -f2)" != "$fp" ]; then
  mkdir -p "$HOME/.pki/nssdb"
  [ -s "$HOME/.pki/nssdb/cert9.db" ] || certutil -d "$nssdb" -N --empty-password
  certutil -d "$nssdb" -D -n "$ca_name" 2>/dev/null || true
  certutil -d "$nssdb" -A -t C,, -n "$ca_name" -i "$run/ca.pem"
fi

# 3. /etc/hosts, rewritten in place (it may be a mount) only when the block differs.
begin="# BEGIN stand-ins (stubs/start.sh)" end="# END stand-ins (stubs/start.sh)"
rest=$(awk -v b="$begin" -v e="$end" '$0==b {skip=1} !skip {print} $0==e {skip=0}' /etc/hosts)
want="$rest"$'\n'"$begin"$'\n'"$(printf '127.0.0.1 %s\n' $hosts)"$'\n'"$end"
if [ "$want" != "$(cat /etc/hosts)" ]; then printf '%s\n' "$want" >/etc/hosts; fi

# 4. Build when a source is newer than the last build, then start unless it already runs.
answers() { # GET /health on the control port
  { exec 3<>"/dev/tcp/127.0.0.1/$STUB_CONTROL_PORT"; } 2>/dev/null || return 1
  printf 'GET /health HTTP/1.0\r\nHost: 127.0.0.1:%s\r\n\r\n' "$STUB_CONTROL_PORT" >&3
  local reply; reply=$(timeout 5 cat <&3 || true); exec 3<&-
  [[ $reply == "HTTP/1.1 200"* ]]
}
stamp=$run/server.dll.stamp
if [ ! -f "$stamp" ] || [ -n "$(find "$here/Server" "$here/data" -path '*/obj' -prune -o -path '*/bin' -prune -o -type f -newer "$stamp" -print -quit)" ]; then
  dotnet build "$here/Server/Server.csproj" -c Release -o "$run/server" -v q -nologo >"$run/build.log" 2>&1 || { cat "$run/build.log"; exit 1; }
  touch "$stamp"
  restart=1
fi
pid=$(cat "$run/server.pid" 2>/dev/null || true)
if [ $restart = 0 ] && [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && answers; then
  echo "stand-ins already running (PID $pid)"; exit 0
fi
bash "$here/stop.sh"
nohup dotnet "$run/server/Server.dll" >"$run/server.log" 2>&1 </dev/null &
echo $! >"$run/server.pid"
for _ in $(seq 1 100); do
  if answers; then echo "stand-ins running (PID $(cat "$run/server.pid")); log: $run/server.log"; exit 0; fi
  kill -0 "$(cat "$run/server.pid")" 2>/dev/null || break
  sleep 0.2
done
echo "stand-in server did not answer; log follows" >&2
cat "$run/server.log" >&2
bash "$here/stop.sh"
exit 1
