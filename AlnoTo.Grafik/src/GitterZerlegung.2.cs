/*
 * Turns the packed bit stream of a PDF mesh shading of type 4 to 7 into flat triangles whose
 * corners carry sRGB colors. The public entry checks the bit widths and the decode array, then
 * puts the bytes in one MeshBitReader inside a MeshContext that the parsers share, so every field
 * must be read in stream order because each read moves the same bit position. Type 4 builds
 * triangles from edge flags, type 5 splits a lattice of vertex rows into two triangles per cell,
 * and types 6 and 7 sample each patch on a grid. Parsing ends quietly at the end of the data, at a
 * flag it cannot continue from, or once the list holds more than MaxDreiecke triangles.
 */
using SysMath = System.Math;

namespace AlnoTo.Grafik;

/// <summary>
/// Zerlegt das Datenfeld der PDF-Shadings Typ 4–7 in Dreiecke.
/// </summary>
public static class GitterZerlegung
{
    /// <summary>
    /// Triangle cap: parsing stops as soon as the list count exceeds it, so a result can hold up to
    /// two triangles more than this value.
    /// </summary>
    public const int MaxDreiecke = 400_000;
    /// <summary>Unterteilung je Patch und Richtung.</summary>
    private const int PatchGrid = 6;

    public static List<GitterDreieck> Dreiecke(
        GitterVerlauf verlauf,
        Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe)
    {
        ArgumentNullException.ThrowIfNull(verlauf);
        return Dreiecke(verlauf.Typ, verlauf.Farbraum.Komponenten, verlauf.BitsJeKoordinate,
            verlauf.BitsJeKomponente, verlauf.BitsJeKennung, verlauf.Decode,
            verlauf.PunkteJeZeile, verlauf.Daten.ToArray(), farbe);
    }

    /// <summary>
    /// <c>farbe</c> erhält die in den Decode-Bereich abgebildeten Farbwerte in
    /// Farbraum-Reihenfolge und muss daraus fertige sRGB-Werte bilden.
    /// </summary>
    public static List<GitterDreieck> Dreiecke(
        int typ, int komponenten, int bitsJeKoordinate, int bitsJeKomponente, int bitsJeKennung,
        IReadOnlyList<double> decode, int? punkteJeZeile, byte[] daten,
        Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe)
    {
        ArgumentNullException.ThrowIfNull(decode);
        ArgumentNullException.ThrowIfNull(daten);
        ArgumentNullException.ThrowIfNull(farbe);
        // Accepted bit widths; only coordinates may use 24 or 32 bits, which still fit the uint
        // that MeshBitReader assembles.
        HashSet<int> coordinateBits = [1, 2, 4, 8, 12, 16, 24, 32];
        HashSet<int> componentBits = [1, 2, 4, 8, 12, 16];
        var tris = new List<GitterDreieck>();
        // Unsupported widths or a decode array too short for x, y and one min/max pair per
        // component give an empty list instead of an exception; with three components the array
        // needs at least 10 entries.
        if (!coordinateBits.Contains(bitsJeKoordinate) || !componentBits.Contains(bitsJeKomponente) ||
            decode.Count < 4 + 2 * komponenten)
        {
            return tris;
        }
        var ctx = new MeshContext(new MeshBitReader(daten), bitsJeKoordinate, bitsJeKomponente, komponenten, decode, farbe);
        switch (typ)
        {
            case 5 when punkteJeZeile is >= 2: ParseType5(ctx, punkteJeZeile.Value, tris); break;
            // Types 4, 6 and 7 read a flag before each element and accept only flag widths of 2, 4
            // or 8 bits; any other type, a type 5 row length below 2, or another width falls
            // through to an empty list.
            case 4 or 6 or 7 when bitsJeKennung is 2 or 4 or 8:
                if (typ == 4) ParseType4(ctx, bitsJeKennung, tris);
                else ParsePatches(ctx, bitsJeKennung, typ == 7, tris);
                break;
        }
        return tris;
    }

