#!/bin/sh
# Runs the dpih example under Mono on made-up .inf files. Under Mono the Windows and system folders
# are empty strings: the helper reads "\inf" (= /inf with MONO_IOMAP=all) and starts "\pnputil.exe",
# which Mono looks for at /pnputil.exe and runs from the working directory.
set -e
cd "$(dirname "$0")"
dotnet build ../../stubs/pnputil -nologo -v q
dotnet build . -nologo -v q
install -m 755 ../../stubs/pnputil/bin/Debug/net48/pnputil.exe /pnputil.exe
work=$(mktemp -d); ln -s /pnputil.exe "$work/\\pnputil.exe"
mkdir -p /inf
inf() { printf '[Version]\r\nSignature="$WINDOWS NT$"\r\nClass=SmartCardReader\r\nProvider=%%MFG%%\r\n%s\r\n\r\n[Strings]\r\nMFG="%s"\r\n' "$2" "$3" > "/inf/$1"; }
inf oem90.inf "DriverVer=05/10/2019,1.4.0.12" "DALTAVIK SCT"
inf oem91.inf "DriverVer = 11/02/2021, 1.5.2.3 ; update" "DALTAVIK SCT"
inf oem92.inf "DriverVer=03/15/2023,1.10.0.1" "DALTAVIK SCT"
inf oem93.inf "DriverVer=07/01/2022,10.0.0.0" "Other Vendor"
inf oem94.inf "" "DALTAVIK SCT"
# a card reader in Mono's file-based registry (HKLM\SOFTWARE\Microsoft\Cryptography\Calais\Readers)
mkdir -p "/etc/mono/registry/LocalMachine/software/microsoft/cryptography/calais/readers/example reader 0"
echo "inf before: $(ls /inf | tr '\n' ' ')"
exe="$PWD/bin/Debug/net48/dpih.example.exe"
(cd "$work" && MONO_IOMAP=all mono "$exe")
echo "inf after:  $(ls /inf | tr '\n' ' ')"
rm -r "$work"
