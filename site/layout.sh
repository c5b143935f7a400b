#!/usr/bin/env bash
# Lays the example site out in DIR with the assemblies of BIN: web.config, Global.asax, bin/, the
# registration feature's Products.xml and the pages and icon where the code links to them.
# Usage: site/layout.sh DIR BIN
set -euo pipefail
src="$(cd "$(dirname "$0")/.." && pwd)/src"
dir=$1
rm -rf "$dir"
mkdir -p "$dir/bin" "$dir/Features/Prirador/Products" "$dir/_layouts/SolleLia" \
  "$dir/_admin/Prirador.UrlShortener" "$dir/_layouts/images/Prirador.UrlShortener"
cp "$2"/*.dll "$dir/bin/"
cp "$(dirname "$0")/web.config" "$(dirname "$0")/Global.asax" "$dir/"
cp "$src/Prirador/EventHandlers/Features/Products/Products.xml" "$dir/Features/Prirador/Products/"
cp "$src/SolleLia/Layouts/SolleLia/GenerateMenu.aspx" "$dir/_layouts/SolleLia/"
cp "$src/SolleLia/Layouts/SolleLia/SolleLiaSettings.aspx" "$dir/_admin/Prirador.UrlShortener/"
cp "$src/SolleLia/Layouts/SolleLia/images/attention.gif" "$dir/_layouts/images/Prirador.UrlShortener/"
