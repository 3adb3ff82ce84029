#!/usr/bin/env bash
# Installs what the build and the runs need beside the .NET SDK, when missing: Mono, Xvfb, libgdiplus,
# Mono's certificate tools and openssl (Debian packages).
set -euo pipefail
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v cert-sync >/dev/null || ! command -v openssl >/dev/null; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y mono-devel xvfb libgdiplus ca-certificates-mono openssl
fi
