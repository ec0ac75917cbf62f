#!/bin/bash
# Builds KOPYALA and runs all its tests. Starts what the tests use, on 127.0.0.1 only: an Xvfb
# display, an FTP server (anonymous, port 2121), an FTPS server (user, port 2990, its own
# certificate trusted in a Mono store of this run only) and an SFTP server (sshd, port 2222, the
# local user kopyalatest with a new password each run; creating that user needs root).
set -euo pipefail
kok=$(cd "$(dirname "$0")/.." && pwd)
export KOPYALA_TEST_DIZIN=$(mktemp -d /tmp/kopyala-test.XXXXXX)
d=$KOPYALA_TEST_DIZIN
pids=()
bitir() {
    kill "${pids[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
    [ -f "$d/sshd.pid" ] && kill "$(cat "$d/sshd.pid")" 2>/dev/null || true
    passwd -l kopyalatest >/dev/null 2>&1 || true
    rm -rf "$d"
}
trap bitir EXIT
export XDG_CONFIG_HOME=$d/xdg

exec 3>"$d/ekran"
Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp -noreset >/dev/null 2>&1 & pids+=($!)
for _ in $(seq 50); do [ -s "$d/ekran" ] && break; sleep 0.2; done
export DISPLAY=:$(head -1 "$d/ekran")
for _ in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.2; done

mkdir -p "$d/ftp" "$d/ftps"
/usr/bin/python3 "$kok/tests/ftp_sunucu.py" 2121 "$d/ftp" >"$d/ftp.log" 2>&1 & pids+=($!)
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$d/k.pem" -out "$d/c.pem" -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost 2>/dev/null
cat "$d/k.pem" "$d/c.pem" >"$d/sunucu.pem"
cert-sync --quiet --user "$d/c.pem"
/usr/bin/python3 "$kok/tests/ftp_sunucu.py" 2990 "$d/ftps" "$d/sunucu.pem" kul sif >"$d/ftps.log" 2>&1 & pids+=($!)

id kopyalatest >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin kopyalatest
export KOPYALA_TEST_SFTP_SIFRE=$(openssl rand -hex 12)
echo "kopyalatest:$KOPYALA_TEST_SFTP_SIFRE" | chpasswd
find /home/kopyalatest -mindepth 1 -maxdepth 1 -name 'h*' -exec rm -rf {} +
mkdir -p /run/sshd
ssh-keygen -q -t ed25519 -N "" -f "$d/anahtar"
cat >"$d/sshd_config" <<SSHD
Port 2222
ListenAddress 127.0.0.1
HostKey $d/anahtar
PidFile $d/sshd.pid
AllowUsers kopyalatest
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
Subsystem sftp internal-sftp
SSHD
/usr/sbin/sshd -f "$d/sshd_config" -E "$d/sshd.log"
for log in ftp ftps; do
    for _ in $(seq 50); do grep -q ">>> starting" "$d/$log.log" && break; sleep 0.2; done
    grep -q ">>> starting" "$d/$log.log" || { cat "$d/$log.log"; exit 1; }
done

# A newer build (version 99.0.0) in an update channel folder for the update test.
export KOPYALA_TEST_KANAL=$d/kanal
dotnet build "$kok/src" -c Release -p:Version=99.0.0 -p:IntermediateOutputPath="$d/kanal-obj/" -o "$d/kanal/KOPYALA" -nologo -v q >/dev/null
printf '{"surum": "99.0.0", "sha256": "%s", "notlar": "deneme"}\n' "$(sha256sum "$d/kanal/KOPYALA/KOPYALA.exe" | cut -d' ' -f1)" >"$d/kanal/KOPYALA/surum.json"

dotnet test "$kok/tests/KOPYALA.Tests" -nologo ${KOPYALA_TEST_SUZGEC:+--filter "$KOPYALA_TEST_SUZGEC"} 2>&1 | tee "$d/test.log"
sonuc=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' "$d/test.log" | tail -1
exit "$sonuc"
