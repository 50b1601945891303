#!/usr/bin/env bash
# Writes the stand-in emulator's art placeholders into data/ (blank images of the right kind and
# size, the art archives, the backgrounds). Needs ImageMagick (convert) and 7z (p7zip-full). The
# files it made are kept in data/, so the build does not run it.
set -euo pipefail
cd "$(dirname "$0")/data"

img() { # img <file> <width> <height> <colour>
    mkdir -p "$(dirname "$1")"
    convert -size "$2x$3" "xc:$4" -strip "$1"
}

rm -rf snap titles icons bkground
# Snaps: vertical machines are taller than wide. pacman (a clone) has one too, for the audit's orphans.
img snap/puckman.png 224 288 '#203060'
img snap/pacman.png 224 288 '#302060'
img snap/sheriff.png 224 256 '#604020'
img snap/sf2.png 384 224 '#206040'
img snap/mslug.png 320 224 '#405020'
img snap/nes.png 256 240 '#505050'
img snap/a2600.png 320 228 '#503020'
img snap/nes/smb.png 256 240 '#2040a0'
img snap/a2600/combat.png 320 228 '#a04020'
# One art archive (zip) inside the snap folder; entries may sit in subfolders like loose files.
tmp=$(mktemp -d)
img "$tmp/asteroid.png" 400 300 '#101010'
img "$tmp/kidniki.png" 256 256 '#603060'
img "$tmp/nes/zelda.png" 256 240 '#40a040'
(cd "$tmp" && zip -q -X -r snap.zip asteroid.png kidniki.png nes)
mv "$tmp/snap.zip" snap/snap.zip
rm -rf "$tmp"

img titles/puckman.png 224 288 '#304070'
img titles/sf2.png 384 224 '#307050'
img titles/mslug.png 320 224 '#506030'
# A solid 7z, which the front end refuses with a warning at start. Its files sit in two solid
# blocks of two files each: SharpCompress 0.34.2 reports IsSolid only for more than one block.
tmp=$(mktemp -d)
img "$tmp/dkong.png" 224 256 '#702020'
img "$tmp/robotron.png" 292 240 '#207070'
img "$tmp/punchout.png" 256 448 '#707020'
img "$tmp/sfa2.png" 384 224 '#202070'
(cd "$tmp" && 7z a -bd -ms=2f -mx=9 titles.7z dkong.png robotron.png punchout.png sfa2.png >/dev/null)
mv "$tmp/titles.7z" titles/titles.7z
rm -rf "$tmp"

for entry in puckman:#e0c020 pacman:#e0e020 sheriff:#c08040 asteroid:#c0c0c0 dkong:#c04020 sf2:#2080c0 \
             mslug:#80a040 neogeo:#404040 nes:#a0a0a0 a2600:#806040; do
    img "icons/${entry%%:*}.ico" 32 32 "${entry#*:}"
done

# Backgrounds: the verification tests draw five different ones in a row.
img bkground/bk01.png 320 200 '#101828'
img bkground/bk02.png 320 200 '#281810'
img bkground/bk03.jpg 320 200 '#102818'
img bkground/bk04.png 320 200 '#202020'
img bkground/bk05.jpg 320 200 '#181028'
img bkground/bk06.png 320 200 '#f0f0f0'
