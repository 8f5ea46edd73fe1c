#!/usr/bin/env bash
# Builds both parts, the stand-ins, the example and the tests in Release, and puts the Win32
# stand-in (stubs/win32) and the Air Command stand-in beside QualeNo.exe.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -c Release -v q QualeNo.slnx
out=QualeNo/bin/Release/net48
gcc -Wall -shared -fPIC -pthread -o "$out/libwin32.so" stubs/win32/win32.c
cp stubs/win32/QualeNo.exe.config stubs/AirCommand.exe "$out/"