    private static GitterDreieck D(MeshVertex a, MeshVertex b, MeshVertex c) =>
        new GitterDreieck(P(a), P(b), P(c));

    private static GitterPunkt P(MeshVertex v) =>
        new GitterPunkt(v.X, v.Y, v.Color.R, v.Color.G, v.Color.B);

    private readonly record struct MeshVertex(double X, double Y, (byte R, byte G, byte B) Color);

    private sealed class MeshContext(
        MeshBitReader reader, int bitsCoord, int bitsComp, int components,
        IReadOnlyList<double> decode,
        Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe)
    {
        /// <summary>
        /// Largest raw value for a field of that width, e.g. 255 for 8 bits; a raw value that large
        /// maps to the upper decode bound.
        /// </summary>
        private readonly double _coordMax = SysMath.Pow(2d, bitsCoord) - 1d;
        private readonly double _compMax = SysMath.Pow(2d, bitsComp) - 1d;

        public MeshBitReader Reader { get; } = reader;

        /// <summary>
        /// Reads x then y, each bitsCoord wide, through decode[0..1] and decode[2..3]. If y is
        /// missing, the bits of x stay consumed, so callers end the parse after any false.
        /// </summary>
        public bool TryReadPoint(out (double X, double Y) point)
        {
            point = default;
            if (!Reader.TryReadBits(bitsCoord, out uint rawX) || !Reader.TryReadBits(bitsCoord, out uint rawY))
            {
                return false;
            }
            point = (DecodeValue(rawX, _coordMax, decode[0], decode[1]),
                DecodeValue(rawY, _coordMax, decode[2], decode[3]));
            return true;
        }

        public bool TryReadColor(out (byte R, byte G, byte B) rgb)
        {
            rgb = default;
            var values = new double[components];
            for (int i = 0; i < components; i++)
            {
                if (!Reader.TryReadBits(bitsComp, out uint raw))
                {
                    return false;
                }
                // Component i takes its range from decode entries 4+2i and 5+2i, e.g. component 1
                // from decode[6] and decode[7].
                values[i] = DecodeValue(raw, _compMax, decode[4 + 2 * i], decode[5 + 2 * i]);
            }
            rgb = farbe(values);
            return true;
        }

        public bool TryReadVertex(out MeshVertex vertex)
        {
            vertex = default;
            if (!TryReadPoint(out var point) || !TryReadColor(out var color))
            {
                return false;
            }
            vertex = new MeshVertex(point.X, point.Y, color);
            return true;
        }

        /// <summary>
        /// Linear map of the raw field onto [min, max]: with 8 bits, raw 51 and range 0 to 10 gives
        /// 51/255·10 = 2. A non-positive rawMax yields min.
        /// </summary>
        private static double DecodeValue(uint raw, double rawMax, double min, double max) =>
            rawMax <= 0d ? min : min + (raw / rawMax) * (max - min);
    }

    private sealed class MeshBitReader(byte[] data)
    {
        private long _bitPos;

        /// <summary>
        /// A request for zero or fewer bits returns 0 and succeeds without moving; if fewer than
        /// count bits remain, it fails and leaves the position unchanged.
        /// </summary>
        public bool TryReadBits(int count, out uint value)
        {
            value = 0;
            if (count <= 0)
            {
                return true;
            }
            long end = _bitPos + count;
            if (end > data.Length * 8L)
            {
                return false;
            }
            uint result = 0;
            for (int i = 0; i < count; i++)
            {
                long absolute = _bitPos + i;
                // absolute >> 3 picks the byte and 7 - (absolute & 7) the bit counted from its
                // top; reading 4 bits at bit 6 of the bytes 0x03, 0x80 collects 1, 1, 1, 0 and
                // returns 14.
                int bit = (data[absolute >> 3] >> (7 - (int)(absolute & 7))) & 1;
                result = (result << 1) | (uint)bit;
            }
            _bitPos = end;
            value = result;
            return true;
        }
    }

