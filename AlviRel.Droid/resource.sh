#!/usr/bin/env bash
# Makes the Android head's Resource class from AndroidManifest.xml and Resources/ with Debian's aapt,
# as the Android build does: aapt numbers the resources (0x7f...) and writes R.java, which becomes
# <output folder>/Resource.designer.cs (class AlviRel.Droid.Resource). Android wants resource file
# names in lower case, so aapt gets lower-case copies; the C# names stay as the files are named.
# Usage: resource.sh <output folder>   (aapt comes with setup.sh)
set -euo pipefail
cd "$(dirname "$0")"
framework=/usr/share/android-framework-res/framework-res.apk
if ! command -v aapt >/dev/null || [ ! -f "$framework" ]; then
    echo "resource.sh: error: aapt or $framework is missing; run 'bash AlviRel.Droid/setup.sh' as root" >&2
    exit 1
fi
out="$1"
rm -rf "$out/res" "$out/gen"
mkdir -p "$out/gen"
names=""
for f in Resources/*/*; do
    kind=$(basename "$(dirname "$f")") name=$(basename "$f")
    mkdir -p "$out/res/$kind"
    cp "$f" "$out/res/$kind/${name,,}"
    names="$names ${name%%.*}"
done
aapt package -f -m -J "$out/gen" -M AndroidManifest.xml -S "$out/res" -I "$framework"
awk -v names="$names" '
BEGIN {
    n = split(names, a, " ")
    for (i = 1; i <= n; i++) file[tolower(a[i])] = a[i]
    print "// Made by AlviRel.Droid/resource.sh with aapt from AndroidManifest.xml and Resources/; do not edit."
    print "namespace AlviRel.Droid\n{\n    public partial class Resource\n    {"
}
/public static final class [a-z]+ \{/ { print "        public static class " toupper(substr($5, 1, 1)) substr($5, 2) "\n        {" }
/public static final int / { split($5, p, "="); sub(/;/, "", p[2]); print "            public const int " (p[1] in file ? file[p[1]] : p[1]) " = " p[2] ";" }
/^    }$/ { print "        }" }
END { print "    }\n}" }' "$out/gen/alvirel/droid/R.java" > "$out/Resource.designer.cs"
