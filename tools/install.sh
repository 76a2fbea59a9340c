#!/usr/bin/env bash
# Installs what this machine needs from Debian to build, run and test the project.
# libgdcm-tools: gdcmconv decodes compressed DICOM for the fo-dicom 5 stand-in (Decoder.exe);
# dcmtk: the tests compress DICOM files, build a DICOMDIR and try the DICOM network jobs (storescp, echoscu, storescu) with it.
# openssh-server, python3, openssl, ca-certificates-mono: the cloud server and mail stand-ins (stubs/server, stubs/smtp).
# xdg-utils: Application.OpenURL hands files and links on to xdg-open (the instructions PDF).
# poppler-utils: the tests read the saved report PDF (pdftotext, pdfimages).
set -euo pipefail
packages=(mono-complete xvfb xauth xdotool fonts-roboto-unhinted gcc make libc6-dev libgdcm-tools dcmtk openssh-server python3 openssl ca-certificates-mono xdg-utils poppler-utils)
missing=()
for p in "${packages[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${missing[@]}" >/dev/null
fi
# ProductManager reads HKLM\Software\Microsoft\Windows NT\CurrentVersion\ProductId, which Mono's registry
# (files under /etc/mono/registry) does not hold here: write it from this machine's own id.
csharp -e 'var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion"); if (key.GetValue("ProductId") == null) key.SetValue("ProductId", System.IO.File.ReadAllText("/etc/machine-id").Trim()); key.Close();'
