#!/usr/bin/env bash
# Fetches Font Awesome Free from the npm registry (pinned version) and writes glyphs/glyphs.txt: one
# line per icon, "<style>/<name> <width> <height> <svg path data>", from the package's SVG outlines
# (the same shapes its fonts carry). Run by the project's build; its output is not committed.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/glyphs/.done" ] && exit 0
mkdir -p "$here/.cache" "$here/glyphs"
cd "$here/.cache"
if [ ! -d package ]; then
  tgz=$(npm pack --silent "@fortawesome/fontawesome-free@6.7.2" | tail -1)
  tar xzf "$tgz" && rm -f "$tgz"
fi
node -e '
const fs = require("fs"), path = require("path");
const out = [];
for (const style of ["solid", "regular", "brands"]) {
  const dir = path.join("package", "svgs", style);
  for (const file of fs.readdirSync(dir).sort()) {
    const svg = fs.readFileSync(path.join(dir, file), "utf8");
    const box = /viewBox="0 0 (\d+) (\d+)"/.exec(svg), d = /<path d="([^"]+)"/.exec(svg);
    if (box && d) out.push(`${style}/${file.replace(/\.svg$/, "")} ${box[1]} ${box[2]} ${d[1]}`);
  }
}
fs.writeFileSync(process.argv[1], out.join("\n") + "\n");
' "$here/glyphs/glyphs.txt"
touch "$here/glyphs/.done"
