#!/usr/bin/env bash
# Builds the tree-sitter C runtime and the grammars the profiles name into shared libraries in
# native/, from the sources the npm registry serves (pinned versions). Run by the binding's build;
# its output is not committed.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/native"
cache="$here/.cache"
[ -f "$out/.done" ] && exit 0
mkdir -p "$out" "$cache"
cd "$cache"

# package@version  grammar-name:source-dir-in-package ...
packages=(
  "tree-sitter@0.25.1"
  "tree-sitter-python@0.25.0 python:src"
  "tree-sitter-javascript@0.25.0 javascript:src"
  "tree-sitter-typescript@0.23.2 typescript:typescript/src tsx:tsx/src"
  "tree-sitter-java@0.23.5 java:src"
  "tree-sitter-php@0.24.2 php:php/src"
  "tree-sitter-cpp@0.23.4 cpp:src"
  "tree-sitter-rust@0.24.0 rust:src"
  "tree-sitter-go@0.25.0 go:src"
  "tree-sitter-ruby@0.23.1 ruby:src"
  "tree-sitter-scala@0.24.0 scala:src"
  "tree-sitter-kotlin@0.3.8 kotlin:src"
  "tree-sitter-dart@1.0.0 dart:src"
)

ext=so; [ "$(uname)" = Darwin ] && ext=dylib
pids=()
for entry in "${packages[@]}"; do
  read -r spec grammars <<<"$entry"
  name=${spec%@*}
  if [ ! -d "$name" ]; then
    tgz=$(npm pack --silent "$spec" | tail -1)
    mkdir -p "$name" && tar xzf "$tgz" -C "$name" && rm -f "$tgz"
  fi
  if [ "$name" = tree-sitter ]; then
    lib="$name/package/vendor/tree-sitter/lib"
    gcc -O2 -fPIC -shared -std=c11 -D_DEFAULT_SOURCE -I"$lib/include" -I"$lib/src" "$lib/src/lib.c" -o "$out/libtree-sitter.$ext" &
    pids+=($!)
    continue
  fi
  for g in $grammars; do
    dir="$name/package/${g#*:}"
    srcs=("$dir/parser.c"); [ -f "$dir/scanner.c" ] && srcs+=("$dir/scanner.c")
    gcc -O1 -fPIC -shared -std=c11 -I"$dir" "${srcs[@]}" -o "$out/libtree-sitter-${g%%:*}.$ext" &
    pids+=($!)
  done
done
for p in "${pids[@]}"; do wait "$p"; done
touch "$out/.done"
