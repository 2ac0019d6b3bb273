#!/bin/sh
# Stand-in (Linux) for Windows PowerShell (powershell.exe), not PowerShell: copied beside each
# program as powershell.exe by stubs/native/native.targets, where ElevatedShell starts it. It takes
# the same arguments, decodes -EncodedCommand (base64 of UTF-16LE) and appends the script it got to
# powershell-stand-in.log in the temp folder. It runs nothing, changes nothing and exits 0.
log="${TMPDIR:-/tmp}/powershell-stand-in.log"
while [ $# -gt 0 ]; do
  if [ "$1" = "-EncodedCommand" ] && [ $# -gt 1 ]; then
    { printf '%s' "$2" | base64 -d | iconv -f UTF-16LE -t UTF-8; echo; } >> "$log"
  fi
  shift
done
exit 0
