#!/usr/bin/env python3
# Writes silent placeholder XACT files for 002_ProjectB: Content/snd_project.xgs
# (AudioEngine settings: categories Global/Default/Music plus the standard cue
# variables Distance/OrientationAngle that MonoGame's Cue.Apply3D looks up),
# Content/snd_wavebank.xwb (in-memory wave bank "snd_wavebank" with one 0.1 s
# 16-bit mono 22050 Hz wave of zeros) and Content/snd_soundbank.xsb (one simple
# cue per name -> one simple sound -> that wave; snd_music in category Music,
# the rest in Default). The original XACT project is not available and no tool
# on this platform builds XACT files, so the binary layout here is written by
# hand to what MonoGame 3.8.3's AudioEngine/WaveBank/SoundBank readers parse.
# Fields those readers skip (CRCs, timestamps, name/hash tables) are 0 or ~0.
# Usage: python3 tools/make_xact.py   (rerun any time; output is deterministic)
import os
import struct

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "002_ProjectB", "Content")
BANK = "snd_wavebank"
CATEGORIES = [("Global", 0xFFFF, 0x02), ("Default", 0, 0x02), ("Music", 0, 0x03)]  # name, parent, flags (2=public, 1=music)
MUSIC, DEFAULT = 2, 1
CUES = [("snd_ambient_breeze", DEFAULT), ("snd_wind", DEFAULT), ("snd_music", MUSIC),
        ("snd_splash_run", DEFAULT), ("snd_quick_wind", DEFAULT),
        ("snd_gate_unclean", DEFAULT), ("snd_gate_clean", DEFAULT)]
FLT_MAX = 3.4028234663852886e38
# name, flags (1=public 2=readonly 4=per-cue instance 8=reserved), init, min, max
VARIABLES = [("SpeedOfSound", 0x09, 343.5, 0.0, 1000000.0),
             ("Distance", 0x0F, 0.0, 0.0, FLT_MAX),
             ("OrientationAngle", 0x0F, 0.0, -180.0, 180.0),
             ("DopplerPitchScalar", 0x0D, 1.0, 0.0, 4.0)]
RATE, SAMPLES = 22050, 2205
VOL_0DB = 0xB4  # XACT volume byte for 0 dB


def write(name, data):
    with open(os.path.join(OUT, name), "wb") as f:
        f.write(data)


def xgs():
    cat_names = b"".join(n.encode() + b"\0" for n, _, _ in CATEGORIES)
    var_names = b"".join(v[0].encode() + b"\0" for v in VARIABLES)
    cats = b"".join(struct.pack("<BHHBHBB", 0xFF, 0, 0, 0, parent, VOL_0DB, flags)
                    for _, parent, flags in CATEGORIES)
    vars_ = b"".join(struct.pack("<Bfff", f, i, lo, hi) for _, f, i, lo, hi in VARIABLES)
    hdr_len = 4 + 2 + 2 + 2 + 8 + 1 + 7 * 2 + 11 * 4
    o_cats = hdr_len
    o_vars = o_cats + len(cats)
    o_cat_names = o_vars + len(vars_)
    o_var_names = o_cat_names + len(cat_names)
    none = 0xFFFFFFFF
    hdr = struct.pack("<4sHHHQB7H11I", b"XGSF", 45, 42, 0, 0, 1,
                      len(CATEGORIES), len(VARIABLES), 0x16, 0x16, 0, 0, 0,
                      o_cats, o_vars, none, none, none, none,
                      o_cat_names, o_var_names, none, none, none)
    assert len(hdr) == hdr_len
    return hdr + cats + vars_ + cat_names + var_names


def xwb():
    align = 2048
    wave = bytes(SAMPLES * 2)
    # mini format: tag(2 bits, 0=PCM) | channels(3) | rate(18) | blockAlign(8) | 16-bit flag(1)
    fmt = 0 | (1 << 2) | (RATE << 5) | (2 << 23) | (1 << 31)
    bank_data = struct.pack("<II64sIIIIQ", 0, 1, BANK.encode(), 24, 0, align, 0, 0)
    meta = struct.pack("<IIIIII", SAMPLES << 4, fmt, 0, len(wave), 0, 0)
    hdr_len = 4 + 4 + 4 + 5 * 8
    o_data = hdr_len
    o_meta = o_data + len(bank_data)
    o_waves = align
    segs = [(o_data, len(bank_data)), (o_meta, len(meta)), (o_meta + len(meta), 0),
            (o_meta + len(meta), 0), (o_waves, len(wave))]
    hdr = struct.pack("<4sII", b"WBND", 46, 44) + b"".join(struct.pack("<II", *s) for s in segs)
    body = hdr + bank_data + meta
    return body + bytes(o_waves - len(body)) + wave


def xsb():
    names = b"".join(n.encode() + b"\0" for n, _ in CUES)
    hdr_len = 4 + 2 + 2 + 2 + 8 + 1 + 2 + 2 + 2 + 2 + 1 + 2 + 2 + 2 + 10 * 4 + 64
    o_banks = hdr_len
    o_cues = o_banks + 64
    o_sounds = o_cues + 5 * len(CUES)
    sound_len = 12  # bytes per simple sound record below
    o_names = o_sounds + sound_len * len(CUES)
    cues = b"".join(struct.pack("<BI", 0, o_sounds + i * sound_len) for i in range(len(CUES)))
    # simple sound: flags, category, volume, pitch, priority, (skipped u16), track, wave bank
    sounds = b"".join(struct.pack("<BHBhBHHB", 0, cat, VOL_0DB, 0, 0, 0, 0, 0) for _, cat in CUES)
    none = 0xFFFFFFFF
    hdr = struct.pack("<4sHHHQBHHHHBHHH10I64s", b"SDBK", 46, 43, 0, 0, 1,
                      len(CUES), 0, 0, len(CUES), 1, len(CUES), len(names), 0,
                      o_cues, none, o_names, none, none, none, o_banks, none, none, o_sounds,
                      b"snd_soundbank")
    assert len(hdr) == hdr_len
    return hdr + struct.pack("<64s", BANK.encode()) + cues + sounds + names


if __name__ == "__main__":
    os.makedirs(OUT, exist_ok=True)
    write("snd_project.xgs", xgs())
    write("snd_wavebank.xwb", xwb())
    write("snd_soundbank.xsb", xsb())
    print("wrote snd_project.xgs, snd_wavebank.xwb, snd_soundbank.xsb to", os.path.normpath(OUT))
