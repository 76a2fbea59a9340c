#!/bin/sh
# Installs what the build, the programs and the tests need from Debian.
set -e
apt-get update
# libgdcm-tools: gdcmconv decodes compressed DICOM for the fo-dicom 5 stand-in (Decoder.exe);
# dcmtk: the tests compress DICOM files and build a DICOMDIR with it.
apt-get install -y mono-complete libgdcm-tools dcmtk
