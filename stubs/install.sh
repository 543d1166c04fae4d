#!/usr/bin/env bash
# Installs the Debian packages that building, testing and running AI_BUDDY here need, where missing:
# Mono and WinForms, Xvfb, and what the stand-ins of stubs/ hand on to.
set -euo pipefail
packages=(mono-complete xvfb xauth gcc git gh xterm python3-aiosmtpd ca-certificates-mono openssl)
missing=()
for package in "${packages[@]}"; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi
