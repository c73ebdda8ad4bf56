#!/bin/sh
# Stand-in for the Windows registry's file types (HKEY_CLASSES_ROOT\.ext, value "Content Type"),
# which AudiobookList.MimeType reads. Mono's registry holds none, so this fills it from
# /etc/mime.types: one key for each extension of each audio/ and image/ type.
set -e
root=/etc/mono/registry/ClassesRoot
grep -E '^(audio|image)/' /etc/mime.types | while read -r type exts; do
  for ext in $exts; do
    mkdir -p "$root/.$ext"
    printf '<values><value name="Content Type" type="string">%s</value></values>\n' "$type" > "$root/.$ext/values.xml"
  done
done
