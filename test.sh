#!/usr/bin/env bash
# Builds the solution and runs every test. The secret-store tests need a Secret Service, so the
# tests run inside a private D-Bus session with an unlocked gnome-keyring whose keyrings live in a
# temporary folder. Arguments are passed on to dotnet test; its exit code is this script's.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${EVRIZO_TEST_BUS:-}" ]; then
  exec env EVRIZO_TEST_BUS=1 dbus-run-session -- bash "$0" "$@"
fi
keyrings=$(mktemp -d)
trap 'rm -rf "$keyrings"' EXIT
eval "$(echo pw | XDG_DATA_HOME="$keyrings" gnome-keyring-daemon --unlock --components=secrets)"
export GNOME_KEYRING_CONTROL
dotnet build Evrizo.slnx
dotnet test Evrizo.slnx --no-build "$@"
