#!/usr/bin/env bash
# Stand-in for the engine executables (not the real engine): builds the stub and lays out fake VODKA / LarpCity packages and a 4.5.0 launcher update with a manifest signed by the stand-in portal's key.
# usage: stubs/engine/make-packages.sh [OUT]   (default OUT = stubs/out)
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
OUT="${1:-$HERE/../out}"
mkdir -p "$OUT"; OUT="$(cd "$OUT" && pwd)"

dotnet build "$HERE/Engine.csproj" -c Release -nologo -v q
EXE="$HERE/bin/Release/net48/Engine.exe"

# 1. game root
mkdir -p "$OUT/root/Game"
cp "$EXE" "$OUT/root/Game/game_scarlett_master.exe"
cat > "$OUT/root/Game/appxmanifest.xml" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">
  <Identity Name="GX.Test" Version="1.0.0.0"/>
</Package>
XML

# 2. VODKA package
V="$OUT/build/vodka-win64"
rm -rf "$V"; mkdir -p "$V/scripts" "$V/shader-replace"
cp "$EXE" "$V/vodka.exe"
cp "$EXE" "$V/vodka-launcher.exe"
printf 'Stand-in shader-replace folder (not the real engine). Drop replacement shaders here.\n' > "$V/shader-replace/readme.txt"
cat > "$V/scripts/get-runtimes.ps1" <<'PS'
# Stand-in runtime fetch script (not the real engine). Pinned components, SHA-256:
$Pinned = @(
  @{ Name = 'runtime-01'; Sha256 = '70A6D47D335B4A15180544C01A35B84474522A369DC582D85FE057313A3AEAA0' }
  @{ Name = 'runtime-02'; Sha256 = '66844F10251CC1C10619ED5D8E4E3224F564900EE6D69BA87D63DE782ADDAE40' }
  @{ Name = 'runtime-03'; Sha256 = '32041E51DB0CAB709A271B72A352281B690C2ABBD669A827809401A5DD23956B' }
  @{ Name = 'runtime-04'; Sha256 = 'D00B5B0AB29C3CA101B70C3A5ECB3A01B7EF33766A3383A28A18623083E6123E' }
  @{ Name = 'runtime-05'; Sha256 = 'D4216E39EBEF5F9B50A6712EBB37BEEB5379862A67733A9999C651F21592AAF0' }
  @{ Name = 'runtime-06'; Sha256 = 'B1D7395AEBD7B9722841D64DCF7433680020B6A8E421F851C16D5BA0C2182EDF' }
  @{ Name = 'runtime-07'; Sha256 = '38EEA3B4209AFC455636EA372B5933D65FCC13BECEC6C84D101DCFC4D8648F75' }
  @{ Name = 'runtime-08'; Sha256 = '3ED9538DF724993BEA8A050195A6A78B9C8C8A566D5B05ADE477AAB3C390E90F' }
  @{ Name = 'runtime-09'; Sha256 = '443577E869352436FF7EC8F4D9C90418D3E95368436CE219261E0F4F07A38122' }
  @{ Name = 'runtime-10'; Sha256 = '5698C38E722318681F215C9FE68E45B9BEDD51378ACC699D8EEE26E961E57770' }
  @{ Name = 'runtime-11'; Sha256 = '8D59D49B36410DD6B62FEF2503A5871D347415BD85D943FA0848563A95DD50C7' }
  @{ Name = 'runtime-12'; Sha256 = '7B6F23E7D6F3AD6292F9308D2B42CDC3D82AE4E9B2ABB55F230279D83BEDD43D' }
  @{ Name = 'runtime-13'; Sha256 = 'CB251639994465F31D2178C16ACEDF1FF4F9CEF1C370A09782ED36D4C86C1DCA' }
  @{ Name = 'runtime-14'; Sha256 = '3027F23CA5A46DD9CB8183FBD522983A86F64D7DAAC5982912BF9F214671F294' }
  @{ Name = 'runtime-15'; Sha256 = 'EBF83C07FB3B2939908C3795D887AFDE3161C89A28BA391724EFC784CE1BDABE' }
)
foreach ($c in $Pinned) { Write-Host "would fetch $($c.Name) ($($c.Sha256))" }
PS