    /// <summary>Typ 4: Kennung 0 beginnt ein neues Dreieck aus drei Eckpunkten; 1 setzt mit den
    /// letzten beiden Ecken fort, 2 mit der ersten und der letzten Ecke.</summary>
    private static void ParseType4(MeshContext ctx, int bitsFlag, List<GitterDreieck> tris)
    {
        MeshVertex? a = null, b = null, c = null;
        do
        {
            if (!ctx.Reader.TryReadBits(bitsFlag, out uint flagBits))
            {
                break;
            }
            int flag = (int)flagBits;
            // The vertex after the flag is read before the flag is acted on, so it serves both as
            // the first corner of a new triangle and as the added corner of a continuation.
            if (!ctx.TryReadVertex(out var v))
            {
                break;
            }
            if (flag == 0)
            {
                if (!ctx.Reader.TryReadBits(bitsFlag, out _)
                    || !ctx.TryReadVertex(out var v1)
                    || !ctx.Reader.TryReadBits(bitsFlag, out _)
                    || !ctx.TryReadVertex(out var v2))
                {
                    break;
                }
                (a, b, c) = (v, v1, v2);
            }
            else if (flag == 1)
            {
                // A continuation before any flag-0 triangle has nothing to attach to and ends the
                // parse.
                if (a is null || b is null || c is null)
                {
                    break;
                }
                (a, b, c) = (b, c, v);
            }
            else
            {
                // Every flag other than 0 and 1 lands here: a is kept, c moves to b and the new
                // vertex becomes c.
                if (a is null || b is null || c is null)
                {
                    break;
                }
                (b, c) = (c, v);
            }
            tris.Add(D(a.Value, b.Value, c.Value));
        } while (tris.Count <= MaxDreiecke);
    }

    /// <summary>Typ 5: Gitter aus Zeilen mit je <paramref name="verticesPerRow"/> Eckpunkten.
    /// Eine unvollständige letzte Zeile fällt weg; jede Masche ergibt zwei Dreiecke.</summary>
    private static void ParseType5(MeshContext ctx, int verticesPerRow, List<GitterDreieck> tris)
    {
        var rows = new List<MeshVertex[]>();
        do
        {
            var row = new MeshVertex[verticesPerRow];
            bool vollstaendig = true;
            for (int i = 0; i < verticesPerRow; i++)
            {
                if (!ctx.TryReadVertex(out row[i]))
                {
                    vollstaendig = false;
                    break;
                }
            }
            if (!vollstaendig)
            {
                break;
            }
            rows.Add(row);
        } while ((long)rows.Count * verticesPerRow <= MaxDreiecke);
        // Each pair of adjacent rows and columns forms a cell split along the q to pBelow
        // diagonal; 3 rows of 4 vertices give 2·3 cells and 12 triangles.
        for (int r = 0; r + 1 < rows.Count; r++)
        {
            for (int i = 0; i + 1 < verticesPerRow; i++)
            {
                var (p, q, pBelow, qBelow) = (rows[r][i], rows[r][i + 1], rows[r + 1][i], rows[r + 1][i + 1]);
                tris.Add(D(p, q, pBelow));
                tris.Add(D(q, qBelow, pBelow));
                if (tris.Count > MaxDreiecke)
                {
                    return;
                }
            }
        }
    }

