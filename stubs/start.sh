#!/usr/bin/env bash
# Starts AI_BUDDY here: builds it and the stand-ins, starts the stand-in for Gmail's SMTP server
# (smtp.gmail.com pointed at this machine, its certificate trusted by Mono), then runs the program
# under Mono, under Xvfb when there is no display.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
state="${AI_BUDDY_STUB_STATE:-$HOME/.local/share/ai_buddy_stubs}"
smtp_user="${AI_BUDDY_SMTP_USER:-notes.sender@gmail.com}"
smtp_password="${AI_BUDDY_SMTP_PASSWORD:-abcdefghijklmnop}"

bash "$root/stubs/install.sh"
bash "$root/stubs/build.sh"
dotnet build -c Release -nologo -v q "$root/src"
export PATH="$root/stubs/bin:$HOME/.dotnet/tools:$PATH"
export LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
command -v pwsh >/dev/null || dotnet tool install --global PowerShell --version 7.6.10 \
    || echo "PowerShell was not installed: the Setup tab's script windows will not open." >&2

mkdir -p "$state"
if [ ! -f "$state/smtp.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AI_BUDDY stand-in CA" \
        -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=smtp.gmail.com" \
        -keyout "$state/smtp.key" -out "$state/smtp.csr" 2>/dev/null
    openssl x509 -req -days 3650 -in "$state/smtp.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
        -extfile <(echo "subjectAltName=DNS:smtp.gmail.com") -out "$state/smtp.crt" 2>/dev/null
    cp "$state/ca.crt" /usr/local/share/ca-certificates/ai_buddy_stand_in_ca.crt
    update-ca-certificates >/dev/null   # ca-certificates-mono hands the CA on to Mono's store
fi
grep -q " smtp.gmail.com" /etc/hosts || echo "127.0.0.1 smtp.gmail.com" >> /etc/hosts
if ! (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; then
    /usr/bin/python3 "$root/stubs/smtp_server.py" --cert "$state/smtp.crt" --key "$state/smtp.key" \
        --user "$smtp_user" --password "$smtp_password" --mail-folder "$state/mail" > "$state/smtp.log" 2>&1 &
    sleep 1
fi

program="$root/src/bin/Release/net48/AI_BUDDY.exe"
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$program"
fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" mono "$program"