# zip helper: zip_tree SRC_PARENT TOPDIR ZIPFILE  (plain files + zero-length dir entries, no symlinks)
zip_tree() {
  python3 - "$1" "$2" "$3" <<'PY'
import os, sys, zipfile
parent, top, dest = sys.argv[1:4]
os.makedirs(os.path.dirname(dest), exist_ok=True)
with zipfile.ZipFile(dest, "w", zipfile.ZIP_DEFLATED) as z:
    for d, dirs, files in os.walk(os.path.join(parent, top)):
        dirs.sort(); files.sort()
        rel = os.path.relpath(d, parent).replace(os.sep, "/")
        zi = zipfile.ZipInfo(rel + "/", (2020, 1, 1, 0, 0, 0))
        zi.external_attr = (0o40755 << 16) | 0x10  # unix dir + MS-DOS directory flag
        z.writestr(zi, b"")
        for f in files:
            p = os.path.join(d, f)
            if os.path.islink(p): raise SystemExit("symlink not allowed: " + p)
            z.write(p, rel + "/" + f)
PY
}
zip_tree "$OUT/build" vodka-win64 "$OUT/releases/skuza-oss/vodka/v0.7.7/vodka-win64.zip"

# 3. LarpCity packages
for VARIANT in NVIDIA AMD; do
  lower="$(echo "$VARIANT" | tr 'A-Z' 'a-z')"
  B="$OUT/build/larp-$lower"
  rm -rf "$B"; mkdir -p "$B/Larp/bin"
  cp "$EXE" "$B/Larp/bin/larp.exe"
  printf '# Stand-in launch script (not the real engine).\n& "$PSScriptRoot\\larp.exe" @args\n' > "$B/Larp/bin/launch.ps1"
  sha="$(sha256sum "$B/Larp/bin/larp.exe" | cut -d' ' -f1 | tr 'a-f' 'A-F')"
  printf 'LarpCity v1.3.2 Windows %s\nStand-in build (not the real engine).\nlarp.exe SHA-256: %s\n' "$VARIANT" "$sha" > "$B/Larp/BUILD.txt"
  zip_tree "$B" Larp "$OUT/releases/larpcity/larp/v1.3.2/larp-v1.3.2-windows-$lower-full.zip"
done
# 4. launcher update: this launcher's own source built again as 4.5.0, served by the stand-in
#    download host with a manifest signed by the stand-in portal's key (stubs/releases/signing-key.pem),
#    whose public half is res/GXUpdatePublicKey.xml.
L="$OUT/build/launcher-4.5.0"
dotnet build "$HERE/../../GXLauncher.csproj" -c Release -nologo -v q -p:Version=4.5.0 -p:AssemblyVersion=4.5.0.0 \
  -p:FileVersion=4.5.0.0 -p:IntermediateOutputPath="$OUT/build/launcher-obj/" -p:OutputPath="$L/"
P="$OUT/releases/ixnomex.example/gx"; mkdir -p "$P" "$OUT/releases/launcher-portal.example"
cp "$L/GALLERA PORTS Launcher.exe" "$P/GALLERA-PORTS-Launcher-4.5.0.exe"
url="https://ixnomex.example/gx/GALLERA-PORTS-Launcher-4.5.0.exe"; sha="$(sha256sum "$P/GALLERA-PORTS-Launcher-4.5.0.exe" | cut -d' ' -f1)"
sig="$(printf 'IXNOMEX-LAUNCHER-V1\n4.5.0\n%s\n%s\n' "$url" "$sha" | openssl dgst -sha256 -sign "$HERE/../releases/signing-key.pem" | base64 -w0)"
printf '{"version":"4.5.0","url":"%s","sha256":"%s","signature":"%s"}\n' "$url" "$sha" "$sig" > "$OUT/releases/launcher-portal.example/updates.json"
echo "packages in $OUT/releases"