    /// <summary>Typ 6/7: Coons- bzw. Tensor-Patches. Kennung 1–3 übernimmt eine Randkurve und
    /// zwei Farben des vorigen Patches.</summary>
    private static void ParsePatches(MeshContext ctx, int bitsFlag, bool tensor, List<GitterDreieck> tris)
    {
        // Points still to read after the four taken over from the previous patch: 12 for tensor
        // patches, 8 for Coons patches, of which only the first 8 are kept.
        int remainingPoints = tensor ? 16 - 4 : 12 - 4;
        (double X, double Y)[]? prevPoints = null;
        (byte R, byte G, byte B)[]? prevColors = null;
        do
        {
            if (!ctx.Reader.TryReadBits(bitsFlag, out uint flagBits))
            {
                break;
            }
            int flag = (int)flagBits;
            var points = new (double X, double Y)[12]; // Die inneren Tensor-Punkte werden verworfen.
            var colors = new (byte R, byte G, byte B)[4];
            if (flag == 0)
            {
                int n = tensor ? 16 : 12;
                for (int i = 0; i < n; i++)
                {
                    if (!ctx.TryReadPoint(out var point))
                    {
                        return;
                    }
                    if (i < 12)
                    {
                        points[i] = point;
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    if (!ctx.TryReadColor(out colors[i]))
                    {
                        return;
                    }
                }
            }
            else
            {
                // Flags 1 to 3 continue the previous patch; with no previous patch, or for a flag
                // above 3, parsing ends.
                if (prevPoints is null || prevColors is null)
                {
                    break;
                }
                var shared = SharedEdge(flag);
                if (shared is null)
                {
                    break;
                }
                var sharedEdge = shared.Value;
                // Geteilt werden die vier Punkte der passenden Randkurve.
                for (int i = 0; i < 4; i++)
                {
                    // For flag 2 the previous points 6, 7, 8, 9 become points 0 to 3, and the
                    // previous colors 2 and 3 become colors 0 and 1.
                    points[i] = prevPoints[sharedEdge.Edge[i]];
                }
                colors[0] = prevColors[sharedEdge.PreceedingColor];
                colors[1] = prevColors[sharedEdge.SucceedingColor];
                for (int i = 0; i < remainingPoints; i++)
                {
                    if (!ctx.TryReadPoint(out var point))
                    {
                        return;
                    }
                    if (i < 8)
                    {
                        points[4 + i] = point;
                    }
                }
                if (!ctx.TryReadColor(out colors[2]) || !ctx.TryReadColor(out colors[3]))
                {
                    return;
                }
            }
            TessellatePatch(points, colors, tris);
            (prevPoints, prevColors) = (points, colors);
        } while (tris.Count <= MaxDreiecke);
    }

    /// <summary>Kennung 1/2/3: geteilte Punktindizes des vorigen Patches sowie die Indizes der
    /// vorangehenden und der nachfolgenden Farbe.</summary>
    private static (int[] Edge, int PreceedingColor, int SucceedingColor)? SharedEdge(int flag) => flag switch
    {
        1 => ([3, 4, 5, 6], 1, 2),
        2 => ([6, 7, 8, 9], 2, 3),
        3 => ([9, 10, 11, 0], 3, 0),
        _ => null,
    };

    /// <summary>
    /// Samples the patch as a Coons surface from its four boundary cubics on a 7×7 grid, then
    /// splits each of the 6×6 cells into two triangles, 72 per patch.
    /// </summary>
    private static void TessellatePatch((double X, double Y)[] p, (byte R, byte G, byte B)[] colors, List<GitterDreieck> tris)
    {
        // Corners p[0], p[9], p[6], p[3] serve as (u, v) = (0,0), (1,0), (1,1), (0,1); the curves
        // below start at those corners so that u or v grows along them.
        var (p00, p10, p11, p01) = (p[0], p[9], p[6], p[3]);
        var sTop = new (double, double)[] { p[0], p[11], p[10], p[9] };
        var sBottom = new (double, double)[] { p[3], p[4], p[5], p[6] };
        var sLeft = new (double, double)[] { p[0], p[1], p[2], p[3] };
        var sRight = new (double, double)[] { p[9], p[8], p[7], p[6] };
        var (c00, c10, c11, c01) = (colors[0], colors[3], colors[1], colors[2]);
        var grid = new MeshVertex[PatchGrid + 1, PatchGrid + 1];
        for (int i = 0; i <= PatchGrid; i++)
        {
            double vv = (double)i / PatchGrid;
            for (int j = 0; j <= PatchGrid; j++)
            {
                double uu = (double)j / PatchGrid;
                var top = Bezier(sTop, uu);
                var bottom = Bezier(sBottom, uu);
                var left = Bezier(sLeft, vv);
                var right = Bezier(sRight, vv);
                var cu = Lerp(top, bottom, vv);
                var cv = Lerp(left, right, uu);
                // Coons blend: both ruled surfaces added, minus the bilinear surface of the
                // corners. At u = v = 0 top, left and corner all give p[0], so the sum is p[0] and
                // the grid meets the boundary.
                var corner = Bilinear(p00, p10, p01, p11, uu, vv);
                double x = cu.X + cv.X - corner.X;
                double y = cu.Y + cv.Y - corner.Y;
                // grid is indexed [u, v]. Through the argument order of BilinearColor, colors[0],
                // [1], [2], [3] end up weighted at corners p[0], p[3], p[6], p[9].
                grid[j, i] = new MeshVertex(x, y, BilinearColor(c00, c10, c11, c01, uu, vv));
            }
        }
        for (int i = 0; i < PatchGrid; i++)
        {
            for (int j = 0; j < PatchGrid; j++)
            {
                (MeshVertex g00, MeshVertex g10, MeshVertex g01, MeshVertex g11) = (grid[j, i], grid[j + 1, i], grid[j, i + 1], grid[j + 1, i + 1]);
                tris.Add(D(g00, g10, g01));
                tris.Add(D(g10, g11, g01));
                if (tris.Count > MaxDreiecke)
                {
                    return;
                }
            }
        }
    }

    private static (double X, double Y) Bezier((double X, double Y)[] c, double t)
    {
        double u = 1d - t;
        double b0 = u * u * u;
        double b1 = 3d * u * u * t;
        double b2 = 3d * u * t * t;
        double b3 = t * t * t;
        return (b0 * c[0].X + b1 * c[1].X + b2 * c[2].X + b3 * c[3].X,
            b0 * c[0].Y + b1 * c[1].Y + b2 * c[2].Y + b3 * c[3].Y);
    }

    private static (double X, double Y) Lerp((double X, double Y) p0, (double X, double Y) p1, double t) =>
        (p0.X + t * (p1.X - p0.X), p0.Y + t * (p1.Y - p0.Y));

    private static (double X, double Y) Bilinear(
        (double X, double Y) p00, (double X, double Y) p10,
        (double X, double Y) p01, (double X, double Y) p11, double u, double v)
    {
        double w00 = (1d - u) * (1d - v), w10 = u * (1d - v), w01 = (1d - u) * v, w11 = u * v;
        return (w00 * p00.X + w10 * p10.X + w01 * p01.X + w11 * p11.X,
            w00 * p00.Y + w10 * p10.Y + w01 * p01.Y + w11 * p11.Y);
    }

    private static (byte R, byte G, byte B) BilinearColor(
        (byte R, byte G, byte B) c00, (byte R, byte G, byte B) c10,
        (byte R, byte G, byte B) c01, (byte R, byte G, byte B) c11, double u, double v)
    {
        // Same weights as Bilinear; each channel is rounded with the default to-even rule of
        // Math.Round and clamped to 0..255, so 127.5 becomes 128 and 126.5 becomes 126.
        double w00 = (1d - u) * (1d - v), w10 = u * (1d - v), w01 = (1d - u) * v, w11 = u * v;
        static byte Mix(byte a, byte b, byte c, byte d, double w00, double w10, double w01, double w11) =>
            (byte)SysMath.Clamp(SysMath.Round(w00 * a + w10 * b + w01 * c + w11 * d), 0d, 255d);
        return (Mix(c00.R, c10.R, c01.R, c11.R, w00, w10, w01, w11),
            Mix(c00.G, c10.G, c01.G, c11.G, w00, w10, w01, w11),
            Mix(c00.B, c10.B, c01.B, c11.B, w00, w10, w01, w11));
    }
}
