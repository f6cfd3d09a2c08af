#!/bin/sh
# Seeds the stand-ins' state from stubs/data for the programs in a product folder (default out/):
# STANDIN_DIR is <folder>/standin, MONO_REGISTRY_PATH <folder>/registry, and registrykey.ini goes
# beside the programs. What is already there is kept, so the state lives on between runs.
set -e
data=$(cd "$(dirname "$0")/data" && pwd)
product=$(cd "${1:-$(dirname "$0")/../out}" && pwd)/
# The installer also leaves the debug log folder the registry names, and MiddleLayer, which holds
# the scanning engine's .config files that the SwitchBoard edits too.
mkdir -p "$product/standin" "$product/registry" "$product/MiddleLayer" "$product/DebugLogs"
for f in "$data"/*.txt "$data"/*.ldif "$data"/*.xml; do cp -n "$f" "$product/standin/"; done
cp -n "$data/registrykey.ini" "$product"
cd "$data/registry"
find . -type f | while read -r f; do
	[ -e "$product/registry/$f" ] && continue
	mkdir -p "$product/registry/$(dirname "$f")"
	sed "s|@PRODUCTPATH@|$product|g" "$f" > "$product/registry/$f"
done
