#!/usr/bin/env bash
# Stand-in for the Microsoft Access ODBC driver: installs unixODBC and Debian's SQLite ODBC driver,
# builds access_odbc_shim.c against that driver and registers it in unixODBC under the Access
# driver's name, so that MsAccessDbImpl's connection string opens an SQLite file. Safe to run twice.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
name='Microsoft Access Driver (*.mdb, *.accdb)'
missing=()
for package in unixodbc unixodbc-dev libsqliteodbc gcc; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi
driver="/usr/lib/$(gcc -print-multiarch)/odbc/libsqlite3odbc.so"
[ -f "$driver" ] || { echo "install.sh: no SQLite ODBC driver at $driver" >&2; exit 1; }
shim=/usr/local/lib/libaccess_odbc_shim.so
gcc -shared -fPIC -O2 -o "$shim" "$here/access_odbc_shim.c" -Wl,--no-as-needed,-rpath,"$(dirname "$driver")" "$driver" -ldl
odbcinst -u -d -n "$name" >/dev/null 2>&1 || true
printf '[%s]\nDescription=SQLite ODBC driver standing in for MS Access\nDriver=%s\nUsageCount=1\n' "$name" "$shim" \
  | odbcinst -i -d -r >/dev/null
odbcinst -q -d -n "$name"
