#!/usr/bin/env python3
"""Writes src/AlnoTo/Imaging/Vp8TokenTables.cs from the RFC 6386 tables in the Debian package
golang-golang-x-image-dev (golang.org/x/image/vp8, BSD-3-Clause): token.go, quant.go, pred.go and
reconstruct.go. Its b-mode order (DC, TM, VE, HE, RD, VR, LD, VL, HD, HU) is the one Vp8Encoder and
Vp8Prediction use, so the values are copied in their order, flattened to the encoder's rows.

    python3 AlnoTo.Imaging/tools/vp8_tables.py [/usr/share/gocode/src/golang.org/x/image/vp8]
"""
import os
import re
import sys

SRC = sys.argv[1] if len(sys.argv) > 1 else "/usr/share/gocode/src/golang.org/x/image/vp8"
OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "AlnoTo", "Imaging", "Vp8TokenTables.cs")


def block(file, name):
    """The numbers of the Go composite literal that follows `name = ... {`, in source order."""
    text = open(os.path.join(SRC, file)).read()
    m = re.search(r"\b" + re.escape(name) + r"\s*=\s*[^{]*\{", text)
    if not m:
        raise SystemExit(f"{name} not found in {file}")
    depth, i = 1, m.end()
    while depth:
        depth += {"{": 1, "}": -1}.get(text[i], 0)
        i += 1
    body = re.sub(r"//[^\n]*", "", text[m.end():i - 1])
    return [int(v) for v in re.findall(r"\d+", body)]


def rows(values, per_row, indent="        "):
    return "\n".join(indent + ", ".join(str(v) for v in values[k:k + per_row]) + ","
                     for k in range(0, len(values), per_row))


coeff = block("token.go", "defaultTokenProb")
update = block("token.go", "tokenProbUpdateProb")
bmode = block("pred.go", "predProb")
dc = block("quant.go", "dequantTableDC")
ac = block("quant.go", "dequantTableAC")
bands = block("reconstruct.go", "bands")
cat = block("reconstruct.go", "cat3456")
zigzag = block("reconstruct.go", "zigzag")

assert len(coeff) == len(update) == 4 * 8 * 3 * 11
assert len(bmode) == 10 * 10 * 9 and len(dc) == len(ac) == 128
assert len(bands) == 17 and len(zigzag) == 16 and len(cat) == 4 * 12
assert all(1 <= v <= 255 for v in coeff + update + bmode)
# cat3..cat6 carry 3, 4, 5 and 11 extra bits; the Go rows are padded with zeros to 12.
cats = [cat[12 * k:12 * k + n] for k, n in enumerate([3, 4, 5, 11])]
assert all(0 not in c for c in cats)

cs = f"""namespace AlnoTo.Imaging;

/// <summary>
/// The fixed VP8 tables of RFC 6386: default token probabilities and their update probabilities
/// (13.4, 13.5), key-frame sub-block mode probabilities (11.5), dequantisation steps (14.1), the
/// coefficient bands, the extra-bit probabilities of the categories 3 to 6 (13.2) and the zigzag
/// order. Written by AlnoTo.Imaging/tools/vp8_tables.py from the Debian package
/// golang-golang-x-image-dev (golang.org/x/image/vp8, BSD-3-Clause); do not edit by hand.
/// </summary>
internal static class Vp8TokenTables
{{
    /// <summary>DC dequantisation step by quantiser index 0..127.</summary>
    public static readonly int[] DcQuant =
    [
{rows(dc, 16)}
    ];

    /// <summary>AC dequantisation step by quantiser index 0..127.</summary>
    public static readonly int[] AcQuant =
    [
{rows(ac, 16)}
    ];

    /// <summary>Band of each coefficient position; the 17th entry serves the position after the last.</summary>
    public static readonly byte[] Bands = [{", ".join(map(str, bands))}];

    /// <summary>Raster position of each zigzag index.</summary>
    public static readonly byte[] Zigzag = [{", ".join(map(str, zigzag))}];

    /// <summary>Extra-bit probabilities of the token categories 3, 4, 5 and 6, most significant bit first.</summary>
    public static readonly byte[][] Categories =
    [
{rows(cats[0], 16)[:-1].replace("        ", "        [", 1)}],
{rows(cats[1], 16)[:-1].replace("        ", "        [", 1)}],
{rows(cats[2], 16)[:-1].replace("        ", "        [", 1)}],
{rows(cats[3], 16)[:-1].replace("        ", "        [", 1)}],
    ];

    /// <summary>Default token probabilities, flat [type 4][band 8][context 3][node 11].</summary>
    public static ReadOnlySpan<byte> CoeffProbabilities =>
    [
{rows(coeff, 11)}
    ];

    /// <summary>Probabilities that a token probability is updated in the frame header, same layout.</summary>
    public static ReadOnlySpan<byte> CoeffUpdateProbabilities =>
    [
{rows(update, 11)}
    ];

    /// <summary>Key-frame sub-block mode probabilities, flat [above mode][left mode][node 9], modes 0 DC, 1 TM, 2 VE, 3 HE, 4 RD, 5 VR, 6 LD, 7 VL, 8 HD, 9 HU.</summary>
    public static ReadOnlySpan<byte> BModeProbabilities =>
    [
{rows(bmode, 9)}
    ];

    /// <summary>Index of the 11 node probabilities for coefficient type, position <paramref name="n"/> (0..16) and context.</summary>
    public static int ProbaIdx(int type, int n, int ctx) => ((((type * 8) + Bands[n]) * 3) + ctx) * 11;
}}
"""
with open(OUT, "w") as f:
    f.write(cs)
print(OUT)
