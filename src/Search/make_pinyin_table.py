#!/usr/bin/env python3
"""Builds PinyinTable.bin, the table PinyinTable.Read reads, from Unihan_Readings.txt of Debian's
unicode-data package: toneless readings (u with diaeresis written v) for U+3400..U+9FFF, kMandarin
first, then the further readings of kHanyuPinyin.

Usage: python3 make_pinyin_table.py [/usr/share/unicode/Unihan_Readings.txt.bz2] [PinyinTable.bin]
"""
import bz2
import os
import struct
import sys
import unicodedata

FIRST, LAST = 0x3400, 0x9FFF


def toneless(reading):
    text = unicodedata.normalize("NFD", reading.lower()).replace("u\u0308", "v")
    return "".join(c for c in text if unicodedata.category(c) != "Mn")


def main():
    source = sys.argv[1] if len(sys.argv) > 1 else "/usr/share/unicode/Unihan_Readings.txt.bz2"
    target = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "PinyinTable.bin")
    mandarin, hanyu = {}, {}
    with bz2.open(source, "rt", encoding="utf-8") as lines:
        for line in lines:
            parts = line.rstrip("\n").split("\t")
            if len(parts) != 3 or not parts[0].startswith("U+"):
                continue
            code = int(parts[0][2:], 16)
            if not FIRST <= code <= LAST:
                continue
            if parts[1] == "kMandarin":
                mandarin[code] = parts[2].split()
            elif parts[1] == "kHanyuPinyin":
                hanyu[code] = [r for entry in parts[2].split() for r in entry.split(":", 1)[1].split(",")]

    readings, syllables, index = [], [], {}
    for code in range(FIRST, LAST + 1):
        ordered = []
        for reading in mandarin.get(code, []) + hanyu.get(code, []):
            plain = toneless(reading)
            if plain and plain not in ordered:
                ordered.append(plain)
        for plain in ordered:
            if plain not in index:
                index[plain] = len(syllables)
                syllables.append(plain)
        readings.append([index[p] for p in ordered])

    blob = "\n".join(syllables).encode("utf-8")
    with open(target, "wb") as out:
        out.write(struct.pack("<HI", len(syllables), len(blob)))
        out.write(blob)
        out.write(struct.pack("<HH", FIRST, LAST))
        for ids in readings:
            out.write(struct.pack("<B", len(ids)))
            out.write(struct.pack("<%dH" % len(ids), *ids))
    print("%d syllables, %d readings, %d characters with a reading" % (
        len(syllables), sum(len(r) for r in readings), sum(1 for r in readings if r)))


if __name__ == "__main__":
    main()
